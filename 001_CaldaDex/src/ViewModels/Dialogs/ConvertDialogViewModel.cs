/*
 * Drives a dialog that converts an amount from one currency to another through a swap service, and
 * exposes its state and commands to both the UI and an MCP area. Changing the amount or a currency
 * runs the generated change handlers, which clear the messages, reload the source balance and
 * request a new quote. A 2-second dispatcher timer also re-requests the quote in the background
 * while an amount is set. Both quote paths share _quoteRequestId, so a response whose captured id
 * no longer matches is dropped. Executing a swap disposes the view model, closes the dialog and
 * runs the swap as a tracked status task on a background thread.
 */
using Avalonia;
using CaldaDex.Models;
using CaldaDex.Models.Account;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Status;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ModelContextProtocol.Server;
using CaldaDex.Views.Dialogs;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the Convert Dialog - handles currency swaps (XLM, USDC, EURC)
/// </summary>
[McpServerToolType]
public partial class ConvertDialogViewModel : ViewModelBase, IDisposable, IMcpControllable
{
    /// <summary>
    /// The services are nullable because the parameterless design-time constructor leaves them
    /// unset. The balance and quote methods return early when the service they need is null.
    /// </summary>
    private readonly ISwapService? _swapService;
    private readonly IWalletService? _walletService;
    /// <summary>
    /// Set only by the full constructor, which rejects null.
    /// </summary>
    private readonly string _accountPublicKey;
    /// <summary>
    /// The last valid quote, read by the display properties and by ExecuteSwapAsync for the minimum
    /// received. The slippage handler changes it in place, and it is set to null only when a quote
    /// is requested with no service or a non-positive amount.
    /// </summary>
    private SwapQuote? _currentQuote;

    private DispatcherTimer? _quoteRefreshTimer;
    private bool _isDisposed;
    /// <summary>
    /// A generation counter that only UpdateQuoteAsync increments. The silent refresh reads it
    /// without incrementing, so a later user-driven request makes any poll still in flight stale.
    /// </summary>
    private int _quoteRequestId;

    /// <summary>
    /// Area ID for MCP
    /// </summary>
    public string McpAreaId => "dialog.convert";
    public string McpDescription => "Convert between Stellar currencies (XLM, USDC, EURC)";
    public string McpParentAreaId => "wallet";

    #region Observable Properties

    /// <summary>
    /// Name of the account
    /// </summary>
    [ObservableProperty]
    [McpState("account_name", "Name of the account")]
    private string _accountName = "";

    /// <summary>
    /// Amount to convert (editable via MCP)
    /// </summary>
    [ObservableProperty]
    [McpEditable("source_amount", "Amount to convert")]
    private decimal _sourceAmount;

    /// <summary>
    /// Source currency for conversion
    /// </summary>
    [ObservableProperty]
    [McpState("selected_source_currency", "Current source currency")]
    [McpEditable("selected_source_currency", "Source currency for conversion")]
    private Currency _selectedSourceCurrency = Currency.XLM;

    /// <summary>
    /// Destination currency for conversion
    /// </summary>
    [ObservableProperty]
    [McpState("selected_destination_currency", "Current destination currency")]
    [McpEditable("selected_destination_currency", "Destination currency for conversion")]
    private Currency _selectedDestinationCurrency = Currency.USDC;

    /// <summary>
    /// Slippage tolerance percentage
    /// </summary>
    [ObservableProperty]
    [McpEditable("slippage_tolerance", "Slippage tolerance percentage")]
    private decimal _slippageTolerance = 1.0m;

    /// <summary>
    /// Available balance in source currency
    /// </summary>
    [ObservableProperty]
    [McpState("source_balance", "Available balance in source currency")]
    private decimal _sourceBalance;

    /// <summary>
    /// Estimated amount to receive
    /// </summary>
    [ObservableProperty]
    [McpState("estimated_destination_amount", "Estimated amount to receive")]
    private decimal _estimatedDestinationAmount;

    /// <summary>
    /// Current error message if any
    /// </summary>
    [ObservableProperty]
    [McpState("error_message", "Current error message if any")]
    private string? _errorMessage;

