using CaldaDex.ViewModels.Import;
using ServerClients.Models;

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
