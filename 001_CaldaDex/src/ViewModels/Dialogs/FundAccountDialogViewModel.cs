/*
 * Backs the dialog that funds a Stellar account. The constructor turns the account's activation
 * and trustline flags into the currency choices the UI may offer. The open command builds an
 * onramp URL from the public key, the stored theme and the selected currency, and hands it to the
 * operating system's URL handler; failures there are only logged. Account name and public key are
 * exposed as MCP state. Close finds the open dialog window and closes it with a result flag.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;
using CaldaDex.Views.Dialogs;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

[McpServerToolType]
public partial class FundAccountDialogViewModel : ViewModelBase, IMcpControllable
{
    private readonly IWalletService? _walletService;
    /// <summary>
    /// Optional; when null, the onramp theme falls back to "dark" without reading any settings.
    /// </summary>
    private readonly ISecureStorage? _secureStorage;
    private readonly ILogger<FundAccountDialogViewModel>? _logger;

    public string McpAreaId => "dialog.fund_account";
    public string McpDescription => "Fund a Stellar account with crypto";
    public string McpParentAreaId => "wallet";

    [ObservableProperty] [McpState("account_name", "Name of the account being funded")]
    private string _accountName = string.Empty;

    [ObservableProperty] [McpState("public_key", "Stellar public key of the account")]
    private string _publicKey = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private bool _isXlmSelected = true;

    [ObservableProperty]
    private bool _isUsdcSelected;

    [ObservableProperty]
    private bool _isEurcSelected;

    [ObservableProperty]
    private bool _isFirstPayment;

    [ObservableProperty]
    private bool _canSelectStablecoin;

    [ObservableProperty]
    private bool _isAccountActivated;

    [ObservableProperty]
    private string _firstPaymentWarning = "Note: First payment must be XLM to activate USDC/EURC trustlines";

    [ObservableProperty]
    private string _activationMessage = "This account is not yet activated. An initial, small transfer is needed to set the account up to hold EURC, USDC and XLM.";

    /// <summary>
    /// The checks run in order, so XLM wins if several flags are true, and "eurc" is returned when
    /// none is true; for example, only IsUsdcSelected true gives "usdc".
    /// </summary>
    private string SelectedCurrency => IsXlmSelected ? "xlm" : IsUsdcSelected ? "usdc" : "eurc";

    public FundAccountDialogViewModel()
    {
        // Default constructor for UI
    }

    /// <summary>
    /// Three cases follow from the flags. An inactive account forces XLM and disables stablecoins.
    /// An active account with no trustline is a first payment: XLM is forced and stablecoins stay
    /// disabled because neither trustline flag is set. An active account with either trustline
    /// enables stablecoins and leaves the selection flags as they were.
    /// </summary>
    public FundAccountDialogViewModel(
        string accountName, 
        string publicKey,
        IWalletService? walletService = null,
        ISecureStorage? secureStorage = null,
        ILogger<FundAccountDialogViewModel>? logger = null,
        bool isActive = false,
        bool hasUsdcTrustline = false,
        bool hasEurcTrustline = false)
    {
        AccountName = accountName;
        PublicKey = publicKey;
        _walletService = walletService;
        _secureStorage = secureStorage;
        _logger = logger;

        // Set trustline states for UI binding
        IsAccountActivated = isActive;
        IsFirstPayment = isActive && !hasUsdcTrustline && !hasEurcTrustline;
        CanSelectStablecoin = hasUsdcTrustline || hasEurcTrustline;

        // If account is not active, force default to XLM
        if (!isActive)
        {
            IsXlmSelected = true;
            IsUsdcSelected = false;
            IsEurcSelected = false;
            // Needed because trustline flags passed in for an inactive account would otherwise
            // have enabled stablecoins above.
            CanSelectStablecoin = false; // Disable UI selection until activated
        }
        else if (IsFirstPayment)
        {
            IsXlmSelected = true;
            IsUsdcSelected = false;
            IsEurcSelected = false;
            // Default to XLM for first payment
        }
        else
        {
            // Account is active, enable all payment options
            CanSelectStablecoin = true;
            // Keep user's current selection
        }
        
    }


    [RelayCommand]
    [Description("Open Stripe onramp in browser to fund account")]
    private async Task OpenStripeBrowserAsync()
    {
        try
        {
            // With a public key under 8 characters, such as the empty one left by the
            // parameterless constructor, Substring throws; the catch below logs it and no URL is
            // opened.
            _logger?.LogInformation("Opening Stripe onramp for account {PublicKey}", PublicKey.Substring(0, 8));
            
            // Get current theme
            var appSettings = _secureStorage != null ? await _secureStorage.RetrieveAppSettingsAsync() : null;
            // A stored theme like "Light" becomes "light"; a missing storage service, settings
            // object or theme gives "dark".
            var theme = (appSettings?.Theme?.ToLower()) ?? "dark";
            var currency = SelectedCurrency; // Get selected crypto from radio buttons
            
            // Open Stripe onramp directly in browser
            var stripeUrl = $"https://services.onramp.example/api/buy-crypto?wallet={PublicKey}&theme={theme}&currency={currency}";
            
            // A launch failure comes back as InvalidOperationException, which the catch below only
            // logs, so the user sees no message.
            OpenUrl(stripeUrl);
            
            _logger?.LogInformation("Opened Stripe onramp URL with theme: {Theme}, currency: {Currency}", theme, currency);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open Stripe onramp");
        }
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute makes the operating system open the URL with its default handler
            // rather than trying to start it as an executable.
            var processInfo = new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(processInfo);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to open URL in browser: {url}", ex);
        }
    }


    [RelayCommand]
    [Description("Close the funding dialog")]
    private void Close(bool success = false)
    {
        // Find and close the actual FundAccountDialog window
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Takes the first open FundAccountDialog. If none is open, or the app is not running
            // with a desktop lifetime, nothing happens. The success flag becomes the window's
            // dialog result.
            var window = desktop.Windows.OfType<FundAccountDialog>().FirstOrDefault();
            window?.Close(success);
        }
    }
}
