/*
 * Holds the details of a subscription the user already has and reports the user's choice through
 * one close event. A caller fills the four state fields through Initialize. The view binds to the
 * derived PurchasedAtDisplay and Message texts. Each of the two commands invokes RequestClose with
 * a flag for the chosen path.
 */
using System;
using System.ComponentModel;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// Dialog view model shown when user tries to purchase a service they already have
/// </summary>
[McpServerToolType]
public partial class ExistingSubscriptionDialogViewModel : ViewModelBase, IMcpControllable
{
    public string McpAreaId => "dialog.existing_subscription";
    public string McpDescription => "Dialog shown when user already has access to a service from a deeplink";
    public string McpParentAreaId => "access";

    [ObservableProperty]
    [McpState("service_name", "Name of the service the user has access to")]
    private string _serviceName = string.Empty;

    [ObservableProperty]
    [McpState("pricing_tier", "Pricing tier of the existing subscription")]
    private string _pricingTier = string.Empty;

    [ObservableProperty]
    [McpState("purchased_at", "When the subscription was purchased")]
    private DateTime _purchasedAt;

    [ObservableProperty]
    [McpState("server_url", "Server URL for the subscription")]
    private string _serverUrl = string.Empty;

    /// <summary>
    /// Converts to local time before formatting, and ToLocalTime treats a value of unspecified kind
    /// as UTC. The format gives the full month name, an unpadded day, the year and a 12-hour time
    /// with an AM/PM designator.
    /// </summary>
    public string PurchasedAtDisplay => PurchasedAt.ToLocalTime().ToString("MMMM d, yyyy 'at' h:mm tt");

    public string Message => $"You already have access to {ServiceName} ({PricingTier} tier).\n\nWould you like to purchase additional access?";

    public ExistingSubscriptionDialogViewModel()
    {
    }

    public void Initialize(Services.DeepLink.ExistingSubscriptionInfo info)
    {
        ServiceName = info.ServiceName;
        PricingTier = info.PricingTier;
        PurchasedAt = info.PurchasedAt;
        ServerUrl = info.ServerUrl;
        // These two properties are computed and have no backing field, so the generated setters
        // above do not raise change notifications for them. Without these calls a bound view would
        // keep showing text built from the previous values.
        OnPropertyChanged(nameof(PurchasedAtDisplay));
        OnPropertyChanged(nameof(Message));
    }

    /// <summary>
    /// Event raised when dialog should be closed with result
    /// True = purchase more, False = view existing
    /// </summary>
    public event Action<bool>? RequestClose;

    [RelayCommand]
    [Description("Purchase additional access to the service")]
    private void PurchaseMore()
    {
        // With no subscriber the null-conditional call does nothing, and the dialog gets no
        // result.
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    [Description("View the existing subscription details")]
    private void ViewExisting()
    {
        RequestClose?.Invoke(false);
    }
}
