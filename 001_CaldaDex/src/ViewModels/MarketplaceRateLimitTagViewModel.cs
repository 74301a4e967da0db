/*
 * Holds the display text of one rate-limit tag on a pricing option.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

public partial class MarketplaceRateLimitTagViewModel : ObservableObject
{
    [ObservableProperty]
    private string _displayText = string.Empty;
}
