using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Threading;
using CaldaDex.Models.Marketplace;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Marketplace;

/// <summary>
/// Loads the marketplace catalogue (the published servers) and, on request, one server's routes.
/// A server's detail lies beside the catalogue, at servers/{tenantId}.json.
/// </summary>
public class MarketplaceService : IMarketplaceService
{
    private static readonly string CatalogueUrl = Environment.GetEnvironmentVariable("CALDADEX_MARKETPLACE_URL") ?? "https://catalog.example/marketplace/catalogue.json";

    private static readonly JsonSerializerOptions DetailJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILogger<MarketplaceService> _logger;

    private IReadOnlyList<MarketplaceServer> _catalogue = Array.Empty<MarketplaceServer>();

    public MarketplaceService(
        IHttpClientFactory httpClientFactory,
        IAppSettingsService appSettingsService,
        ILogger<MarketplaceService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _appSettingsService = appSettingsService;
        _logger = logger;
    }

    public IReadOnlyList<MarketplaceServer> Catalogue => _catalogue;

    public bool IsLoaded { get; private set; }

    public event EventHandler? CatalogueUpdated;

    public async Task InitializeAsync()
    {
        if (_appSettingsService.Settings?.EnableMarketplace == false)
        {
            _logger.LogInformation("Marketplace is disabled in settings; catalogue not loaded");
            return;
        }

        await RefreshCatalogueAsync();
    }

    /// <summary>
    /// On failure the previous catalogue stays and the failure is only logged.
    /// </summary>
    public async Task RefreshCatalogueAsync()
    {
        try
        {
            var client = _httpClientFactory.CreateClient();
            var catalogue = await client.GetFromJsonAsync<MarketplaceCatalogue>(CatalogueUrl);

            _catalogue = catalogue?.Servers ?? new List<MarketplaceServer>();
            IsLoaded = true;
            _logger.LogInformation("Loaded marketplace catalogue with {Count} servers", _catalogue.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load marketplace catalogue from {Url}", CatalogueUrl);
            return;
        }

        Dispatcher.UIThread.Post(() => CatalogueUpdated?.Invoke(this, EventArgs.Empty));
    }

    public async Task<MarketplaceServerDetail?> GetServerDetailAsync(string tenantId)
    {
        var url = new Uri(new Uri(CatalogueUrl), $"servers/{Uri.EscapeDataString(tenantId)}.json");

        var client = _httpClientFactory.CreateClient();
        using var response = await client.GetAsync(url);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.LogInformation("No marketplace detail for tenant {TenantId}", tenantId);
            return null;
        }
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<MarketplaceServerDetail>(DetailJsonOptions);
    }
}
