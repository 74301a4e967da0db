/*
 * Groups a marketplace service's display name and backend path with the pricing options gathered
 * from its routes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

public partial class MarketplaceServiceViewModel : ObservableObject
{
    [ObservableProperty]
    private string _serviceName = string.Empty;

    [ObservableProperty]
    private string _backendUrl = string.Empty;

    public ObservableCollection<MarketplacePricingViewModel> PricingOptions { get; } = new();
}
