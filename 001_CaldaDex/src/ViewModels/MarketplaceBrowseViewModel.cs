/*
 * Shows the marketplace catalogue as a list of listing view models, built from the service's
 * Catalogue at construction and rebuilt whenever the service raises CatalogueUpdated. The refresh
 * command, also reachable through IRefreshable, asks the service to reload the catalogue and then
 * refreshes the shared services view model. The list itself changes only through that event, not
 * directly from the command.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CaldaDex.Services.Marketplace;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels;

public partial class MarketplaceBrowseViewModel : ViewModelBase, IRefreshable
{
    private readonly IMarketplaceService _marketplaceService;

    public override string PageName => "Services";
    public override string PageDescription => "Browse and purchase API access";

    public ServicesViewModel Services { get; }

    public ObservableCollection<MarketplaceListingViewModel> Listings { get; } = new();

    public MarketplaceBrowseViewModel(
        ServicesViewModel services,
        IMarketplaceService marketplaceService)
    {
        Services = services;
        _marketplaceService = marketplaceService;
        _marketplaceService.CatalogueUpdated += OnCatalogueUpdated;
        RebuildListings();
    }

    private void OnCatalogueUpdated(object? sender, System.EventArgs e) => RebuildListings();

    private void RebuildListings()
    {
        // Each rebuild replaces the whole list with new listing view models, so any expanded row
        // or pricing detail loaded on the old rows is dropped.
        Listings.Clear();
        foreach (var server in _marketplaceService.Catalogue)
        {
            Listings.Add(new MarketplaceListingViewModel(server, _marketplaceService));
        }
        // IsEmpty is computed from Listings, so its change has to be raised by hand after each
        // rebuild.
        OnPropertyChanged(nameof(IsEmpty));
    }

    public bool IsEmpty => Listings.Count == 0;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await _marketplaceService.RefreshCatalogueAsync();
        await Services.RefreshAsync();
    }

    /// <summary>
    /// Sends IRefreshable callers to the same method the generated RefreshCommand runs.
    /// </summary>
    Task IRefreshable.RefreshAsync() => RefreshAsync();
}
