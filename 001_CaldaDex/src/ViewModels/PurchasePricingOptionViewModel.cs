/*
 * Drives a dialog for buying time-limited access to a service route. InitializeAsync must run
 * first: it loads the service, pricing and quote data and fills AvailableAccounts with accounts
 * for the given network that hold a secret key. PurchaseCommand then fetches the selected
 * account's key pair from the wallet service and buys an access token from the server with the
 * route quote. It stores the token in secure storage when available and hands control back to the
 * view through RequestSuccessAnimation or RequestClose. IsPurchasing and SelectedAccount decide
 * whether the command can run.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ServerClients.Models;
using CaldaDex.Models.Account;
using CaldaDex.Models.Access;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels.Import;
using System.Collections.ObjectModel;

namespace CaldaDex.ViewModels;

/// <summary>
/// View model for the purchase pricing option dialog
/// </summary>
public partial class PurchasePricingOptionViewModel : ViewModelBase
{
    /// <summary>
    /// Each dependency may be null. Logging, status and storage calls are skipped when their
    /// service is absent, and account loading does nothing without a wallet service.
    /// </summary>
    private readonly ILogger<PurchasePricingOptionViewModel>? _logger;
    private readonly IWalletService? _walletService;
    private readonly IBrileVoService? _brileVoService;
    private readonly IStatusService? _statusService;
    private readonly ISecureStorage? _secureStorage;

    [ObservableProperty]
    private ImportPricingOptionViewModel? _pricingOption;

    [ObservableProperty]
    private string _serviceName = string.Empty;

    [ObservableProperty]
    private string _serverUrl = string.Empty;

    [ObservableProperty]
    private SignedEntityOfRouteQuote? _routeQuote;

    [ObservableProperty]
    private Quote? _quote;

    /// <summary>
    /// Changing the selected account or the purchasing flag re-runs CanPurchase, so the Buy button
    /// enables or disables at once.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PurchaseCommand))]
    private AccountInfo? _selectedAccount;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PurchaseCommand))]
    private bool _isPurchasing;

    /// <summary>
    /// Shown in the dialog. It is updated at each purchase step and set to an error text when
    /// accounts fail to load.
    /// </summary>
    [ObservableProperty]
    private string _purchaseStatusMessage;
    
    
    /// <summary>
    /// Available managed accounts (accounts with SecretKey)
    /// </summary>
    public ObservableCollection<AccountInfo> AvailableAccounts { get; } = new();
    
    // Store network information from parent
    private NetworkType _currentNetwork = NetworkType.Testnet;

    /// <summary>
    /// Initializes a new instance of PurchasePricingOptionViewModel
    /// </summary>
    public PurchasePricingOptionViewModel(
        IWalletService? walletService = null,
        IBrileVoService? brileVoService = null,
        IStatusService? statusService = null,
        ISecureStorage? secureStorage = null,
        ILogger<PurchasePricingOptionViewModel>? logger = null)
    {
        _walletService = walletService;
        _brileVoService = brileVoService;
        _statusService = statusService;
        _secureStorage = secureStorage;
        _logger = logger;
    }

    /// <summary>
    /// Gets the purchase button text based on current state
    /// </summary>
    public string PurchaseButtonText => IsPurchasing ? "Purchasing..." : "Buy Now";

    /// <summary>
    /// Gets the purchase description text with duration and rate limits
    /// </summary>
    public string PurchaseDescription
    {
        get
        {
            // Before InitializeAsync assigns a pricing option, the view shows a placeholder.
            if (PricingOption == null)
                return "Loading...";

            var duration = PricingOption.DurationMinutes;

            // Picks the largest unit the duration reaches: 43200 minutes is 30 days, 10080 is 7
            // days and 1440 is 1 day. Integer division drops the remainder, so 2000 minutes gives
            // 2000/1440 = 1, which reads "1 day", and 90 minutes reads "1 hour".
            var durationText = duration switch
            {
                >= 43200 => $"{duration / 43200} month{(duration / 43200 > 1 ? "s" : "")}",
                >= 10080 => $"{duration / 10080} week{(duration / 10080 > 1 ? "s" : "")}",
                >= 1440 => $"{duration / 1440} day{(duration / 1440 > 1 ? "s" : "")}",
                >= 60 => $"{duration / 60} hour{(duration / 60 > 1 ? "s" : "")}",
                _ => $"{duration} minute{(duration > 1 ? "s" : "")}"
            };

            // Rate limits are joined as a comma list after " with ". With no strategies, nothing
            // is appended.
            var rateLimitText = PricingOption.RateLimitStrategies.Count > 0
                ? " with " + string.Join(", ", PricingOption.RateLimitStrategies.Select(r => r.DisplayText))
                : "";

            // For example, with 10080 minutes, service "Maps" and tier "Pro", this yields "You are
            // buying 1 week of access to Maps at Pro pricing tier".
            return $"You are buying {durationText} of access to {ServiceName} at {PricingOption.Name} pricing tier{rateLimitText}";
        }
    }

    /// <summary>
    /// Gets the price display with currency
    /// </summary>
    public string PriceDisplay => PricingOption != null
        ? $"{PricingOption.Price:F7} {PricingOption.SelectedCurrency}"
        : "Calculating...";

    /// <summary>
    /// Initializes the view model with service and pricing data
    /// </summary>
    public async Task InitializeAsync(
        string serviceName, 
        string serverUrl, 
        ImportPricingOptionViewModel pricingOption, 
        SignedEntityOfRouteQuote? routeQuote, 
        Quote? quote,
        NetworkType currentNetwork)
    {
        ServiceName = serviceName;
        ServerUrl = serverUrl;
        PricingOption = pricingOption;
        RouteQuote = routeQuote;
        Quote = quote;
        _currentNetwork = currentNetwork;
        
        // PurchaseDescription and PriceDisplay are computed properties with no generated
        // notifications, so the view is told to re-read them after the fields they depend on
        // change.
        OnPropertyChanged(nameof(PurchaseDescription));
        OnPropertyChanged(nameof(PriceDisplay));
        
        // Load available accounts
        await LoadAvailableAccountsAsync();
    }
    
    /// <summary>
    /// Loads available accounts for purchase
    /// </summary>
    private async Task LoadAvailableAccountsAsync()
    {
        // With no wallet service the list stays empty and no account is selected, so CanPurchase
        // stays false.
        if (_walletService == null)
            return;
            
        try
        {
            _logger?.LogInformation("Loading available accounts for purchase on network {Network}", _currentNetwork);
            
            // Get all accounts for the current network
            var networkAccounts = await _walletService.LoadAccountsByNetworkAsync(_currentNetwork);
            
            // Filter to only accounts with SecretKey (managed accounts)
            var managedAccounts = networkAccounts.Where(a => a.HasSecretKey).ToList();
            
            // Clearing first keeps a repeated InitializeAsync from duplicating accounts.
            AvailableAccounts.Clear();
            foreach (var account in managedAccounts)
            {
                AvailableAccounts.Add(account);
            }
            
            // Set first account as default
            if (AvailableAccounts.Count > 0)
            {
                // Choosing a default account lets the Buy button enable without any user action.
                SelectedAccount = AvailableAccounts[0];
            }
            
            _logger?.LogInformation("Loaded {Count} managed accounts", AvailableAccounts.Count);
        }
        catch (Exception ex)
        {
            // The failure is reported only through the status message. It never reaches
            // InitializeAsync's caller.
            _logger?.LogError(ex, "Failed to load available accounts");
            PurchaseStatusMessage = "Failed to load accounts";
        }
    }

    /// <summary>
    /// Event raised to request dialog close
    /// </summary>
    public event Action<bool>? RequestClose;
    
    /// <summary>
    /// Event raised to request success animation
    /// </summary>
    public event Func<Task>? RequestSuccessAnimation;

    /// <summary>
    /// The command is enabled only while CanPurchase returns true.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPurchase))]
    private async Task PurchaseAsync()
    {
        // CanPurchase checks only the account. A missing route quote or an empty server URL makes
        // the purchase return silently here.
        if (SelectedAccount == null || RouteQuote == null || string.IsNullOrEmpty(ServerUrl))
            return;

        try
        {
            // Setting this first disables the command and switches the button text to
            // "Purchasing..." while the calls run.
            IsPurchasing = true;
            PurchaseStatusMessage = "Preparing purchase...";
            _statusService?.SetStatus("Purchasing access...", StatusType.Info);

            _logger?.LogInformation("Starting purchase for route {RouteId} from account {AccountId}", 
                RouteQuote.SignableEntity?.RouteId, SelectedAccount.PublicKey);

            // Get account key pair via wallet service (this is the actual signing account)
            var keyPair = await _walletService!.GetKeyPairAsync(SelectedAccount.PublicKey);
            // A missing key pair becomes an exception, so the catch block reports it like any
            // other failure.
            if (keyPair == null)
            {
                throw new InvalidOperationException("Failed to retrieve account keys");
            }

            // The key pair's account id and secret seed are copied into a new KeyPair for the
            // purchase call.
            PurchaseStatusMessage = "Contacting server...";

            // Call the API to purchase access using the keypair
            var encodedAccessToken = await _brileVoService!.PurchaseRouteAccessTokenAsync(
                ServerUrl,
                RouteQuote,
                new KeyPair(keyPair.AccountId, keyPair.SecretSeed));

            _logger?.LogInformation("Purchase successful! Access token received");
            PurchaseStatusMessage = "Purchase successful!";
            
            // Store the access token for this server/route
            if (_secureStorage != null)
            {
                // The stored record ties the token to this server and route. A missing route id
                // falls back to an empty string, and a missing tier falls back to "Unknown".
                var access = new BrileVoAccess
                {
                    ServerUrl = ServerUrl,
                    RouteId = RouteQuote.SignableEntity?.RouteId ?? string.Empty,
                    EncodedAccessToken = encodedAccessToken,
                    ServiceName = ServiceName,
                    PricingTier = PricingOption?.Name ?? "Unknown",
                    PurchasedAt = DateTime.UtcNow
                };
                var stored = await _secureStorage.StoreBrileVoAccessAsync(access);
                // A storage failure is only logged. The purchase still counts as successful and
                // the success status below is still set.
                if (stored)
                {
                    _logger?.LogInformation("Access token stored successfully for {ServerUrl}", ServerUrl);
                }
                else
                {
                    _logger?.LogWarning("Failed to store access token for {ServerUrl}", ServerUrl);
                }
            }
            else
            {
                _logger?.LogWarning("SecureStorage not available, access token not stored");
            }

            _statusService?.SetStatus("Access purchased successfully!", StatusType.Success);

            // Play success animation if available
            if (RequestSuccessAnimation != null)
            {
                // When the view supplies an animation handler, closing the dialog is left to that
                // handler.
                await RequestSuccessAnimation();
            }
            else
            {
                // Fallback: just wait and close with success
                await Task.Delay(1500);
                // Closes with true to mark a completed purchase, after a 1.5 second pause so the
                // success message is visible.
                RequestClose?.Invoke(true);
            }
        }
        catch (Exception ex)
        {
            // Errors from any step end up here. The dialog stays open with the error text, so the
            // user can try again.
            _logger?.LogError(ex, "Purchase failed");
            PurchaseStatusMessage = $"Purchase failed: {ex.Message}";
            _statusService?.SetStatus($"Purchase failed: {ex.Message}", StatusType.Error);
        }
        finally
        {
            // Resetting in finally re-enables the button and restores its text whether the
            // purchase succeeded or failed.
            IsPurchasing = false;
        }
    }

    private bool CanPurchase() => !IsPurchasing && SelectedAccount != null;
    
    /// <summary>
    /// PurchaseButtonText is computed from IsPurchasing, so its change must be raised here by hand.
    /// </summary>
    partial void OnIsPurchasingChanged(bool value)
    {
        OnPropertyChanged(nameof(PurchaseButtonText));
    }

    [RelayCommand]
    private void Cancel()
    {
        // Passing false tells the view the dialog closed without a purchase.
        RequestClose?.Invoke(false);
    }
}
