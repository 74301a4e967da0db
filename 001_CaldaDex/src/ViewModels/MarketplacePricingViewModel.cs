/*
 * Holds one pricing option of a marketplace service: its label, a cost-per-duration summary and
 * the rate-limit tags shown with it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

public partial class MarketplacePricingViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _priceSummary = string.Empty;

    public ObservableCollection<MarketplaceRateLimitTagViewModel> RateLimitStrategies { get; } = new();
}
