/*
 * Backs a dialog that sends a payment in XLM, USDC or EURC from one wallet account to another,
 * with its properties marked so an assistant interface can read or set them. Each constructor
 * except the designer one starts an account load for one network. When the load finishes, it
 * resolves source and destination names that were set earlier, and it completes
 * AccountsLoadedTask. Name and currency changes update the shared sender key and refresh the
 * balance. SendPaymentAsync validates the input, closes the dialog and runs the transfer in the
 * background, where a status task tracks it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models;
using CaldaDex.Models.Account;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Status;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs {
    /// <summary>
    /// ViewModel for the payment dialog
    /// </summary>
    [McpServerToolType]
    public partial class PaymentDialogViewModel : ViewModelBase, IMcpControllable {
        /// <summary>
        /// Empty when built from the assistant path; filled later by name lookup once accounts
        /// load, and emptied again by a name that then matches no account. Every balance query and
        /// the transfer use this key as the sender.
        /// </summary>
        private string _fromAccountPublicKey;
        /// <summary>
        /// Picks which network's accounts LoadAccountsAsync fetches. The designer constructor
        /// leaves it at its default value.
        /// </summary>
        private NetworkType _networkType;
        [ObservableProperty]
        [McpEditable("payment_amount", "Amount to send")]
        private decimal _paymentAmount;
        [ObservableProperty]
        [McpState("selected_destination", "Selected destination account")]
        private AccountSummary _selectedDestination;
        [ObservableProperty]
        [McpState("error_message", "Current error message if any")]
        private string _errorMessage;
        [ObservableProperty]
        [McpState("is_loading", "Whether payment is in progress")]
        private bool _isLoading;
        [ObservableProperty]
        private bool _showSummary;
        private readonly IWalletService _walletService;
        /// <summary>
        /// Set only while OnSelectedCurrencyChanged puts back the old value. Without it, that write
        /// would run the handler again, which would clear the error message it had just set and
        /// start a balance refresh.
        /// </summary>
        private bool _revertingCurrency;

        public string McpAreaId => "dialog.payment";
        public string McpDescription => "Send Stellar payments to other accounts";
        public string McpParentAreaId => "wallet";

        public ObservableCollection<AccountSummary> AvailableAccounts { get; }
        public ObservableCollection<string> AvailableCurrencies { get; }

        /// <summary>
        /// Completed after the first account load ends, whether it succeeded or failed, and at once
        /// in the designer constructor. TrySetResult keeps a second completion from throwing.
        /// </summary>
        private readonly System.Threading.Tasks.TaskCompletionSource _accountsLoaded =
            new System.Threading.Tasks.TaskCompletionSource();

        /// <summary>
        /// Lets callers await the load before setting names, so a name that matches no account
        /// clears the sender key instead of waiting for the retry in LoadAccountsAsync.
        /// </summary>
        public System.Threading.Tasks.Task AccountsLoadedTask => _accountsLoaded.Task;

        [ObservableProperty]
        [McpEditable("from_account_name", "Source account name — use the human-readable name (e.g., 'ML Account'), NOT a public key")]
        private string _fromAccountName = "";
        [ObservableProperty]
        [McpState("available_balance", "Available balance in selected currency")]
        private decimal _availableBalance = 0;
        [ObservableProperty]
        [McpEditable("selected_currency", "Currency to send — must be exactly one of: XLM, USDC, EURC. There is no 'USD' option; use 'USDC' for US dollar stablecoin.")]
        private string _selectedCurrency = "XLM";
        [ObservableProperty]
        [McpEditable("memo", "Optional transaction memo")]
        private string _memo = string.Empty;
        [ObservableProperty]
        [McpEditable("use_custom_address", "Use custom address instead of selecting from accounts")]
        private bool _useCustomAddress = false;
        [ObservableProperty]
        [McpEditable("custom_address", "Custom destination Stellar address")]
        private string _customAddress = string.Empty;
        [ObservableProperty]
        [McpEditable("destination_account", "Destination account name — use the human-readable name (e.g., 'Jordan Account'), NOT a public key")]
        private string _destinationAccountName = string.Empty;

        /// <summary>
        /// Default constructor for XAML designer support
        /// </summary>
        public PaymentDialogViewModel() {
            // There is no wallet service here, so UpdateAvailableBalanceAsync returns early and no
            // accounts are ever loaded.
            AvailableAccounts = new ObservableCollection<AccountSummary>();
            AvailableCurrencies = new ObservableCollection<string> { "XLM", "USDC", "EURC" };
            // Completed at once so that nothing awaiting AccountsLoadedTask waits forever.
            _accountsLoaded.TrySetResult();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentDialogViewModel"/> class
        /// </summary>
        /// <param name="fromAccountPublicKey">The public key of the sender account</param>
        /// <param name="availableBalance">The available balance of the sender account</param>
        /// <param name="walletService">The wallet service</param>
        public PaymentDialogViewModel(string fromAccountName, string fromAccountPublicKey, decimal availableBalance, NetworkType networkType, IWalletService walletService) {
            // An empty key passes this check; only null is rejected.
            _fromAccountPublicKey = fromAccountPublicKey ?? throw new ArgumentNullException(nameof(fromAccountPublicKey));
            _networkType = networkType;
            _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
            AvailableAccounts = new ObservableCollection<AccountSummary>();
            AvailableCurrencies = new ObservableCollection<string> { "XLM", "USDC", "EURC" };
            // This runs while AvailableAccounts is still empty and the load has not finished, so
            // OnFromAccountNameChanged finds no match and keeps the key passed in.
            FromAccountName = fromAccountName;
            // Taken as given rather than queried; it is replaced only after a later name or
            // currency change.
            AvailableBalance = availableBalance;
            
            // Load destination accounts
            _ = LoadAccountsAsync();
        }

        public PaymentDialogViewModel(NetworkType networkType, IWalletService walletService)
        {
            // The sender stays unresolved until a name is set and matched against the loaded
            // accounts.
            _fromAccountPublicKey = string.Empty;
            FromAccountName = string.Empty;
            AvailableBalance = 0;
            _networkType = networkType;
            _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
            AvailableAccounts = new ObservableCollection<AccountSummary>();
            AvailableCurrencies = new ObservableCollection<string> { "XLM", "USDC", "EURC" };
            _ = LoadAccountsAsync();
        }

        private async Task LoadAccountsAsync() {
            try {
                var accounts = await _walletService.LoadAccountsByNetworkAsync(_networkType);
                // Replaces the list contents so the collection the view binds to stays the same
                // instance.
                AvailableAccounts.Clear();
                foreach (var account in accounts) {
                    // Create AccountSummary with an icon glyph for key type
                    string icon = account.HasSecretKey ? "\uF275" : "\uF06E";
                    AvailableAccounts.Add(new AccountSummary(account.PublicKey, account.DisplayName, icon));
                }

                // Apply MCP-provided source and destination names if not already matched to an account
                if (!string.IsNullOrWhiteSpace(FromAccountName) && string.IsNullOrEmpty(_fromAccountPublicKey)) {
                    var sourceMatch = AvailableAccounts.FirstOrDefault(a =>
                        a.Name.Equals(FromAccountName, StringComparison.OrdinalIgnoreCase));
                    if (sourceMatch != null) {
                        _fromAccountPublicKey = sourceMatch.PublicKey;
                        // Not awaited; the balance is queried for whatever SelectedCurrency holds
                        // at that moment.
                        _ = UpdateAvailableBalanceAsync();
                    }
                }
                // The null check keeps a destination chosen before the load finished from being
                // overwritten by the name.
                if (!string.IsNullOrWhiteSpace(DestinationAccountName) && SelectedDestination == null) {
                    var match = AvailableAccounts.FirstOrDefault(a =>
                        a.Name.Equals(DestinationAccountName, StringComparison.OrdinalIgnoreCase));
                    if (match != null) {
                        SelectedDestination = match;
                    }
                }
            } catch (Exception ex) {
                // Entries added before the failure stay in the list.
                ErrorMessage = $"Failed to load destination accounts: {ex.Message}";
            } finally {
                // Completes even after a failure, so later name changes treat the accounts as
                // loaded and clear the key on a name that matches no account.
                _accountsLoaded.TrySetResult();
            }
        }

        /// <summary>
        /// Sets payment amount to maximum available balance
        /// </summary>
        [RelayCommand]
        [Description("Set payment amount to maximum available balance")]
        private void UseMaxAmount() {
            // Subtract a small amount for potential fees when sending XLM
            decimal maxAmount = SelectedCurrency == "XLM" ?
                AvailableBalance - 0.5m :
                AvailableBalance;

            // For example, an XLM balance of 10 gives 9.5, an XLM balance of 0.3 gives -0.2, which
            // is clamped to 0, and a USDC balance of 25 gives 25.
            PaymentAmount = Math.Max(0, maxAmount);
        }

        /// <summary>
        /// Executes the payment command
        /// </summary>
        [RelayCommand]
        private async Task SendPaymentAsync() {
            // Clears any earlier error and hides the summary before validation, so a failed
            // attempt shows only its own message.
            ErrorMessage = null;
            IsLoading = true;
            ShowSummary = false;

            // Each validation failure returns from inside the try, so the finally block still
            // resets IsLoading.
            try {
                // Basic validation
                if (PaymentAmount <= 0) {
                    ErrorMessage = "Please enter a valid payment amount";
                    return;
                }

                // Compared against the balance last fetched for the current sender and currency.
                if (PaymentAmount > AvailableBalance) {
                    ErrorMessage = "Insufficient balance for payment";
                    return;
                }

                string toKey = string.Empty;
                if (UseCustomAddress) {
                    if (string.IsNullOrWhiteSpace(CustomAddress)) {
                        ErrorMessage = "Please enter a destination address";
                        return;
                    }
                    // Only the leading 'G' and a length of 56 are checked here; for example, any
                    // 56-character string starting with 'G' passes.
                    if (!CustomAddress.StartsWith("G") || CustomAddress.Length != 56) {
                        ErrorMessage = "Invalid Stellar address format";
                        return;
                    }
                    toKey = CustomAddress;
                } else {
                    if (SelectedDestination == null) {
                        ErrorMessage = "Please select a destination account";
                        return;
                    }
                    toKey = SelectedDestination.PublicKey;
                }

                // Validate destination trustline for non-XLM payments
                if (SelectedCurrency != "XLM") {
                    // OnSelectedCurrencyChanged keeps SelectedCurrency within AvailableCurrencies.
                    // If Parse still throws, the outer catch shows the exception text.
                    var currencyToValidate = Enum.Parse<Currency>(SelectedCurrency);
                    // If the check throws, ValidateDestinationTrustlineAsync returns false and
                    // sets its own message, which the message below then replaces.
                    var hasTrustline = await ValidateDestinationTrustlineAsync(toKey, currencyToValidate);
                    
                    if (!hasTrustline) {
                        ErrorMessage = $"The destination account does not have a trustline for {SelectedCurrency}. The recipient cannot receive this currency.";
                        return;
                    }
                }

                // Launch tracked payment task
                var fromKey = _fromAccountPublicKey;
                // The values are copied into locals before the dialog closes, so the background
                // transfer uses the values as they were at send time, whatever later happens to
                // the view model.
                var amount = PaymentAmount;
                var currencyToSend = Enum.Parse<Currency>(SelectedCurrency);
                var memo = Memo;
                var walletService = _walletService;

                // Started before the dialog closes so progress shows at once. If the application
                // exposes no status service, the transfer still runs but nothing tracks it.
                var task = new StatusTask<TransactionResult>("Payment Transfer");
                task.Start("Submitting payment...");

                var statusService = (Application.Current as App)?.Services?.GetService<IStatusService>();
                statusService?.Track(task);

                // Close dialog — payment will run in background
                var lifetime = Application.Current?.ApplicationLifetime;
                if (lifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                    var paymentDialog = desktop.Windows.OfType<PaymentDialog>().FirstOrDefault();
                    // A result of true marks the close as a send, unlike Close, which passes
                    // false. The first open PaymentDialog window is the one closed.
                    paymentDialog?.Close(true);
                }

                // Not awaited: from here on, failures are reported through the status task, not
                // through ErrorMessage, and the outer catch never sees them.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        task.AddMessage($"Sending {amount} {currencyToSend}...", StatusType.Info);
                        var result = await walletService.TransferAsync(
                            fromKey, toKey, amount, currencyToSend, memo);

                        // A pending result also counts as completion, with the transaction id in
                        // its message. Any other status fails the task with the service's error
                        // text, or "Payment failed" when that text is null.
                        if (result.Status == TransactionStatus.Success)
                            task.Complete(result, $"Sent {amount} {currencyToSend}");
                        else if (result.Status == TransactionStatus.Pending)
                            task.Complete(result, $"Submitted {amount} {currencyToSend}, not yet confirmed (transaction {result.TransactionId})");
                        else
                            task.Fail(new Exception(result.ErrorMessage ?? "Payment failed"), result.ErrorMessage ?? "Payment failed");
                    }
                    catch (Exception ex)
                    {
                        task.Fail(ex, ex.Message);
                    }
                });
            } catch (Exception ex) {
                // Reached only for failures before the background task starts.
                ErrorMessage = ex.Message;
                ShowSummary = false;
            } finally {
                IsLoading = false;
            }
        }
        
        /// <summary>
        /// Closes the dialog without making changes
        /// </summary>
        [RelayCommand]
        [Description("Close the payment dialog")]
        private void Close() {
            // Get the active window and close it
            var lifetime = Application.Current?.ApplicationLifetime;
            
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop) {
                var paymentDialog = desktop.Windows.OfType<PaymentDialog>().FirstOrDefault();
                // Does nothing when the application is not a classic desktop lifetime or no
                // payment dialog is open.
                paymentDialog?.Close(false);
            }
        }

        /// <summary>
        /// Handles changes to the from account name, syncing the public key from the loaded account.
        /// </summary>
        partial void OnFromAccountNameChanged(string value) {
            // A blank name is ignored, so clearing the field keeps the current sender key and
            // balance.
            if (string.IsNullOrWhiteSpace(value)) return;
            var match = AvailableAccounts.FirstOrDefault(a =>
                a.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
            // With no match before accounts have loaded, the key and balance stay unchanged, and
            // LoadAccountsAsync retries after loading. Once they have loaded, a name that matches
            // none clears the key, so no payment goes from the previously resolved sender.
            if (match != null) {
                _fromAccountPublicKey = match.PublicKey;
                // The balance is refreshed for the new sender in the current currency.
                _ = UpdateAvailableBalanceAsync();
            } else if (AccountsLoadedTask.IsCompleted) {
                _fromAccountPublicKey = string.Empty;
            }
        }

        /// <summary>
        /// Handles changes to the selected currency with validation against allowed values.
        /// </summary>
        partial void OnSelectedCurrencyChanged(string oldValue, string newValue) {
            if (_revertingCurrency) return;
            // For example, "USD" sets "Invalid currency 'USD'. Valid options: XLM, USDC, EURC" and
            // restores the previous currency.
            if (!AvailableCurrencies.Contains(newValue)) {
                ErrorMessage = $"Invalid currency '{newValue}'. Valid options: {string.Join(", ", AvailableCurrencies)}";
                _revertingCurrency = true;
                SelectedCurrency = oldValue;
                _revertingCurrency = false;
                return;
            }
            ErrorMessage = null;
            // AvailableBalance keeps its old value until the query returns.
            _ = UpdateAvailableBalanceAsync();
        }

        /// <summary>
        /// Updates the available balance for the sender account and selected currency
        /// </summary>
        private async Task UpdateAvailableBalanceAsync() {
            // True only for the designer constructor.
            if (_walletService == null)
                return;

            try {
                var currency = Enum.Parse<Currency>(SelectedCurrency);
                // Uses whatever sender key is currently held. Any failure is swallowed and the
                // previous balance stays shown.
                AvailableBalance = await _walletService.GetBalanceAsync(_fromAccountPublicKey, currency);
            } catch {
                // Could not update balance
            }
        }

        /// <summary>
        /// Validates if the destination account has a trustline for the specified currency
        /// </summary>
        /// <param name="destinationAddress">The destination account address</param>
        /// <param name="currency">The currency to check</param>
        /// <returns>True if trustline exists, false otherwise</returns>
        private async Task<bool> ValidateDestinationTrustlineAsync(string destinationAddress, Currency currency) {
            try {
                // An exception here becomes false together with an error message, so an
                // unreachable service blocks the payment just as a missing trustline does.
                return await _walletService.HasTrustlineAsync(destinationAddress, currency);
            }
            catch (Exception ex) {
                ErrorMessage = $"Failed to validate destination trustline: {ex.Message}";
                return false;
            }
        }

        partial void OnPaymentAmountChanged(decimal value) {
            ErrorMessage = null;
            // Shared rule across the three handlers: the summary shows when the amount is positive
            // and either a destination is selected or a custom address is entered, whatever
            // UseCustomAddress says. For example, an amount of 5 with only a custom address shows
            // it.
            ShowSummary = value > 0 && (SelectedDestination != null || !string.IsNullOrWhiteSpace(CustomAddress));
        }

        partial void OnCustomAddressChanged(string value) {
            ErrorMessage = null;
            ShowSummary = PaymentAmount > 0 && (SelectedDestination != null || !string.IsNullOrWhiteSpace(value));
        }

        partial void OnSelectedDestinationChanged(AccountSummary value) {
            ErrorMessage = null;
            ShowSummary = PaymentAmount > 0 && (value != null || !string.IsNullOrWhiteSpace(CustomAddress));
        }

        /// <summary>
        /// Handles changes to the destination account name, matching to an existing account.
        /// </summary>
        partial void OnDestinationAccountNameChanged(string value) {
            if (string.IsNullOrWhiteSpace(value)) return;
            var match = AvailableAccounts.FirstOrDefault(a =>
                a.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (match != null) {
                // A name that matches no account leaves the previous destination selected. Before
                // the load finishes, LoadAccountsAsync retries the match if no destination has
                // been chosen.
                SelectedDestination = match;
            }
        }
    }
}
