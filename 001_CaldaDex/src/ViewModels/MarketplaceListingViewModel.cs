/*
 * Wraps one marketplace server for display and loads its pricing detail lazily. The first time the
 * row is expanded, or when the load command runs, it fetches the server detail by tenant id and
 * has the mapper fill Services. A flag set only after a successful mapping stops later expansions
 * from fetching again. A null result or an exception leaves the flag unset, so the next expansion
 * retries. A second command opens the server's URL for http and https addresses.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using CaldaDex.Services.Marketplace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels;

/// <summary>
/// Wraps a single marketplace entry from <see cref="IMarketplaceService"/>.
/// Exposes display-ready properties (name, tenant, URL) plus commands
/// that load the listing's pricing detail and open its URL in the
/// system browser.
/// </summary>
public partial class MarketplaceListingViewModel : ObservableObject
{
    private readonly CaldaDex.Models.Marketplace.MarketplaceServer _server;
    private readonly IMarketplaceService _marketplaceService;
    private bool _detailLoaded;

    public ObservableCollection<MarketplaceServiceViewModel> Services { get; } = new();

    public MarketplaceListingViewModel(
        CaldaDex.Models.Marketplace.MarketplaceServer server,
        IMarketplaceService marketplaceService)
    {
        _server = server;
        _marketplaceService = marketplaceService;
    }

    public string TenantId => _server.TenantId;
    /// <summary>
    /// Falls back to the tenant id when the server has no usable name, so the row still gets a
    /// label.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(_server.Name) ? _server.TenantId : _server.Name;
    public string Description => _server.Description;
    public string Url => _server.Url;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isLoadingDetail;

    [ObservableProperty]
    private string? _detailError;

    partial void OnIsExpandedChanged(bool value)
    {
        // Only expanding (true) with nothing loaded starts a fetch. The task is discarded because
        // LoadDetailAsync catches its own exceptions and reports them through DetailError.
        if (value && !_detailLoaded)
            _ = LoadDetailAsync();
    }

    [RelayCommand]
    private async Task LoadDetailAsync()
    {
        // This check also covers the command path, which can run apart from expansion.
        if (_detailLoaded) return;

        IsLoadingDetail = true;
        DetailError = null;
        try
        {
            var detail = await _marketplaceService.GetServerDetailAsync(TenantId);
            if (detail == null)
            {
                DetailError = "Pricing details unavailable.";
                return;
            }

            // Cleared first because PopulateServices only appends to the collection it is given.
            Services.Clear();
            MarketplaceListingMapper.PopulateServices(detail, Services);
            _detailLoaded = true;
        }
        catch (Exception ex)
        {
            DetailError = "Failed to load: " + ex.Message;
        }
        finally
        {
            IsLoadingDetail = false;
        }
    }

    [RelayCommand]
    private void OpenInBrowser()
    {
        if (string.IsNullOrWhiteSpace(Url))
            return;

        // Only absolute http or https URLs are launched; a relative path or any other scheme is
        // ignored.
        if (!Uri.TryCreate(Url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;

        try
        {
            // UseShellExecute passes the URL to the operating system, so it opens in the default
            // browser instead of being run as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch
        {
            // Failure to launch the browser is ignored.
        }
    }
}
