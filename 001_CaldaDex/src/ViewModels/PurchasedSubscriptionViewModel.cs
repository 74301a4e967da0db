using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CaldaDex.Models.Access;
using CaldaDex.Models.DeepLink;
using CaldaDex.Services.DeepLink;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels.Dialogs;
using CaldaDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.ViewModels;

/// <summary>
/// One stored access token shown as a subscription card. Use shows how to call the service with
/// the token; once the token has expired, Use becomes Renew, which buys the route again through
/// the purchase deep link flow, and the old token's details stay reachable.
/// </summary>
public partial class PurchasedSubscriptionViewModel : ObservableObject
{
    private readonly ISecureStorage _secureStorage;

    public PurchasedSubscriptionViewModel(BrileVoAccess access, ISecureStorage secureStorage)
    {
        OriginalAccess = access;
        _secureStorage = secureStorage;
        ExpiresAt = AccessTokenExpiry.GetExpiresAt(access.EncodedAccessToken);
    }

    public BrileVoAccess OriginalAccess { get; }

    public string ServiceName => OriginalAccess.ServiceName;

    public string PricingTier => OriginalAccess.PricingTier;

    public string ServerUrl => OriginalAccess.ServerUrl;

    public string RouteId => OriginalAccess.RouteId;

    /// <summary>
    /// UTC expiry read from the token; null when the token cannot be decoded.
    /// </summary>
    public DateTime? ExpiresAt { get; }

    /// <summary>
    /// A token without a readable expiry counts as expired.
    /// </summary>
    public bool IsExpired => !(ExpiresAt > DateTime.UtcNow);

    /// <summary>
    /// Time left, e.g. "2d 4h", "3h 12m" or "45m".
    /// </summary>
    public string ExpiresInText
    {
        get
        {
            if (IsExpired)
                return "expired";

            var left = ExpiresAt!.Value - DateTime.UtcNow;
            if (left.TotalDays >= 1)
                return $"{(int)left.TotalDays}d {left.Hours}h";
            if (left.TotalHours >= 1)
                return $"{(int)left.TotalHours}h {left.Minutes}m";
            return $"{Math.Max(1, (int)left.TotalMinutes)}m";
        }
    }

    public string ExpiresAtText => ExpiresAt is { } expiresAt
        ? $"{(IsExpired ? "Expired" : "Until")} {expiresAt.ToLocalTime():MMM d, yyyy h:mm tt}"
        : "Expiry unknown";

    /// <summary>
    /// Usage limits of the subscription; the stored token does not carry them, so this stays
    /// empty.
    /// </summary>
    public ObservableCollection<RateLimiterStrategyViewModel> RateLimiters { get; } = new();

    public string ActionButtonIcon => IsExpired ? "\uF021" : "\uF121";

    public string ActionButtonText => IsExpired ? "Renew" : "Use";

    /// <summary>
    /// While the token is valid, Use already shows its details.
    /// </summary>
    public bool ShowAccessDetailsButton => IsExpired;

    /// <summary>
    /// Raised after a renewal so the owner reloads its subscriptions.
    /// </summary>
    public event Func<Task>? RequestRefresh;

    [RelayCommand]
    private async Task UseAsync()
    {
        if (!IsExpired)
        {
            await ShowAccessDetailsAsync();
            return;
        }

        // The purchase deep link finds (or imports) the service and opens its purchase dialog.
        var services = Application.Current?.GetType().GetProperty("Services")?.GetValue(Application.Current) as IServiceProvider;
        var coordinator = services?.GetService<IDeepLinkCoordinator>();
        if (coordinator == null)
            return;

        await coordinator.HandleDeepLinkAsync(DeepLinkRequest.Create("purchase", ServerUrl, RouteId, null, null, null, string.Empty));

        if (RequestRefresh != null)
            await RequestRefresh();
    }

    [RelayCommand]
    private async Task ShowAccessDetailsAsync()
    {
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner == null)
            return;

        var dialog = new UseAccessTokenDialog
        {
            DataContext = new UseAccessTokenDialogViewModel(OriginalAccess)
        };
        await dialog.ShowDialog(owner);
    }
}