    /// <summary>
    /// Success message after swap
    /// </summary>
    [ObservableProperty]
    [McpState("success_message", "Success message after swap")]
    private string? _successMessage;

    /// <summary>
    /// Transaction ID of completed swap
    /// </summary>
    [ObservableProperty]
    [McpState("transaction_id", "Transaction ID of completed swap")]
    private string? _transactionId;

    /// <summary>
    /// Whether an operation is in progress
    /// </summary>
    [ObservableProperty]
    [McpState("is_loading", "Whether an operation is in progress")]
    private bool _isLoading;

    /// <summary>
    /// Not exposed to MCP. UpdateQuoteAsync sets it to "Getting quote..." while a request runs.
    /// </summary>
    [ObservableProperty]
    private string _loadingMessage = "Loading...";

    /// <summary>
    /// Whether a valid swap quote exists
    /// </summary>
    [ObservableProperty]
    [McpState("has_valid_quote", "Whether a valid swap quote exists")]
    private bool _hasValidQuote;

    /// <summary>
    /// Available currencies for source
    /// </summary>
    public ObservableCollection<Currency> AvailableSourceCurrencies { get; } = new();

    /// <summary>
    /// Available currencies for destination
    /// </summary>
    public ObservableCollection<Currency> AvailableDestinationCurrencies { get; } = new();

    #endregion

    #region Computed Properties

    /// <summary>
    /// Formats the rate to four decimals. For example, a rate of 0.1234567 for XLM to USDC shows "1
    /// XLM = 0.1235 USDC".
    /// </summary>
    public string ExchangeRateDisplay => _currentQuote != null
        ? $"1 {SelectedSourceCurrency} = {_currentQuote.ExchangeRate:F4} {SelectedDestinationCurrency}"
        : "-";

    public string MinimumReceivedDisplay => _currentQuote != null
        ? $"{_currentQuote.MinimumReceived:F2} {SelectedDestinationCurrency}"
        : "-";

    /// <summary>
    /// The fee is labelled XLM whatever the source currency is.
    /// </summary>
    public string EstimatedFeeDisplay => _currentQuote != null
        ? $"{_currentQuote.EstimatedFee:F5} XLM"
        : "-";

    /// <summary>
    /// A computed property with no backing field. Code that changes its inputs raises its change
    /// notification explicitly, so bound buttons re-evaluate.
    /// </summary>
    public bool CanExecuteSwap => HasValidQuote && !IsLoading && SourceAmount > 0 && SuccessMessage == null;

    #endregion

    #region Constructors

    /// <summary>
    /// With no services, no initialization and no timer, this instance only serves the designer
    /// with fixed currency lists.
    /// </summary>
    public ConvertDialogViewModel()
    {
        // Design-time constructor
        AvailableSourceCurrencies.Add(Currency.XLM);
        AvailableSourceCurrencies.Add(Currency.USDC);
        AvailableSourceCurrencies.Add(Currency.EURC);

        AvailableDestinationCurrencies.Add(Currency.USDC);
        AvailableDestinationCurrencies.Add(Currency.EURC);
        AvailableDestinationCurrencies.Add(Currency.XLM);
    }

    /// <summary>
    /// Builds the live view model. The services are assigned before anything that reads them.
    /// </summary>
    public ConvertDialogViewModel(
        string accountName,
        string accountPublicKey,
        ISwapService swapService,
        IWalletService walletService)
    {
        AccountName = accountName;
        _accountPublicKey = accountPublicKey ?? throw new ArgumentNullException(nameof(accountPublicKey));
        _swapService = swapService ?? throw new ArgumentNullException(nameof(swapService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));

        // Initialize available currencies
        AvailableSourceCurrencies.Add(Currency.XLM);
        AvailableSourceCurrencies.Add(Currency.USDC);
        AvailableSourceCurrencies.Add(Currency.EURC);

        AvailableDestinationCurrencies.Add(Currency.USDC);
        AvailableDestinationCurrencies.Add(Currency.EURC);
        AvailableDestinationCurrencies.Add(Currency.XLM);

        // These assignments equal the field defaults, so the generated setters raise no change and
        // no handler fires here.
        SelectedSourceCurrency = Currency.XLM;
        SelectedDestinationCurrency = Currency.USDC;

        // Not awaited. It runs synchronously up to its first await, and any exception it hits is
        // caught inside and shown as ErrorMessage.
        InitializeAsync();

        // Start periodic quote refresh for MCP polling
        StartQuoteRefreshTimer();
    }

