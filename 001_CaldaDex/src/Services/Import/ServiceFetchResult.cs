/*
 * Holds the outcome of fetching routes and a quote from a server. Successful sets Success to true
 * and fills the routes, quote and URL. Failed sets only the message and URL, so Routes and Quote
 * stay null.
 */
using ServerClients.Models;

namespace CaldaDex.Services.Import;

/// <summary>
/// Result of fetching routes and quotes from an BrileVo server
/// </summary>
public class ServiceFetchResult
{
    public bool Success { get; init; }
    public List<ProxiedRoute>? Routes { get; init; }
    public Quote? Quote { get; init; }
    public string? ErrorMessage { get; init; }
    public string NormalizedServerUrl { get; init; } = string.Empty;

    public static ServiceFetchResult Successful(List<ProxiedRoute> routes, Quote quote, string normalizedServerUrl) => new ServiceFetchResult
    {
        Success = true,
        Routes = routes,
        Quote = quote,
        NormalizedServerUrl = normalizedServerUrl
    };

    /// <summary>
    /// The URL defaults to empty for failures that happen before any URL is known, such as a blank
    /// input.
    /// </summary>
    public static ServiceFetchResult Failed(string errorMessage, string normalizedServerUrl = "") => new ServiceFetchResult
    {
        Success = false,
        ErrorMessage = errorMessage,
        NormalizedServerUrl = normalizedServerUrl
    };
}
