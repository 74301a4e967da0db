using CaldaDex.Models.Marketplace;

namespace CaldaDex.Services.Marketplace;

/// <summary>
/// Service for managing server marketplace
/// </summary>
public interface IMarketplaceService
{
    /// <summary>
    /// Get all marketplace servers
    /// </summary>
    IReadOnlyList<MarketplaceServer> Catalogue { get; }

    /// <summary>
    /// Has the catalogue been loaded yet
    /// </summary>
    bool IsLoaded { get; }

    /// <summary>
    /// Initialize the marketplace by fetching server metadata
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Refresh marketplace data from metadata service
    /// </summary>
    Task RefreshCatalogueAsync();

    /// <summary>
    /// Get detailed information about a specific server including all available routes
    /// </summary>
    /// <param name="tenantId">The server tenant ID</param>
    /// <returns>Server detail with route information, or null if not found</returns>
    Task<MarketplaceServerDetail?> GetServerDetailAsync(string tenantId);

    /// <summary>
    /// Event raised when marketplace data is updated
    /// </summary>
    event EventHandler CatalogueUpdated;
}