    private void StartQuoteRefreshTimer()
    {
        // A DispatcherTimer raises Tick on the UI thread, so the handler can read the bound
        // properties directly.
        _quoteRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _quoteRefreshTimer.Tick += async (s, e) =>
        {
            // Skips polling while a user-driven request is loading, so the two paths do not both
            // show their results at once. It also skips polling once a success message is shown.
            if (SourceAmount > 0 && !IsLoading && SuccessMessage == null)
            {
                await RefreshQuoteSilentlyAsync();
            }
        };
        _quoteRefreshTimer.Start();
    }

    /// <summary>
    /// Refreshes the quote without touching IsLoading, LoadingMessage or the request counter, so
    /// the view does not flash a loading state every two seconds. Failures are discarded.
    /// </summary>
    private async Task RefreshQuoteSilentlyAsync()
    {
        if (_swapService == null || SourceAmount <= 0 || _isDisposed) return;
        if (SelectedSourceCurrency == SelectedDestinationCurrency) return;

        // The id is captured before the await. If the user changes the amount or a currency
        // meanwhile, UpdateQuoteAsync increments the counter and this result is dropped in the
        // check below.
        var requestId = _quoteRequestId;
        try
        {
            var quote = await _swapService.GetSwapQuoteAsync(
                _accountPublicKey,
                SelectedSourceCurrency,
                SelectedDestinationCurrency,
                SourceAmount,
                SlippageTolerance);

            if (_isDisposed) return;

            // Applies the results through the UI dispatcher, so the bound properties change on the
            // UI thread wherever the await resumed.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_isDisposed || requestId != _quoteRequestId) return;

                if (quote.IsValid)
                {
                    _currentQuote = quote;
                    EstimatedDestinationAmount = quote.DestinationAmount;
                    HasValidQuote = true;
                    ErrorMessage = null;
                }
                else
                {
                    ErrorMessage = quote.ErrorMessage;
                    HasValidQuote = false;
                }
                // The display properties have no backing fields, so they are notified manually
                // after the quote changes.
                OnPropertyChanged(nameof(ExchangeRateDisplay));
                OnPropertyChanged(nameof(MinimumReceivedDisplay));
                OnPropertyChanged(nameof(EstimatedFeeDisplay));
                OnPropertyChanged(nameof(CanExecuteSwap));
            });
        }
        catch
        {
            // Silently ignore refresh errors during polling
        }
    }

    /// <summary>
    /// The flag stops any refresh that is in flight from applying its result. A second call, as
    /// happens when ExecuteSwapAsync is followed by Close, only sets the flag again.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        _quoteRefreshTimer?.Stop();
        _quoteRefreshTimer = null;
    }
    #endregion

    #region Initialization

    /// <summary>
    /// Replaces the design lists with account-specific ones. Source currencies come from the swap
    /// service. Destinations are XLM plus each token the account has a trustline for. The previous
    /// selections are restored when they are still listed. For example, if only USDC is trusted and
    /// the destination was EURC, the destinations become [XLM, USDC] and, with source XLM, the
    /// destination becomes USDC.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // Get available currencies for this account
            var availableCurrencies = await _swapService.GetAvailableCurrenciesAsync(_accountPublicKey);

            // Also get account info to check trustlines
            var accountInfo = await _walletService.GetAccountInfoAsync(_accountPublicKey);

            // Preserve current selections before clearing
            var currentSource = SelectedSourceCurrency;
            // Clearing the list does not change the selected value, which is why it is saved first
            // and checked afterwards.
            AvailableSourceCurrencies.Clear();
            foreach (var currency in availableCurrencies)
            {
                AvailableSourceCurrencies.Add(currency);
            }

            var currentDest = SelectedDestinationCurrency;
            AvailableDestinationCurrencies.Clear();

            // Always add XLM
            AvailableDestinationCurrencies.Add(Currency.XLM);

            // Add tokens if trusted
            if (accountInfo.HasTrustline(Currency.USDC))
                AvailableDestinationCurrencies.Add(Currency.USDC);
            if (accountInfo.HasTrustline(Currency.EURC))
                AvailableDestinationCurrencies.Add(Currency.EURC);

            // Preserve current selections if still valid, otherwise use defaults
            if (AvailableSourceCurrencies.Contains(currentSource))
                SelectedSourceCurrency = currentSource;
            else if (AvailableSourceCurrencies.Count > 0)
                SelectedSourceCurrency = AvailableSourceCurrencies[0];

            // The source is settled first, so this comparison uses the final source.
            // FirstOrDefault yields the type's default when no other destination exists.
            if (AvailableDestinationCurrencies.Contains(currentDest) && currentDest != SelectedSourceCurrency)
                SelectedDestinationCurrency = currentDest;
            else
                SelectedDestinationCurrency = AvailableDestinationCurrencies.FirstOrDefault(c => c != SelectedSourceCurrency);

            // Setting a property to its current value raises nothing, so the change is raised here
            // explicitly. This lets the bound selectors re-match their items after the lists were
            // rebuilt.
            OnPropertyChanged(nameof(SelectedSourceCurrency));
            OnPropertyChanged(nameof(SelectedDestinationCurrency));

            // The balance is reloaded even if no selection changed.
            await UpdateSourceBalanceAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to initialize: {ex.Message}";
        }
    }

    /// <summary>
    /// Reads SelectedSourceCurrency at call time. A failure is reported through ErrorMessage rather
    /// than thrown, which lets callers fire and forget it.
    /// </summary>
    private async Task UpdateSourceBalanceAsync()
    {
        if (_walletService == null)
            return;

        try
        {
            SourceBalance = await _walletService.GetBalanceAsync(_accountPublicKey, SelectedSourceCurrency);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to get balance: {ex.Message}";
        }
    }

    private async Task UpdateQuoteAsync()
    {
        // The counter is incremented before the early returns, so even a request that is skipped
        // makes any response still in flight stale.
        var requestId = ++_quoteRequestId;
        if (_swapService == null || SourceAmount <= 0)
        {
            IsLoading = false; // a request still in flight is stale and leaves it set
            HasValidQuote = false;
            _currentQuote = null;
            OnPropertyChanged(nameof(ExchangeRateDisplay));
            OnPropertyChanged(nameof(MinimumReceivedDisplay));
            OnPropertyChanged(nameof(EstimatedFeeDisplay));
            OnPropertyChanged(nameof(CanExecuteSwap));
            return;
        }

        // Validate currencies are different
        if (SelectedSourceCurrency == SelectedDestinationCurrency)
        {
            ErrorMessage = "Source and destination currencies must be different";
            IsLoading = false;
            HasValidQuote = false;
            return;
        }

        // Clearing HasValidQuote before the await keeps CanExecuteSwap false while the request
        // runs.
        try
        {
            IsLoading = true;
            LoadingMessage = "Getting quote...";
            ErrorMessage = null;
            HasValidQuote = false;
            OnPropertyChanged(nameof(CanExecuteSwap));

            var quote = await _swapService.GetSwapQuoteAsync(
                _accountPublicKey,
                SelectedSourceCurrency,
                SelectedDestinationCurrency,
                SourceAmount,
                SlippageTolerance);

            // A stale response leaves every property alone, including IsLoading, because the newer
            // request now owns it.
            if (requestId != _quoteRequestId) return;

            if (quote.IsValid)
            {
                _currentQuote = quote;
                EstimatedDestinationAmount = quote.DestinationAmount;
                HasValidQuote = true;
            }
            else
            {
                ErrorMessage = quote.ErrorMessage;
                HasValidQuote = false;
                // An invalid quote resets the estimate to zero, while the polling path keeps the
                // old estimate.
                EstimatedDestinationAmount = 0;
            }

            OnPropertyChanged(nameof(ExchangeRateDisplay));
            OnPropertyChanged(nameof(MinimumReceivedDisplay));
            OnPropertyChanged(nameof(EstimatedFeeDisplay));
            OnPropertyChanged(nameof(CanExecuteSwap));
        }
        catch (Exception ex)
        {
            if (requestId != _quoteRequestId) return;
            ErrorMessage = $"Failed to get quote: {ex.Message}";
            HasValidQuote = false;
        }
        finally
        {
            // Only the newest request clears the loading flag, so an older request that finishes
            // late does not hide the spinner of a request still running.
            if (requestId == _quoteRequestId)
                IsLoading = false;
        }
    }

    #endregion

    #region MCP Tools

    /// <summary>
    /// Swaps source and destination currencies.
    /// </summary>
    [RelayCommand]
    [Description("Swap source and destination currencies")]
    private void SwapCurrencies()
    {
        // Swaps only when each currency is listed on the other side. For example, with source EURC
        // and destination XLM, nothing happens if EURC is not a listed destination.
        var temp = SelectedSourceCurrency;

        // Check if we can swap (destination must be valid source, source must be valid destination)
        if (AvailableSourceCurrencies.Contains(SelectedDestinationCurrency) &&
            AvailableDestinationCurrencies.Contains(SelectedSourceCurrency))
        {
            // Set backing fields directly to avoid triggering the change handlers
            _selectedSourceCurrency = SelectedDestinationCurrency;
            // Going through the setters would run the source handler with a value equal to the
            // destination. It would then replace the destination with another currency and issue
            // extra quote requests. Unlike those handlers, this path leaves the messages as they
            // are.
            _selectedDestinationCurrency = temp;
            OnPropertyChanged(nameof(SelectedSourceCurrency));
            OnPropertyChanged(nameof(SelectedDestinationCurrency));

            _ = UpdateSourceBalanceAsync();
            _ = UpdateQuoteAsync();
        }
    }

    /// <summary>
    /// Sets amount to maximum (accounting for fees and reserves).
    /// </summary>
    [RelayCommand]
    [Description("Set source amount to maximum available balance")]
    private void UseMaxAmount()
    {
        // XLM keeps 1.5 back. A balance of 10 gives 8.5, and a balance of 1 gives -0.5, which is
        // clamped to 0. Other currencies use the full balance. Setting the amount fires a new
        // quote request only if the value changes.
        var maxAmount = SelectedSourceCurrency == Currency.XLM
            ? SourceBalance - 1.5m // Reserve for fees and minimum balance
            : SourceBalance;

        SourceAmount = Math.Max(0, maxAmount);
    }

    /// <summary>
    /// Executes the swap as a tracked background task and closes the dialog.
    /// </summary>
    [RelayCommand]
    [Description("Execute the currency swap")]
    private async Task ExecuteSwapAsync()
    {
        // Does nothing unless a valid quote exists. The values are copied to locals before the
        // view model is disposed and the dialog closed, so the background work never reads view
        // model state. minimumReceived includes any local slippage edit.
        CaldaDex.Models.Tasks.StatusTask<SwapResult>? task = null;
        if (_swapService != null && _currentQuote != null && HasValidQuote)
        {
            var accountKey = _accountPublicKey;
            var sourceCurrency = SelectedSourceCurrency;
            var destCurrency = SelectedDestinationCurrency;
            var amount = SourceAmount;
            var minimumReceived = _currentQuote.MinimumReceived;
            var swapService = _swapService;

            task = new CaldaDex.Models.Tasks.StatusTask<SwapResult>("Currency Swap");
            task.Start($"Executing swap...");
            // The status service is looked up from the application's service provider. If none is
            // found, the task is not tracked but the swap still runs.
            IStatusService? statusService = (Avalonia.Application.Current as App)?.Services?.GetService<IStatusService>();
            statusService?.Track(task);

            // The timer is stopped and the view model disposed before closing, so no poll fires
            // after the dialog is gone.
            _quoteRefreshTimer?.Stop();
            Dispose();

            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                var convertDialog = lifetime.Windows.OfType<ConvertDialog>().FirstOrDefault();
                // A dialog result of true tells the caller that a swap was started. Its outcome is
                // reported only through the status task.
                convertDialog?.Close(true);
            }

            // The outcome of the swap is mapped onto the task. Success completes it. Pending also
            // completes it, with a note that the swap is not yet confirmed and its transaction id.
            // Any other status, or a thrown exception, fails it.
            _ = Task.Run(async () =>
            {
                try
                {
                    task.AddMessage($"Swapping {amount:F2} {sourceCurrency} → {destCurrency}...", StatusType.Info);
                    var result = await swapService.ExecuteSwapAsync(
                        accountKey,
                        sourceCurrency,
                        destCurrency,
                        amount,
                        minimumReceived);
                    if (result.Status == TransactionStatus.Success)
                        task.Complete(result, $"Swapped {result.SourceAmount:F2} {result.SourceCurrency} → {result.DestinationAmount:F2} {result.DestinationCurrency}");
                    else if (result.Status == TransactionStatus.Pending)
                        task.Complete(result, $"Swap of {result.SourceAmount:F2} {result.SourceCurrency} → {result.DestinationCurrency} submitted, not yet confirmed (transaction {result.TransactionId})");
                    else
                        task.Fail(new Exception(result.ErrorMessage ?? "Swap failed"), result.ErrorMessage ?? "Swap failed");
                }
                catch (Exception ex)
                {
                    task.Fail(ex, ex.Message);
                }
            });

            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Closes the dialog.
    /// </summary>
    [RelayCommand]
    [Description("Close the convert dialog")]
    private void Close()
    {
        // The dialog result depends on whether SuccessMessage is set.
        Dispose();

        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var window = lifetime.Windows.OfType<ConvertDialog>().FirstOrDefault();
            window?.Close(SuccessMessage != null);
        }
    }
    #endregion

    #region Property Change Handlers

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so setting the same
    /// amount again requests no new quote.
    /// </summary>
    partial void OnSourceAmountChanged(decimal value)
    {
        ErrorMessage = null;
        SuccessMessage = null;
        TransactionId = null;
        _ = UpdateQuoteAsync();
    }

    /// <summary>
    /// If the new source equals the destination, the destination moves to the first other listed
    /// currency. That assignment runs the destination handler, which issues its own quote request.
    /// Because each request increments the counter, only the last result is applied.
    /// </summary>
    partial void OnSelectedSourceCurrencyChanged(Currency value)
    {
        ErrorMessage = null;
        SuccessMessage = null;
        TransactionId = null;

        // Ensure destination differs from source
        if (value == SelectedDestinationCurrency)
        {
            SelectedDestinationCurrency = AvailableDestinationCurrencies.FirstOrDefault(c => c != value);
        }

        _ = UpdateSourceBalanceAsync();
        _ = UpdateQuoteAsync();
    }

    /// <summary>
    /// Requiring more than one source prevents a reassignment when the source list has one entry.
    /// The reassigned source differs from this value, so the source handler does not bounce back
    /// here.
    /// </summary>
    partial void OnSelectedDestinationCurrencyChanged(Currency value)
    {
        ErrorMessage = null;
        SuccessMessage = null;
        TransactionId = null;

        // Ensure source differs from destination
        if (value == SelectedSourceCurrency && AvailableSourceCurrencies.Count > 1)
        {
            SelectedSourceCurrency = AvailableSourceCurrencies.FirstOrDefault(c => c != value);
        }

        _ = UpdateQuoteAsync();
    }

    /// <summary>
    /// Recomputes the minimum locally without calling the service. For example, a destination
    /// amount of 200 at 1.5 percent gives 200 × 0.985 = 197. The next poll replaces the quote with
    /// one fetched using the new tolerance.
    /// </summary>
    partial void OnSlippageToleranceChanged(decimal value)
    {
        // Recalculate minimum received with new slippage
        if (_currentQuote != null && _currentQuote.IsValid)
        {
            _currentQuote.SlippageTolerance = value;
            _currentQuote.MinimumReceived = _currentQuote.DestinationAmount * (1 - (value / 100));
            OnPropertyChanged(nameof(MinimumReceivedDisplay));
        }
    }

    #endregion
}
