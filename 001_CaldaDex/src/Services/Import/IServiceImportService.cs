using CaldaDex.ViewModels.Import;
using ApiSdk.Models;

namespace CaldaDex.Services.Import;

/// <summary>
/// Service for importing available services from an BrileVo server.
/// </summary>
public interface IServiceImportService
{
    /// <summary>
    /// Fetches available services from an BrileVo server.
    /// </summary>
    /// <param name="serverUrl">The server URL to fetch services from.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Routes and quote from the server.</returns>
    Task<ServiceFetchResult> FetchServicesAsync(string serverUrl, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Groups routes by service name and transforms to ViewModels.
    /// </summary>
    List<ImportServiceGroupViewModel> TransformToServiceGroups(
        List<ProxiedRoute> routes, 
        Quote? quote, 
        string serverUrl);
    
    /// <summary>
    /// Normalizes a server URL.
    /// </summary>
    string NormalizeServerUrl(string url);
}

/// <summary>
/// Result of fetching services from a server.
/// </summary>
public class ServiceFetchResult
{
    /// <summary>
    /// Starts as an empty list rather than null, so callers can enumerate it when a server returns
    /// no routes.
    /// </summary>
    public List<ProxiedRoute> Routes { get; set; } = [];
    /// <summary>
    /// Null when the server gave no quote, and TransformToServiceGroups accepts it as nullable.
    /// </summary>
    public Quote? Quote { get; set; }
}
