using System;
using System.Net.Http;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Simple wrapper to make an existing HttpClient work as an IHttpClientFactory.
/// </summary>
internal class HttpClientWrapper : IHttpClientFactory
{
    private readonly HttpClient _httpClient;

    public HttpClientWrapper(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Every name returns the same shared client, so disposing a returned client disposes it for
    /// all callers.
    /// </summary>
    public HttpClient CreateClient(string name) => _httpClient;
}
