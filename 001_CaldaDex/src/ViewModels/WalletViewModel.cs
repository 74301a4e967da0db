/*
 * Drives the wallet screen: it loads the current network's accounts, refreshes their balances from
 * the chain, recomputes totals and keeps a newest-first list of recent transactions. Startup and
 * each network change run the same sequence. First comes an account refresh, then a timer-driven
 * poll from the current ledger. Last comes an unawaited catch-up that replays locally cached
 * transactions and scans only the ledger ranges the cache service reports as unscanned. Cache
 * replay, catch-up and polling share one set of seen transaction ids, so each transaction appears
 * once. Commands open modal dialogs for account work, and attributes expose state and tools to MCP
 * clients.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels.Dialogs;
using CaldaDex.Models.Account;
using CaldaDex.Models;
using CaldaDex.Views;
using CaldaDex.Views.Dialogs;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System.ComponentModel;

namespace CaldaDex.ViewModels;

[McpServerToolType]
public partial class WalletViewModel : ViewModelBase, IRefreshable, IMcpControllable
{
    /// <summary>
    /// The wallet service serves account loading, creation, import, chain lookups, the current
    /// ledger and ledger scans. The cache service holds, per network, the scanned ranges and
    /// transactions that catch-up reuses.
    /// </summary>
    private readonly IWalletService _walletService;
    private readonly ITransactionCacheService _transactionCacheService;
    /// <summary>
    /// May hold null, since the constructor accepts a missing logger. Every call on it goes through
    /// ?. so a null logger simply turns logging off.
    /// </summary>
    private readonly ILogger<WalletViewModel> _logger;
    /// <summary>
    /// Supplies the current network, the view-mode string, the history depth in ledgers and the
    /// NetworkTypeChanged event this class subscribes to.
    /// </summary>
    private readonly SettingsViewModel _settingsViewModel;

    /// <summary>
    /// Sum of the XLM balance of every entry in Accounts, recomputed by UpdateTotalsAsync. McpState
    /// publishes it under the given key.
    /// </summary>
    [ObservableProperty]
    [McpState("total_balance", "Total XLM balance across all accounts")]
    private decimal _totalBalance;

    /// <summary>
    /// Not a market value: UpdateTotalsAsync multiplies TotalBalance by a fixed 0.50, so 200 XLM
    /// shows as 100.
    /// </summary>
    [ObservableProperty]
    [McpState("total_balance_usd", "Total balance in USD (estimated)")]
    private decimal _totalBalanceUsd;

    /// <summary>
    /// Only accounts whose HasUsdcTrustline is true are summed, so a balance on an account without
    /// that flag is left out; the EURC total below follows the same rule.
    /// </summary>
    [ObservableProperty]
    [McpState("total_usdc_balance", "Total USDC balance across accounts with trustlines")]
    private decimal _totalUsdcBalance;

    [ObservableProperty]
    [McpState("total_eurc_balance", "Total EURC balance across accounts with trustlines")]
    private decimal _totalEurcBalance;

    [ObservableProperty]
    [McpState("total_accounts_count", "Number of accounts in the wallet")]
    private int _totalAccountsCount;

    /// <summary>
    /// Copy of RecentTransactions.Count, written after each batch of list changes rather than bound
    /// to the collection.
    /// </summary>
    [ObservableProperty]
    [McpState("recent_transactions_count", "Number of recent transactions")]
    private int _recentTransactionsCount;

    /// <summary>
    /// Set by the refresh, load and account-adding paths and reset in their finally blocks.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Short-lived text; most writers clear it to null after a 1.5 to 3 second delay, and
    /// LoadAccountsAsync clears it as soon as it ends.
    /// </summary>
    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private AccountViewModel? _selectedAccount;

    /// <summary>
    /// True while a catch-up run is working; every exit of CatchUpHistoricalTransactionsAsync sets
    /// it back to false.
    /// </summary>
    [ObservableProperty]
    private bool _isCatchingUpTransactions;

    /// <summary>
    /// Ranges 0 to 100. It is held at 99 or below while gaps are scanned and set to 100 only when
    /// catch-up finishes or finds nothing to scan.
    /// </summary>
    [ObservableProperty]
    private double _catchUpProgressPercent;

    private readonly ISecureStorage _secureStorage;

    // Transaction polling
    private System.Threading.Timer? _transactionPollTimer;
    /// <summary>
    /// Ledger the next poll starts from. It is set to the network's current ledger when polling
    /// starts and then replaced by the ledger each poll reports reaching.
    /// </summary>
    private long _lastScannedLedger;
    /// <summary>
    /// Re-entrancy guard. The timer ticks on schedule whether or not the previous async poll has
    /// finished, so an overlapping tick returns at once.
    /// </summary>
    private bool _isPolling;
    /// <summary>
    /// Counts polls since polling last started, and is used only to log progress every sixth poll.
    /// </summary>
    private int _pollCount;
    /// <summary>
    /// Visibility recorded by OnViewActivated and OnViewDeactivated. StartTransactionPollingAsync
    /// reads it to choose the interval and the first due time.
    /// </summary>
    private bool _isViewActive;

    /// <summary>
    /// Poll interval when wallet view is visible (5 seconds for near-real-time updates)
    /// </summary>
    private static readonly TimeSpan ActivePollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Poll interval when wallet view is hidden (1 minute to conserve resources)
    /// </summary>
    private static readonly TimeSpan BackgroundPollInterval = TimeSpan.FromMinutes(1);

    public override string PageName => "Wallet";
    public override string PageDescription => "Accounts, balances and transfers";

    // IMcpControllable implementation
    public string McpAreaId => "wallet";
    public string McpDescription => "Manage Stellar accounts - view balances, create accounts, transfer funds";
    public string? McpParentAreaId => "app";

    // Wallet view mode properties
    public bool IsSimplifiedView => _settingsViewModel.WalletViewMode == "Simplified";

    /// <summary>
    /// Toggle between Standard and Simplified wallet view
    /// </summary>
    [RelayCommand]
    [Description("Toggle between Standard and Simplified wallet view")]
    private void ToggleWalletViewMode()
    {
        // Any value other than "Simplified", including an unset one, flips to "Simplified".
        _settingsViewModel.WalletViewMode = _settingsViewModel.WalletViewMode == "Simplified" 
            ? "Standard" 
            : "Simplified";
        // IsSimplifiedView is computed from the settings object, so its change notification has to
        // be raised here for bindings to update.
        OnPropertyChanged(nameof(IsSimplifiedView));
    }

    /// <summary>
    /// Starts expanded. It is tagged McpEditable under is_accounts_expanded, beside the
    /// transactions flag below, which starts collapsed.
    /// </summary>
    [ObservableProperty]
    [McpEditable("is_accounts_expanded", "Toggle the Your Accounts section")]
    private bool _isAccountsExpanded = true;

    [ObservableProperty]
    [McpEditable("is_transactions_expanded", "Toggle the Recent Transactions section")]
    private bool _isTransactionsExpanded = false;

    // Unified collection properties
    [McpState("accounts", "List of all Stellar accounts with balances")]
    public ObservableCollection<AccountViewModel> Accounts { get; }

    /// <summary>
    /// Created once in the constructor and afterwards only cleared or edited, so bindings stay
    /// attached to the same instance.
    /// </summary>
    [McpState("recent_transactions", "Recent transactions across all accounts")]
    public ObservableCollection<TransactionViewModel> RecentTransactions { get; }

    // Sync status properties for transaction history
    [ObservableProperty]
    private string _catchUpProgressText = "";

    [ObservableProperty]
    private string _syncStatusText = "Ready to sync";

    [ObservableProperty]
    private string _syncStatusIcon = "\uf00c"; // check icon

    /// <summary>
    /// False only while a catch-up run is in progress.
    /// </summary>
    [ObservableProperty]
    private bool _isSyncIdle = true;

    // Track seen transactions to avoid duplicates
    private readonly HashSet<string> _seenTransactionIds = new();

    // Catch-up state
    private bool _isCatchingUp;
    private long _catchUpFromLedger;
    private long _catchUpCurrentLedger;
    private long _catchUpTargetLedger;
    private const long CatchUpLedgerChunkSize = 1000;
    /// <summary>
    /// Pause after each catch-up batch, so one gap sends at most one scan request per reply plus 50
    /// ms.
    /// </summary>
    private const int CatchUpBatchDelayMs = 50;

    /// <summary>
    /// Throws ArgumentNullException when any of the four services is null. It then subscribes to
    /// network changes and starts InitializeAsync without awaiting it, so the instance is returned
    /// before accounts are loaded.
    /// </summary>
    public WalletViewModel(IWalletService walletService, ITransactionCacheService transactionCacheService, SettingsViewModel settingsViewModel, ISecureStorage secureStorage, ILogger<WalletViewModel>? logger = null)
    {
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _transactionCacheService = transactionCacheService ?? throw new ArgumentNullException(nameof(transactionCacheService));
        _settingsViewModel = settingsViewModel ?? throw new ArgumentNullException(nameof(settingsViewModel));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _logger = logger!;

        Accounts = new ObservableCollection<AccountViewModel>();
        RecentTransactions = new ObservableCollection<TransactionViewModel>();

        _settingsViewModel.NetworkTypeChanged += OnNetworkTypeChanged;
        // The task is discarded, so the caller never sees its outcome; InitializeAsync catches its
        // own exceptions.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Order matters here. StartTransactionPollingAsync clears RecentTransactions and
    /// _seenTransactionIds, so it has to finish before catch-up begins adding cached and scanned
    /// rows; otherwise those rows would be wiped.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // Fills the list from stored accounts before any chain request is made.
            await LoadAccountsAsync();
            
            // Refresh balances from blockchain if accounts exist
            if (Accounts.Any())
            {
                // Skipped when there are no accounts, since RefreshAsync would only fall back to
                // LoadAccountsAsync again.
                await RefreshAsync();
            }
            
            // Start transaction polling to listen for new incoming transactions
            await StartTransactionPollingAsync();
            
            // Catch up on historical transactions since last ledger
            _ = CatchUpHistoricalTransactionsAsync();
        }
        catch (Exception ex)
        {
            // On this path stored accounts are reloaded so the screen is not empty, but catch-up
            // is not launched.
            _logger?.LogError(ex, "Failed to initialize wallet data");
            // Fall back to cached accounts if refresh fails
            await LoadAccountsAsync();
        }
    }

    /// <summary>
    /// Thin wrapper that gives RefreshAsync a described, public entry point.
    /// </summary>
    [Description("Refresh all account balances from the Stellar blockchain")]
    public async Task RefreshBalancesAsync()
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Reloads the current network's accounts, asks the chain for each one's info in parallel and
    /// rebuilds Accounts newest-created first. It then recomputes totals. If one account's lookup
    /// fails, that account keeps its stored data and the rest of the refresh goes on.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Refreshing account balances from blockchain...";
            _logger?.LogInformation("Starting blockchain refresh for all accounts");

            // Load accounts from current network
            var accounts = await _walletService.LoadAccountsByNetworkAsync(_settingsViewModel.CurrentNetworkType);
            
            // An empty result hands off to LoadAccountsAsync, which queries the same service
            // again. The finally block below still resets IsLoading after the early return.
            if (!accounts.Any())
            {
                // Fall back to local storage if no accounts found for current network
                _logger?.LogInformation("No accounts found, loading from storage");
                await LoadAccountsAsync();
                return;
            }

            // Refresh each account's data from blockchain in parallel
            var refreshTasks = accounts.Select(async account =>
            {
                try
                {
                    _logger?.LogDebug("Refreshing blockchain data for account: {AccountName} ({PublicKey})", account.Alias, account.PublicKey);
                    
                    return await _walletService.GetAccountInfoAsync(account.PublicKey);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to refresh blockchain data for account {PublicKey}, using cached data", account.PublicKey);
                    return account; // Return original account if refresh fails
                }
            });

            // Each lambda catches its own exception, so WhenAll does not throw when a single
            // account fails.
            var refreshedAccounts = await Task.WhenAll(refreshTasks);

            // Cleared only after every lookup has returned, so the old list stays visible while
            // the network calls run.
            Accounts.Clear();

            // Convert to view models with refreshed data
            foreach (var accountInfo in refreshedAccounts.OrderByDescending(a => a.CreatedAt))
            {
                // Balances and trustline flags are read per currency. A stored secret key makes
                // the account Managed with the managed icon and background; otherwise it is
                // WatchOnly.
                var xlmBalance = accountInfo.GetBalance(Currency.XLM);
                var usdcBalance = accountInfo.GetBalance(Currency.USDC);
                var eurcBalance = accountInfo.GetBalance(Currency.EURC);
                var defaultIcon = accountInfo.HasSecretKey ? "\uf275" : "\uf06e"; // Active (managed) : External (watch-only)
                // A stored "Icon" metadata entry takes precedence over the default chosen by
                // account type.
                var accountIcon = accountInfo.Metadata.GetValueOrDefault("Icon", defaultIcon);
                var hasUsdcTrustline = accountInfo.HasTrustline(Currency.USDC);
                var hasEurcTrustline = accountInfo.HasTrustline(Currency.EURC);

                var accountViewModel = new SimpleAccountViewModel(
                    publicKey: accountInfo.PublicKey,
                    name: accountInfo.Alias,
                    balance: xlmBalance,
                    isActive: accountInfo.IsActive,
                    icon: accountIcon,
                    iconBackground: accountInfo.HasSecretKey ? "#E6FFFA" : "#F7FAFC",
                    usdcBalance: usdcBalance,
                    eurcBalance: eurcBalance,
                    accountType: accountInfo.HasSecretKey ? AccountManagement.Managed : AccountManagement.WatchOnly,
                    hasUsdcTrustline: hasUsdcTrustline,
                    hasEurcTrustline: hasEurcTrustline
                );
                Accounts.Add(accountViewModel);
            }

            // LoadRecentTransactionsAsync only resyncs the count and fetches no history.
            await UpdateTotalsAsync();
            await LoadRecentTransactionsAsync();

            StatusMessage = "Balances refreshed successfully";
            _logger?.LogInformation("Successfully refreshed blockchain data for {Count} accounts", Accounts.Count);
            
            // Clear status message after delay
            _ = Task.Delay(2000).ContinueWith(_ => StatusMessage = null);
        }
        catch (Exception ex)
        {
            // Reached by exceptions outside the per-account lookups, such as one from the service
            // load or the rebuild. The stored accounts are reloaded in their place.
            _logger?.LogError(ex, "Failed to refresh account balances from blockchain");
            StatusMessage = "Failed to refresh balances - using cached data";
            
            // Fall back to loading cached data
            await LoadAccountsAsync();
            
            // Clear error message after delay
            _ = Task.Delay(3000).ContinueWith(_ => StatusMessage = null);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Async void because it is an event handler. Steps for the new network, in order: stop the
    /// timer so no poll scans the old accounts, clear the list and the dedupe set, rebuild
    /// Accounts, then start polling and a fresh catch-up.
    /// </summary>
    private async void OnNetworkTypeChanged(object? sender, NetworkType networkType)
    {
        _logger?.LogInformation("Network type changed to {NetworkType}, refreshing accounts from blockchain", networkType);
        StopTransactionPolling();
        RecentTransactions.Clear();
        _seenTransactionIds.Clear();
        RecentTransactionsCount = 0;
        await RefreshAsync();
        await StartTransactionPollingAsync();
        _ = CatchUpHistoricalTransactionsAsync();
    }

    /// <summary>
    /// Returns null unless the app runs under the classic desktop lifetime; callers pass the result
    /// straight to ShowDialog as the owner.
    /// </summary>
    private Avalonia.Controls.Window? GetMainWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }

    /// <summary>
    /// Opens the details dialog modally and does nothing for a null account. A true result means
    /// the account changed, so balances are refreshed from the chain. Both MCP open tools end here.
    /// </summary>
    [RelayCommand]
    private async Task ShowAccountDetailsAsync(SimpleAccountViewModel? account)
    {
        if (account == null) return;

        try
        {
            _logger?.LogInformation("Opening account details dialog for: {AccountName}", account.Name);

            var dialogViewModel = new AccountDetailsDialogViewModel(account, _secureStorage, _walletService);
            var dialog = new AccountDetailsDialog(dialogViewModel);

            var mainWindow = GetMainWindow();
            var result = await dialog.ShowDialog<bool?>(mainWindow);

            if (result == true)
            {
                await RefreshAsync(); // Refresh balances from blockchain
                StatusMessage = "Account updated successfully";
                _logger?.LogInformation("Account updated successfully");
                // Awaiting the delay keeps the command's task running for two more seconds before
                // the message is cleared.
                await Task.Delay(2000);
                StatusMessage = null;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open account details dialog");
            StatusMessage = "Failed to open account details";
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// The account is created only when the dialog returns true and its view model is valid. The
    /// new row goes in at index 0 to match the newest-first order, and totals are recomputed
    /// without a full refresh.
    /// </summary>
    [RelayCommand]
    [McpTool("create_account", "Open the create account dialog to create a new Stellar account",
        readOnly: false, NavigatesTo = "dialog.create_account")]
    [Description("Open the create account dialog to create a new Stellar account")]
    private async Task CreateAccountAsync()
    {
        try
        {
            _logger?.LogInformation("Opening create account dialog");

            var dialogViewModel = new CreateAccountDialogViewModel();
            var dialog = new CreateAccountDialog(dialogViewModel);

            var mainWindow = GetMainWindow();
            var result = await dialog.ShowDialog<bool?>(mainWindow);

            if (result == true && dialogViewModel.IsValid)
            {
                IsLoading = true;
                StatusMessage = "Creating new account...";

                // Create the account using wallet service (now persistent)
                var accountInfo = await _walletService.CreateAccountAsync(dialogViewModel.AccountName);

                // Convert to SimpleAccountViewModel
                var xlmBalance = accountInfo.GetBalance(Currency.XLM);
                var usdcBalance = accountInfo.GetBalance(Currency.USDC);
                var eurcBalance = accountInfo.GetBalance(Currency.EURC);
                // The icon default is fixed here instead of following HasSecretKey as in the
                // refresh path. The account type is still derived from HasSecretKey.
                var accountIcon = accountInfo.Metadata.GetValueOrDefault("Icon", "\uf275"); // Default wallet icon
                var hasUsdcTrustline = accountInfo.HasTrustline(Currency.USDC);
                var hasEurcTrustline = accountInfo.HasTrustline(Currency.EURC);

                var accountViewModel = new SimpleAccountViewModel(
                    publicKey: accountInfo.PublicKey,
                    name: accountInfo.Alias,
                    balance: xlmBalance,
                    isActive: accountInfo.IsActive,
                    icon: accountIcon,
                    iconBackground: "#E6FFFA",
                    usdcBalance: usdcBalance,
                    eurcBalance: eurcBalance,
                    accountType: accountInfo.HasSecretKey ? AccountManagement.Managed : AccountManagement.WatchOnly,
                    hasUsdcTrustline: hasUsdcTrustline,
                    hasEurcTrustline: hasEurcTrustline
                );

                // Add to accounts collection
                Accounts.Insert(0, accountViewModel);

                // Update totals
                await UpdateTotalsAsync();

                StatusMessage = "Account created and stored successfully";
                _logger?.LogInformation("Account created and stored successfully");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to create account");
            StatusMessage = "Failed to create account";
        }
        finally
        {
            IsLoading = false;
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Same flow as account creation, except that the service receives the dialog's name and
    /// private key.
    /// </summary>
    [RelayCommand]
    [McpTool("import_account", "Open the import account dialog to import an existing Stellar account",
        readOnly: false, NavigatesTo = "dialog.import_account")]
    [Description("Open the import account dialog to import an existing Stellar account")]
    private async Task ImportAccountAsync()
    {
        try
        {
            _logger?.LogInformation("Opening import account dialog");

            var dialogViewModel = new ImportAccountDialogViewModel();
            var dialog = new ImportAccountDialog(dialogViewModel);

            var mainWindow = GetMainWindow();
            var result = await dialog.ShowDialog<bool?>(mainWindow);

            if (result == true && dialogViewModel.IsValid)
            {
                IsLoading = true;
                StatusMessage = "Importing account...";

                // Import the account using wallet service (now persistent)
                var accountInfo = await _walletService.ImportAccountAsync(dialogViewModel.AccountName, dialogViewModel.PrivateKey);

                // Convert to SimpleAccountViewModel
                var xlmBalance = accountInfo.GetBalance(Currency.XLM);
                var usdcBalance = accountInfo.GetBalance(Currency.USDC);
                var eurcBalance = accountInfo.GetBalance(Currency.EURC);
                var accountIcon = accountInfo.Metadata.GetValueOrDefault("Icon", "\uf084"); // Default import icon
                var hasUsdcTrustline = accountInfo.HasTrustline(Currency.USDC);
                var hasEurcTrustline = accountInfo.HasTrustline(Currency.EURC);

                var accountViewModel = new SimpleAccountViewModel(
                    publicKey: accountInfo.PublicKey,
                    name: accountInfo.Alias,
                    balance: xlmBalance,
                    isActive: accountInfo.IsActive,
                    icon: accountIcon,
                    iconBackground: "#E6FFFA",
                    usdcBalance: usdcBalance,
                    eurcBalance: eurcBalance,
                    accountType: accountInfo.HasSecretKey ? AccountManagement.Managed : AccountManagement.WatchOnly,
                    hasUsdcTrustline: hasUsdcTrustline,
                    hasEurcTrustline: hasEurcTrustline
                );

                // Add to accounts collection
                Accounts.Insert(0, accountViewModel);

                // Update totals
                await UpdateTotalsAsync();

                StatusMessage = "Account imported successfully";
                _logger?.LogInformation("Account imported successfully");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to import account");
            StatusMessage = "Failed to import account";
        }
        finally
        {
            IsLoading = false;
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Adds a watch-only account from a name and public key; no secret key is passed to the
    /// service. Its row gets the lighter external background.
    /// </summary>
    [RelayCommand]
    [McpTool("add_external_account", "Open dialog to add a watch-only external Stellar account",
        readOnly: false, NavigatesTo = "dialog.add_external_account")]
    [Description("Open dialog to add a watch-only external Stellar account")]
    private async Task AddExternalAccountAsync()
    {
        try
        {
            _logger?.LogInformation("Opening add external account dialog");

            var dialogViewModel = new AddExternalAccountDialogViewModel();
            var dialog = new AddExternalAccountDialog(dialogViewModel);

            var mainWindow = GetMainWindow();
            var result = await dialog.ShowDialog<bool?>(mainWindow);

            if (result == true && dialogViewModel.IsValid)
            {
                IsLoading = true;
                StatusMessage = "Adding external account...";

                // Add the watch-only account using wallet service (now persistent)
                var accountInfo = await _walletService.AddWatchOnlyAccountAsync(dialogViewModel.AccountName, dialogViewModel.PublicKey);

                // Convert to SimpleAccountViewModel
                var xlmBalance = accountInfo.GetBalance(Currency.XLM);
                var usdcBalance = accountInfo.GetBalance(Currency.USDC);
                var eurcBalance = accountInfo.GetBalance(Currency.EURC);
                var accountIcon = accountInfo.Metadata.GetValueOrDefault("Icon", "\uf06e"); // Default external icon
                var hasUsdcTrustline = accountInfo.HasTrustline(Currency.USDC);
                var hasEurcTrustline = accountInfo.HasTrustline(Currency.EURC);

                var accountViewModel = new SimpleAccountViewModel(
                    publicKey: accountInfo.PublicKey,
                    name: accountInfo.Alias,
                    balance: xlmBalance,
                    isActive: accountInfo.IsActive,
                    icon: accountIcon,
                    iconBackground: "#F8FAFC",
                    usdcBalance: usdcBalance,
                    eurcBalance: eurcBalance,
                    accountType: accountInfo.HasSecretKey ? AccountManagement.Managed : AccountManagement.WatchOnly,
                    hasUsdcTrustline: hasUsdcTrustline,
                    hasEurcTrustline: hasEurcTrustline
                );

                // Add to accounts collection
                Accounts.Insert(0, accountViewModel);

                // Update totals
                await UpdateTotalsAsync();

                StatusMessage = "External account added successfully";
                _logger?.LogInformation("External account added successfully");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to add external account");
            StatusMessage = "Failed to add external account";
        }
        finally
        {
            IsLoading = false;
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Falls back to the first account in the list when none is passed. If the list is empty, or
    /// its first entry is not a SimpleAccountViewModel, the dialog gets placeholder text instead of
    /// a name and key.
    /// </summary>
    [RelayCommand]
    private async Task FundAccountAsync(SimpleAccountViewModel? account = null)
    {
        try
        {
            _logger?.LogInformation("Opening fund account dialog");

            // If no account is passed as a parameter, use the first account from the collection
            if (account == null && Accounts.Any())
            {
                account = Accounts.First() as SimpleAccountViewModel;
            }

            // Create the fund account dialog viewmodel with the selected account or prompt for account creation
            var dialogViewModel = account != null 
                ? new FundAccountDialogViewModel(account.Name, account.PublicKey)
                : new FundAccountDialogViewModel("No Account Selected", "Please create an account first");

            // Show dialog
            var dialog = new FundAccountDialog(dialogViewModel);
            var mainWindow = GetMainWindow();
            // Shown without a result type, so nothing is refreshed after the dialog closes.
            await dialog.ShowDialog(mainWindow);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open funding dialog");
            StatusMessage = "Failed to open funding dialog";
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Matches the public key ignoring case and returns balances already held in Accounts, with no
    /// chain read. A miss returns an object with an error field instead of throwing.
    /// </summary>
    [Description("Get the balance for a specific account by public key")]
    public Task<object?> GetAccountBalanceAsync([McpParam("Stellar public key")] string publicKey)
    {
        var account = Accounts.FirstOrDefault(a => a.PublicKey.Equals(publicKey, StringComparison.OrdinalIgnoreCase));
        if (account == null)
        {
            return Task.FromResult<object?>(new
            {
                error = $"Account not found: {publicKey}"
            });
        }

        return Task.FromResult<object?>(new
        {
            publicKey = account.PublicKey,
            name = account.Name,
            xlmBalance = account.Balance,
            usdcBalance = account.UsdcBalance,
            eurcBalance = account.EurcBalance
        });
    }

    /// <summary>
    /// Looks up the public key, ignoring case. The type pattern also rejects entries that are not
    /// SimpleAccountViewModel. Both misses throw InvalidOperationException, whose text tells the
    /// MCP caller how to get a valid key.
    /// </summary>
    [McpTool("open_account", "Open account details dialog — from here you can pay, convert, withdraw, fund, and manage the account",
        readOnly: false, NavigatesTo = "dialog.account_details")]
    [Description("Open account details dialog")]
    public async Task OpenAccountAsync([McpParam("Stellar public key of the account to open")] string publicKey)
    {
        if (Accounts.FirstOrDefault(a => a.PublicKey.Equals(publicKey, StringComparison.OrdinalIgnoreCase)) is not SimpleAccountViewModel account)
        {
            _logger?.LogWarning("Account not found for MCP request: {PublicKey}", publicKey);
            throw new InvalidOperationException(
                $"No account exists with publicKey '{publicKey}'. " +
                "Read the wallet state with get_window_state(\"wallet\") and copy the PublicKey field VERBATIM from " +
                "the matching `accounts` entry — do not invent or guess key strings.");
        }
        await ShowAccountDetailsAsync(account);
    }

    /// <summary>
    /// Matches display names ignoring case and skips entries whose name is null. If two accounts
    /// share a name, the first in list order wins.
    /// </summary>
    [McpTool("open_account_by_name", "Open account details dialog by human-readable account Name (e.g. 'ML Account'). Use this instead of open_account when you have the Name from the wallet state.",
        readOnly: false, NavigatesTo = "dialog.account_details")]
    [Description("Open account details dialog by account Name")]
    public async Task OpenAccountByNameAsync([McpParam("Account display Name as shown in the wallet (e.g. 'ML Account')")] string accountName)
    {
        if (Accounts.FirstOrDefault(a => a.Name != null && a.Name.Equals(accountName, StringComparison.OrdinalIgnoreCase)) is not SimpleAccountViewModel account)
        {
            _logger?.LogWarning("Account not found by Name for MCP request: {Name}", accountName);
            throw new InvalidOperationException(
                $"No account found with Name '{accountName}'. " +
                "Read the wallet state with get_window_state(\"wallet\") and copy a `Name` field VERBATIM from the `accounts` array.");
        }
        await ShowAccountDetailsAsync(account);
    }

    /// <summary>
    /// Opens a block explorer page through the system's default handler. The link is built from the
    /// transaction's ledger, not its id. The testnet or public segment comes from IsTestnet, so
    /// ledger 1234 on testnet opens the testnet page for ledger 1234.
    /// </summary>
    [RelayCommand]
    private async Task ViewTransactionDetailsAsync(TransactionViewModel? transaction)
    {
        if (transaction == null) return;

        _logger?.LogInformation("Opening transaction in explorer: Ledger {Ledger}", transaction.Ledger);

        try
        {
            // Open transaction in Stellar Expert (block explorer)
            var network = transaction.IsTestnet ? "testnet" : "public";
            var explorerUrl = $"https://stellar.expert/explorer/{network}/ledger/{transaction.Ledger}";
            
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = explorerUrl,
                UseShellExecute = true
            };
            // UseShellExecute lets the OS open the link with its registered handler; without it,
            // Process.Start would treat the link as a program to run.
            System.Diagnostics.Process.Start(psi);
            
            StatusMessage = "Opening transaction in Stellar Expert...";
            await Task.Delay(1500);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open explorer");
            StatusMessage = "Failed to open explorer";
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Rebuilds Accounts from stored data only, with no chain calls. A wallet-service failure is
    /// logged and swallowed by the inner try, so Accounts stays empty and totals are still
    /// recomputed to zero.
    /// </summary>
    private async Task LoadAccountsAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading accounts...";

            _logger?.LogDebug("Loading accounts");

            // Cleared before the service call, so a failure leaves an empty list rather than
            // entries from another network.
            Accounts.Clear();

            try
            {
                // Use the wallet service to get accounts for the current network
                var accounts = await _walletService.LoadAccountsByNetworkAsync(_settingsViewModel.CurrentNetworkType);

                // Convert to view models and add to collection
                foreach (var accountInfo in accounts.OrderByDescending(a => a.CreatedAt))
                {
                    var xlmBalance = accountInfo.GetBalance(Currency.XLM);
                    var usdcBalance = accountInfo.GetBalance(Currency.USDC);
                    var eurcBalance = accountInfo.GetBalance(Currency.EURC);
                    var defaultIcon = accountInfo.HasSecretKey ? "\uf275" : "\uf06e"; // Active (managed) : External (watch-only)
                    var accountIcon = accountInfo.Metadata.GetValueOrDefault("Icon", defaultIcon);
                    var hasUsdcTrustline = accountInfo.HasTrustline(Currency.USDC);
                    var hasEurcTrustline = accountInfo.HasTrustline(Currency.EURC);

                    var accountViewModel = new SimpleAccountViewModel(
                        publicKey: accountInfo.PublicKey,
                        name: accountInfo.Alias,
                        balance: xlmBalance,
                        isActive: accountInfo.IsActive,
                        icon: accountIcon,
                        iconBackground: accountInfo.HasSecretKey ? "#E6FFFA" : "#F8FAFC",
                        usdcBalance: usdcBalance,
                        eurcBalance: eurcBalance,
                        accountType: accountInfo.HasSecretKey ? AccountManagement.Managed : AccountManagement.WatchOnly,
                        hasUsdcTrustline: hasUsdcTrustline,
                        hasEurcTrustline: hasEurcTrustline
                    );
                    Accounts.Add(accountViewModel);
                }

                _logger?.LogDebug("Loaded {Count} accounts from wallet service", Accounts.Count);
            }
            catch (Exception storageEx)
            {
                _logger?.LogWarning(storageEx, "Failed to load accounts from wallet service, starting with empty state");
                // Don't throw here - continue with empty state
            }

            await UpdateTotalsAsync();
            await LoadRecentTransactionsAsync();
            
            _logger?.LogDebug("Loaded {Count} accounts", Accounts.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load accounts");
            StatusMessage = "Failed to load accounts";
        }
        finally
        {
            IsLoading = false;
            // Cleared with no delay, so the loading text shows only while the load runs.
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Starts background polling for new transactions that involve our accounts.
    /// Uses a faster poll interval when the wallet view is visible.
    /// </summary>
    private async Task StartTransactionPollingAsync()
    {
        try
        {
            // Get current ledger to start polling (we only want new transactions going forward)
            var currentLedger = await _walletService.GetCurrentLedgerAsync();
            // Without a ledger there is no starting point, so no timer is made. The view
            // activation handlers then only record visibility.
            if (currentLedger == null)
            {
                _logger?.LogWarning("Could not get current ledger, transaction polling not started");
                return;
            }
            
            // Polling covers ledgers from this point forward; older ledgers are left to catch-up.
            _lastScannedLedger = currentLedger.Value;
            
            // Clear previous transactions - we only show live transactions during the session
            RecentTransactions.Clear();
            // The dedupe set is reset together with the list, so an id shown before this point can
            // appear again if a later scan finds it.
            _seenTransactionIds.Clear();
            RecentTransactionsCount = 0;
            _pollCount = 0;
            
            var initialInterval = _isViewActive ? ActivePollInterval : BackgroundPollInterval;
            _logger?.LogInformation("Transaction polling started from ledger {Ledger} (interval: {Interval}s, view active: {IsActive})",
                _lastScannedLedger, initialInterval.TotalSeconds, _isViewActive);
            
            // Start a timer with the appropriate interval based on view state
            // When view is active, start immediately; otherwise wait for the interval
            var dueTime = _isViewActive ? TimeSpan.Zero : initialInterval;
            // The callback is an async lambda, so the timer does not wait for a poll to finish;
            // _isPolling drops overlapping ticks. Timer callbacks run on pool threads, which is
            // why the poll changes the list through the UI dispatcher.
            _transactionPollTimer = new System.Threading.Timer(
                async _ => await PollForTransactionsAsync(),
                null,
                dueTime,
                initialInterval
            );
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start transaction polling");
        }
    }
    
    /// <summary>
    /// Called when the wallet view becomes visible - switches to faster polling
    /// </summary>
    public void OnViewActivated()
    {
        // The flag is set even when no timer exists, so a later StartTransactionPollingAsync
        // starts fast with zero delay.
        _isViewActive = true;
        _logger?.LogDebug("Wallet view activated - switching to fast polling (every {Interval}s)", ActivePollInterval.TotalSeconds);
        
        // Restart the timer with the faster interval immediately
        if (_transactionPollTimer != null)
        {
            // A zero due time fires a poll at once, so new transactions show on return to the view
            // without a five-second wait.
            _transactionPollTimer.Change(TimeSpan.Zero, ActivePollInterval);
        }
    }
    
    /// <summary>
    /// Called when the wallet view is hidden - switches to slower background polling
    /// </summary>
    public void OnViewDeactivated()
    {
        // Due time and period both become one minute, so the next poll waits a full background
        // interval.
        _isViewActive = false;
        _logger?.LogDebug("Wallet view deactivated - switching to background polling (every {Interval}s)", BackgroundPollInterval.TotalSeconds);
        
        // Restart the timer with the slower interval
        _transactionPollTimer?.Change(BackgroundPollInterval, BackgroundPollInterval);
    }

    /// <summary>
    /// Catches up on historical transactions using a cached approach:
    /// 1. Load cached transactions from local storage
    /// 2. Display cached transactions immediately
    /// 3. Check gaps between current ledger and cached ledgers
    /// 4. Only scan the gaps (avoiding re-scanning previously seen transactions)
    /// 5. Update cache with new transactions
    /// </summary>
    private async Task CatchUpHistoricalTransactionsAsync()
    {
        // With no accounts there is nothing to match against, so the status goes idle and the
        // cache is never opened.
        if (Accounts.Count == 0)
        {
            _logger?.LogDebug("No accounts to catch up transactions for");
            SyncStatusText = "No accounts";
            SyncStatusIcon = "\uf05e";
            IsSyncIdle = true;
            return;
        }
        
        // Network, keys and names are captured once here. Accounts added or renamed during a long
        // run are not scanned or relabelled until the next run.
        var networkType = _settingsViewModel.CurrentNetworkType;
        var isTestnet = networkType == NetworkType.Testnet;
        var accountKeys = Accounts.Select(a => a.PublicKey).ToList();
        var accountNameLookup = Accounts.ToDictionary(a => a.PublicKey, a => a.Name);
        var accountKeySet = new HashSet<string>(accountKeys);
        // History depth in ledgers. It sets the prune floor and is passed to the cache service
        // when gaps are computed.
        var lookbackLedgers = _settingsViewModel.TransactionHistoryLookbackLedgers;
        
        try
        {
            _isCatchingUp = true;
            IsCatchingUpTransactions = true;
            IsSyncIdle = false;
            SyncStatusIcon = "\uf021"; // arrows-rotate icon (spinning)
            SyncStatusText = "Loading cache...";
            
            // Step 1: Load cached transactions and display them immediately
            var cache = await _transactionCacheService.LoadCacheAsync(networkType);
            // A null or empty cache skips straight to the network phase.
            if (cache != null && cache.Transactions.Count > 0)
            {
                _logger?.LogInformation("Loaded {Count} cached transactions", cache.Transactions.Count);
                
                // Load cached transactions immediately
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Ordered by descending Timestamp and appended, so the list reads newest
                    // first. This replay adds every unseen cached entry; only scan and poll
                    // inserts trim the list to 50.
                    foreach (var cachedTx in cache.Transactions.OrderByDescending(t => t.Timestamp))
                    {
                        // Skips ids already on screen, for example from a poll that ran before the
                        // cache finished loading.
                        if (_seenTransactionIds.Contains(cachedTx.TransactionId))
                            continue;
                            
                        _seenTransactionIds.Add(cachedTx.TransactionId);
                        
                        // Rebuild the metadata so we can reuse TransactionViewModel.FromTransactionResult
                        var txResult = RebuildTransactionFromCache(cachedTx, accountKeySet, accountNameLookup);
                        // The row's owner key comes from the cached AccountPublicKey, and
                        // isTestnet from the network captured at the start.
                        var txViewModel = TransactionViewModel.FromTransactionResult(txResult, cachedTx.AccountPublicKey, isTestnet);
                        RecentTransactions.Add(txViewModel);
                    }
                    RecentTransactionsCount = RecentTransactions.Count;
                });
                
                SyncStatusText = $"Loaded {cache.Transactions.Count} cached";
            }
            
            // Step 2: Get current ledger
            SyncStatusText = "Connecting...";
            var currentLedger = await _walletService.GetCurrentLedgerAsync();
            // With no network the cached rows stay on screen and the run ends early. The text
            // reports the cached count whenever a cache object was returned, even one with zero
            // entries.
            if (currentLedger == null)
            {
                _logger?.LogWarning("Could not get current ledger for catch-up");
                SyncStatusText = cache != null 
                    ? $"Offline - {cache.Transactions.Count} cached" 
                    : "Network unavailable";
                SyncStatusIcon = "\uf071"; // warning icon
                IsSyncIdle = true;
                _isCatchingUp = false;
                IsCatchingUpTransactions = false;
                return;
            }
            
            long networkLedger = currentLedger.Value;
            // Example: with the network at 50,000,000 and a depth of 17,280, the floor is
            // 49,982,720. Math.Max keeps the floor at 0 when the depth is larger than the chain
            // height.
            var oldestAllowedLedger = Math.Max(0, networkLedger - lookbackLedgers);
            
            // Step 3: Prune cache and find gaps
            await _transactionCacheService.PruneToLedgerAsync(networkType, oldestAllowedLedger);
            
            // Pruning happens first, so gaps are worked out against the trimmed cache. Each
            // returned range has inclusive Start and End, which the size sum below relies on.
            var unscannedRanges = await _transactionCacheService.GetUnscannedRangesAsync(networkType, networkLedger, lookbackLedgers);
            
            // No gaps means the window is already covered, so the run ends at once with progress
            // at 100.
            if (!unscannedRanges.Any())
            {
                _logger?.LogInformation("No gaps to scan - fully synced");
                SyncStatusText = "Synced - up to date";
                SyncStatusIcon = "\uf00c"; // check icon
                CatchUpProgressText = "";
                CatchUpProgressPercent = 100;
                IsCatchingUpTransactions = false;
                IsSyncIdle = true;
                _isCatchingUp = false;
                return;
            }
            
            // Calculate total ledgers to scan for progress tracking
            var totalLedgersToScan = unscannedRanges.Sum(r => r.End - r.Start + 1);
            // Ranges are inclusive, so [100,199] and [500,549] give 100 + 50 = 150 ledgers to
            // scan. ledgersScannedTotal grows toward that figure to drive the progress bar.
            long ledgersScannedTotal = 0;
            
            _logger?.LogInformation("Starting catch-up: {GapCount} gaps, {TotalLedgers} ledgers to scan",
                unscannedRanges.Count, totalLedgersToScan);
            
            // Track total transactions found in this sync session
            var transactionsFoundTotal = 0;
            // Counts requests across all gaps; it is used only in log output.
            var batchCount = 0;
            
            // Step 4: Only scan the gaps (not the full range)
            foreach (var gap in unscannedRanges)
            {
                // Each gap keeps its own entry list and error flag, so one failed gap does not
                // stop the others from being saved.
                var scanPosition = gap.Start;
                var newTransactionsForGap = new List<CachedTransaction>();
                var gapHadErrors = false;
                
                _logger?.LogDebug("Scanning gap: {Start} to {End}", gap.Start, gap.End);
                
                while (scanPosition <= gap.End)
                {
                    batchCount++;
                    
                    // Get current ledger for display (may drift during long sync)
                    var latestLedger = await _walletService.GetCurrentLedgerAsync();
                    // A failed ledger lookup keeps the last known value. networkLedger only feeds
                    // the display text here, not the scan bounds.
                    networkLedger = latestLedger ?? networkLedger;
                    
                    // Update progress bar based on ledgers scanned
                    var progressPercent = totalLedgersToScan > 0 
                        ? (double)ledgersScannedTotal / totalLedgersToScan * 100 
                        : 0;
                    // Example: 75 of 150 ledgers done gives 50. The cap holds the bar below full
                    // until the finish sets 100, and it also absorbs overshoot from the 100-ledger
                    // skips in the catch block.
                    CatchUpProgressPercent = Math.Min(progressPercent, 99); // Cap at 99% until done
                    
                    // Show time-based progress messaging
                    var ledgersAgo = networkLedger - scanPosition;
                    // Uses about five seconds per ledger. Being 1,440 ledgers behind is 2.0 hours
                    // and shows "~2.0h ago". At 720 behind it is exactly 1.0, which is not above
                    // 1, so it shows "~60m ago".
                    var hoursAgo = (ledgersAgo * 5.0) / 3600.0;
                    
                    SyncStatusText = hoursAgo > 1 
                        ? $"Scanning ~{hoursAgo:F1}h ago..."
                        : $"Scanning ~{hoursAgo * 60:F0}m ago...";
                    
                    try
                    {
                        // Single RPC call scans a batch of ledgers
                        var scanFrom = scanPosition;
                        // One service call scans forward from scanPosition. It returns the
                        // matching transactions, the ledger it reached and an RPC count that is
                        // only logged.
                        var (transactions, scannedToLedger, rpcCount) = await _walletService.GetTransactionsSinceLedgerAsync(
                            scanPosition, accountKeys);
                        
                        // Cap scanned ledger to not exceed gap boundary
                        var effectiveScannedTo = Math.Min(scannedToLedger, gap.End + 1);
                        // Example: for gap 1000–1999 with scanFrom 1900 and the service reaching
                        // 2400, the cap gives 2000 (gap end plus one). That counts 100 ledgers
                        // toward progress and leaves the ledgers past the gap to their own range.
                        var ledgersThisBatch = effectiveScannedTo - scanFrom;
                        ledgersScannedTotal += ledgersThisBatch;
                        
                        // Update UI with current position (show ledger range being scanned)
                        CatchUpProgressText = $"Now: {networkLedger}, Scanning {scanFrom} - {effectiveScannedTo}";
                        
                        _logger?.LogDebug("Batch {Batch}: {From}→{To}, RPC={RpcCount}, Match={MatchCount}",
                            batchCount, scanFrom, effectiveScannedTo, rpcCount, transactions.Count);
                        
                        // The next request starts where this one stopped. The while loop ends once
                        // scanPosition passes gap.End, or when the service returns the ledger it was
                        // given (up to date, or nothing read), so it cannot ask for it forever. The
                        // service also returns it when a request fails, so stopping short of the gap
                        // end leaves the gap unsaved.
                        if (effectiveScannedTo <= scanFrom)
                        {
                            // A stall before the gap's last ledger marks the gap as failed. A
                            // stall at exactly gap.End leaves it able to be saved.
                            gapHadErrors |= scanFrom < gap.End;
                            break;
                        }
                        scanPosition = effectiveScannedTo;
                        
                        if (transactions.Count > 0)
                        {
                            transactionsFoundTotal += transactions.Count;
                            CatchUpProgressText = $"Now: {networkLedger}, Scanning {scanFrom} - {effectiveScannedTo} | Found: {transactionsFoundTotal}";
                            // List changes go through the UI dispatcher because bindings observe
                            // RecentTransactions.
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                foreach (var tx in transactions)
                                {
                                    if (_seenTransactionIds.Contains(tx.TransactionId))
                                        continue;

                                    _seenTransactionIds.Add(tx.TransactionId);
                                    // A transfer counts as internal when both ends are among the
                                    // captured account keys. Account names are written into
                                    // Metadata before the row and the cache entry are built from
                                    // it.
                                    var isInternalTransfer = !string.IsNullOrEmpty(tx.FromPublicKey) &&
                                                                !string.IsNullOrEmpty(tx.ToPublicKey) &&
                                                                accountKeySet.Contains(tx.FromPublicKey) &&
                                                                accountKeySet.Contains(tx.ToPublicKey);
                                    if (accountNameLookup.TryGetValue(tx.FromPublicKey, out var fromName))
                                        tx.Metadata["FromAccountName"] = fromName;
                                    if (accountNameLookup.TryGetValue(tx.ToPublicKey, out var toName))
                                        tx.Metadata["ToAccountName"] = toName;
                                    tx.Metadata["IsInternalTransfer"] = isInternalTransfer;

                                    // The owning account key comes from the service's metadata; a
                                    // missing or null value becomes an empty string.
                                    var accountPublicKey = tx.Metadata.TryGetValue("AccountPublicKey", out var apkVal)
                                        ? apkVal?.ToString() ?? ""
                                        : "";
                                    // Add to cache collection (will be saved at end of this gap)
                                    var cacheEntry = BuildCacheEntry(tx, accountPublicKey);
                                    // Entries are held until the gap's loop ends and are saved
                                    // with its range, so a gap is not cached part way through.
                                    newTransactionsForGap.Add(cacheEntry);
                                    
                                    var txViewModel = TransactionViewModel.FromTransactionResult(tx, accountPublicKey, isTestnet);
                                    // Inserting at index 0 keeps the newest on top. The trim
                                    // removes from the end, so the oldest rows go once the list
                                    // passes 50.
                                    RecentTransactions.Insert(0, txViewModel);
                                    
                                    while (RecentTransactions.Count > 50)
                                    {
                                        RecentTransactions.RemoveAt(RecentTransactions.Count - 1);
                                    }
                                }
                                RecentTransactionsCount = RecentTransactions.Count;
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thrown call skips 100 ledgers so the loop still moves on, and marks
                        // the gap as failed; a failure at 5,000 resumes at 5,100. Rows already
                        // shown from this gap stay on screen, but nothing from it is saved.
                        _logger?.LogWarning(ex, "Error scanning at ledger {Ledger}", scanPosition);
                        scanPosition += 100;
                        ledgersScannedTotal += 100;
                        gapHadErrors = true;
                    }
                    
                    // Brief pause between batches
                    await Task.Delay(CatchUpBatchDelayMs);
                }
                
                // Save this gap's scanned range to cache
                if (gapHadErrors)
                {
                    _logger?.LogWarning("Gap {Start}-{End} had failed batches; left unscanned for a later sync", gap.Start, gap.End);
                    // Not saving leaves the range unscanned in the cache, so the next catch-up
                    // reports it as a gap again and rescans it. _seenTransactionIds keeps
                    // on-screen duplicates out within the session.
                    continue;
                }
                // Saves the gap's new entries and records the whole gap as scanned, including
                // ledgers that had no matches.
                await _transactionCacheService.AddScannedRangeAsync(networkType, newTransactionsForGap, gap);
                _logger?.LogDebug("Saved scanned range {Start}-{End} with {TxCount} transactions",
                    gap.Start, gap.End, newTransactionsForGap.Count);
            }
            
            _logger?.LogInformation("Catch-up completed: {Batches} batches, {TotalFound} transactions found",
                batchCount, transactionsFoundTotal);
            
            // Mark as complete
            CatchUpProgressPercent = 100;
            SyncStatusText = transactionsFoundTotal > 0 
                ? $"Synced - {transactionsFoundTotal} new" 
                : "Synced - up to date";
            SyncStatusIcon = "\uf00c"; // check icon
            CatchUpProgressText = "";
        }
        catch (Exception ex)
        {
            // An exception outside a batch, such as one from the cache service, ends the run. Gaps
            // saved before it stay saved.
            _logger?.LogError(ex, "Failed to catch up historical transactions");
            SyncStatusText = "Sync failed";
            SyncStatusIcon = "\uf071"; // warning icon
        }
        finally
        {
            // Runs on every exit path, including the early returns that have already reset these
            // fields.
            IsCatchingUpTransactions = false;
            IsSyncIdle = true; // Reset to ready state
            _isCatchingUp = false;
        }
    }
    
    /// <summary>
    /// Rebuilds a TransactionResult from cached data so we can reuse TransactionViewModel.FromTransactionResult()
    /// </summary>
    private static TransactionResult RebuildTransactionFromCache(
        CachedTransaction cached, 
        HashSet<string> accountKeySet, 
        Dictionary<string, string> accountNameLookup)
    {
        // A status string that does not parse falls back to Success. The metadata keys below match
        // the ones BuildCacheEntry reads, so a transaction survives the trip through the cache.
        var result = new TransactionResult
        {
            TransactionId = cached.TransactionId,
            FromPublicKey = cached.FromPublicKey,
            ToPublicKey = cached.ToPublicKey,
            Amount = cached.Amount,
            Timestamp = cached.Timestamp,
            Status = Enum.TryParse<TransactionStatus>(cached.Status, out var status) ? status : TransactionStatus.Success
        };
        
        result.Metadata["Currency"] = cached.Currency;
        result.Metadata["Direction"] = cached.Direction;
        result.Metadata["OperationType"] = cached.OperationType;
        result.Metadata["Ledger"] = cached.Ledger;
        result.Metadata["AccountPublicKey"] = cached.AccountPublicKey;
        
        // The internal flag and the names are recomputed from the current accounts instead of
        // being read from the cache, so renamed accounts show their present names.
        var isInternalTransfer = !string.IsNullOrEmpty(cached.FromPublicKey) &&
                                 !string.IsNullOrEmpty(cached.ToPublicKey) &&
                                 accountKeySet.Contains(cached.FromPublicKey) &&
                                 accountKeySet.Contains(cached.ToPublicKey);
        
        if (accountNameLookup.TryGetValue(cached.FromPublicKey, out var fromName))
            result.Metadata["FromAccountName"] = fromName;
        if (accountNameLookup.TryGetValue(cached.ToPublicKey, out var toName))
            result.Metadata["ToAccountName"] = toName;
        result.Metadata["IsInternalTransfer"] = isInternalTransfer;
        
        return result;
    }
    
    /// <summary>
    /// Builds a CachedTransaction from a TransactionResult
    /// </summary>
    private static CachedTransaction BuildCacheEntry(TransactionResult tx, string accountPublicKey)
    {
        // Extract ledger from metadata
        var ledger = tx.Metadata.TryGetValue("Ledger", out var ledgerObj) && ledgerObj is long l ? l : 0;
        // The ledger is kept only when the metadata holds a boxed long; any other type, or no
        // entry, stores 0. A missing currency defaults to XLM, and a missing direction or
        // operation type becomes an empty string.
        var currency = tx.Metadata.TryGetValue("Currency", out var curObj) ? curObj?.ToString() ?? "XLM" : "XLM";
        var direction = tx.Metadata.TryGetValue("Direction", out var dirObj) ? dirObj?.ToString() ?? "" : "";
        var opType = tx.Metadata.TryGetValue("OperationType", out var opObj) ? opObj?.ToString() ?? "" : "";
        
        // Status is stored as its enum name, which RebuildTransactionFromCache parses back.
        return new CachedTransaction
        {
            TransactionId = tx.TransactionId,
            Ledger = ledger,
            Timestamp = tx.Timestamp,
            FromPublicKey = tx.FromPublicKey,
            ToPublicKey = tx.ToPublicKey,
            Amount = tx.Amount,
            Currency = currency,
            Direction = direction,
            Status = tx.Status.ToString(),
            OperationType = opType,
            AccountPublicKey = accountPublicKey
        };
    }

    /// <summary>
    /// Disposing and nulling the timer turns the view activation handlers into no-ops until polling
    /// starts again. A poll already in flight is not cancelled.
    /// </summary>
    private void StopTransactionPolling()
    {
        _transactionPollTimer?.Dispose();
        _transactionPollTimer = null;
        _logger?.LogInformation("Transaction polling stopped");
    }

    /// <summary>
    /// Each timer tick scans from _lastScannedLedger for the current accounts and puts new matches
    /// at the top of RecentTransactions. Unlike catch-up, it writes nothing to the cache.
    /// </summary>
    private async Task PollForTransactionsAsync()
    {
        // Skip if already polling or no accounts
        if (_isPolling || Accounts.Count == 0)
            return;
            
        // Set before the first await, so a tick that arrives mid-poll sees it and returns.
        _isPolling = true;
        _pollCount++;
        try
        {
            var accountKeys = Accounts.Select(a => a.PublicKey).ToList();
            // The RPC count is discarded; only the transactions and the reached ledger are used.
            var (transactions, latestLedger, _) = await _walletService.GetTransactionsSinceLedgerAsync(_lastScannedLedger, accountKeys);
            
            // Log progress every 6 polls to avoid spam
            if (_pollCount % 6 == 0)
            {
                // At the five-second active interval this logs about every 30 seconds; in the
                // background it logs every six minutes.
                _logger?.LogInformation("Transaction polling active: scanned to ledger {Ledger}, {Count} session transactions",
                    latestLedger, RecentTransactions.Count);
            }
            
            // Always update the last scanned ledger
            _lastScannedLedger = latestLedger;
            
            if (transactions.Count > 0)
            {
                _logger?.LogInformation("*** Found {Count} matching transactions! ***", transactions.Count);
                
                // The name lookup and key set are built fresh for each poll, so accounts added
                // since the last tick are labelled.
                var accountNameLookup = Accounts.ToDictionary(a => a.PublicKey, a => a.Name);
                var accountKeySet = new HashSet<string>(accountKeys);
                
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    foreach (var tx in transactions)
                    {
                        // Skip if we've already seen this transaction
                        if (_seenTransactionIds.Contains(tx.TransactionId))
                            continue;
                            
                        _seenTransactionIds.Add(tx.TransactionId);
                        
                        var isInternalTransfer = !string.IsNullOrEmpty(tx.FromPublicKey) &&
                                                    !string.IsNullOrEmpty(tx.ToPublicKey) &&
                                                    accountKeySet.Contains(tx.FromPublicKey) &&
                                                    accountKeySet.Contains(tx.ToPublicKey);
                        if (accountNameLookup.TryGetValue(tx.FromPublicKey, out var fromName))
                            tx.Metadata["FromAccountName"] = fromName;
                        if (accountNameLookup.TryGetValue(tx.ToPublicKey, out var toName))
                            tx.Metadata["ToAccountName"] = toName;
                        tx.Metadata["IsInternalTransfer"] = isInternalTransfer;
                        
                        var accountPublicKey = tx.Metadata.TryGetValue("AccountPublicKey", out var apkObj) 
                            ? apkObj?.ToString() ?? "" : "";
                        // Read from live settings for each transaction, unlike catch-up, which
                        // captures it once.
                        var isTestnet = _settingsViewModel.CurrentNetworkType == NetworkType.Testnet;
                        
                        var txViewModel = TransactionViewModel.FromTransactionResult(tx, accountPublicKey, isTestnet);
                        RecentTransactions.Insert(0, txViewModel);
                        
                        // Limit to 50 transactions per session
                        while (RecentTransactions.Count > 50)
                        {
                            RecentTransactions.RemoveAt(RecentTransactions.Count - 1);
                        }
                    }
                    
                    RecentTransactionsCount = RecentTransactions.Count;
                });
            }
        }
        catch (Exception ex)
        {
            // An error leaves _lastScannedLedger unchanged, so the next tick retries the same
            // range.
            _logger?.LogError(ex, "Error polling for transactions");
        }
        finally
        {
            // Released in finally so that a failed poll does not block later ones.
            _isPolling = false;
        }
    }

    /// <summary>
    /// Loads nothing. It only copies the list's count into RecentTransactionsCount, because
    /// catch-up and polling fill the list.
    /// </summary>
    private async Task LoadRecentTransactionsAsync()
    {
        // On startup, recent transactions list starts empty
        // We only populate with transactions from catch-up or live polling
        RecentTransactionsCount = RecentTransactions.Count;
        await Task.CompletedTask;
    }

    private async Task UpdateTotalsAsync()
    {
        try
        {
            // Example: accounts holding 100 and 50 XLM, where only the first has a USDC trustline
            // with 20 USDC, give totals of 150 XLM and 20 USDC and an estimate of 75.
            TotalBalance = Accounts.Sum(a => a.Balance);
            TotalUsdcBalance = Accounts.Where(a => a.HasUsdcTrustline).Sum(a => a.UsdcBalance);
            TotalEurcBalance = Accounts.Where(a => a.HasEurcTrustline).Sum(a => a.EurcBalance);

            // Estimate USD value using a rough fixed XLM price of $0.50
            TotalBalanceUsd = TotalBalance * 0.50m;

            TotalAccountsCount = Accounts.Count;

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update totals");
        }
    }
}
