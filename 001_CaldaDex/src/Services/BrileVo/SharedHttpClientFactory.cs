using System;
using System.Net.Http;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// An IHttpClientFactory that hands out one existing HttpClient, shared by every caller.
/// </summary>
internal class SharedHttpClientFactory : IHttpClientFactory
{
    private readonly HttpClient _httpClient;

    public SharedHttpClientFactory(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Every name returns the same shared client, so disposing a returned client disposes it for
    /// all callers.
    /// </summary>
    public HttpClient CreateClient(string name) => _httpClient;
}
