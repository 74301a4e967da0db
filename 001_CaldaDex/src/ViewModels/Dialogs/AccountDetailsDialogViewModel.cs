/*
 * Backs the account details dialog. The constructor copies an AccountViewModel's name, icon, key,
 * management type, balances and trustline flags into observable properties, renders the public key
 * as a QR bitmap and starts a balance refresh. Name and icon edits are written to secure storage
 * as they change. Commands open child dialogs for withdraw, funding, payment and conversion; when
 * one returns true, balances are refreshed and BalanceChangesOccurred is set. Close passes that
 * flag, together with HasChanges, back as the window result. Members marked with the Mcp
 * attributes expose state, editable values and tools under this area id.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using System.ComponentModel;
using System.Threading.Tasks;
using CaldaDex.Models;
using CaldaDex.Models.Account;
using CaldaDex.Services.Storage;
using CaldaDex.Services.BrileVo;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using ModelContextProtocol.Server;
using CaldaDex.Services.Status;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.ViewModels.Dialogs;

[McpServerToolType]
public partial class AccountDetailsDialogViewModel : ViewModelBase, IMcpControllable
{
    #region MCP Properties
    public string McpAreaId => "dialog.account_details";
    public string McpDescription => "View and manage Stellar account details, balances, and operations";
    public string McpParentAreaId => "wallet";
    #endregion
    /// <summary>
    /// Only read by the name and icon change handlers as the baseline for deciding whether to save;
    /// it is never updated, even after a save.
    /// </summary>
    private readonly AccountViewModel _originalAccount;
    /// <summary>
    /// Both services are optional; most commands that need one report a message in ErrorMessage
    /// when it is null instead of throwing.
    /// </summary>
    private readonly ISecureStorage? _secureStorage;
    private readonly IWalletService? _walletService;

    /// <summary>
    /// ManagementType feeds IsManaged, IsWatchOnly and every Can* property; it is assigned only in
    /// the constructor.
    /// </summary>
    [ObservableProperty]
    [McpState("management_type", "Account management type (Managed or WatchOnly)")]
    private AccountManagement _managementType;

    [ObservableProperty]
    [McpState("xlm_balance", "XLM balance")]
    private decimal _xlmBalance;

    [ObservableProperty]
    [McpState("usdc_balance", "USDC balance")]
    private decimal _usdcBalance;

    [ObservableProperty]
    [McpState("eurc_balance", "EURC balance")]
    private decimal _eurcBalance;

    /// <summary>
    /// Gates withdraw, pay, convert and stablecoin activation, and sets the XLM opacity; it is
    /// overwritten on every successful refresh.
    /// </summary>
    [ObservableProperty]
    [McpState("is_active", "Whether the account is activated on the Stellar network")]
    private bool _isActive;

    [ObservableProperty]
    [McpState("error_message", "Current error message if any")]
    private string? _errorMessage;

    /// <summary>
    /// Set by each async command and cleared in its finally block. RefreshBalancesAsync is awaited
    /// inside other commands, so its own finally resets this before the outer command finishes.
    /// </summary>
    [ObservableProperty]
    [McpState("is_loading", "Whether an operation is in progress")]
    private bool _isLoading;

    #region UI State Properties

    [ObservableProperty]
    private Bitmap? _qrCodeImage;

    /// <summary>
    /// Holds the unmasked secret only while the secret area is shown; ExportPrivateKeyAsync sets it
    /// and HideSecretKey clears it.
    /// </summary>
    private string? _revealedSecretKey;

    #endregion

    #region Account Management Properties

    [ObservableProperty]
    [McpEditable("account_name", "Display name for the account")]
    private string _accountName = string.Empty;

    [ObservableProperty]
    [McpEditable("selected_icon", "Icon for the account")]
    private string _selectedIcon = "\uf275";

    [ObservableProperty]
    [McpState("public_key", "Stellar public key")]
    private string _publicKey = string.Empty;

    [ObservableProperty]
    [McpState("has_usdc_trustline", "Whether account has USDC trustline")]
    private bool _hasUsdcTrustline;

    [ObservableProperty]
    [McpState("has_eurc_trustline", "Whether account has EURC trustline")]
    private bool _hasEurcTrustline;
    #endregion

    #region UI State Properties

    [ObservableProperty]
    private string _selectedTab = "Details";

    /// <summary>
    /// Set true by AutoSaveAsync after a stored write and reset by SaveChangesAsync. While it is
    /// true, every name or icon edit is saved, even one that restores the opening value.
    /// </summary>
    [ObservableProperty]
    private bool _hasChanges = false;

    /// <summary>
    /// Set after a child dialog reports success and at the start of stablecoin activation; nothing
    /// in this class resets it.
    /// </summary>
    [ObservableProperty]
    private bool _balanceChangesOccurred = false;

    [ObservableProperty]
    private bool _showQrCode = false;

    /// <summary>
    /// The three secret-key fields work together: the area flag shows the panel, and the unmasked
    /// flag picks whether SecretKeyDisplay holds the full key or the MaskSecretKey form.
    /// </summary>
    [ObservableProperty]
    private bool _isSecretKeyAreaVisible = false;

    [ObservableProperty]
    private bool _isSecretKeyUnmasked = false;

    [ObservableProperty]
    private string _secretKeyDisplay = string.Empty;

    /// <summary>
    /// These strings are the choices offered to SelectIconCommand; the first one matches the
    /// default of SelectedIcon.
    /// </summary>
    public string[] AvailableIcons { get; } = new[]
    {
        "\uf275",
        "\uf54f",
        "\uf1ad",
        "\uf19c",
        "\uf005",
        "\uf3a5",
        "\uf135",
        "\uf0e7",
        "\uf06d",
        "\uf51e",
        "\uf140",
        "\uf0d0",
        "\uf773",
        "\uf186",
        "\uf185",
        "\uf006",
        "\uf1fc",
        "\uf0ac",
        "\uf630",
        "\uf001"
    };
    #endregion

    /// <summary>
    /// The property assignments below run the generated change callbacks, but each value equals the
    /// original account's value and HasChanges is false, so no save is started. GenerateQrCode must
    /// come after PublicKey is set because it encodes it. The refresh is not awaited: it runs
    /// synchronously up to its first await, and its exceptions are caught inside it, so a missing
    /// wallet service only sets ErrorMessage.
    /// </summary>
    public AccountDetailsDialogViewModel(AccountViewModel account, ISecureStorage? secureStorage = null, IWalletService? walletService = null)
    {
        _originalAccount = account;
        _secureStorage = secureStorage;
        _walletService = walletService;

        // Initialize from account
        AccountName = account.Name;
        SelectedIcon = account.Icon;
        PublicKey = account.PublicKey;
        ManagementType = account.ManagementType;
        XlmBalance = account.Balance;
        UsdcBalance = account.UsdcBalance;
        EurcBalance = account.EurcBalance;
        IsActive = account.IsActive;
        HasUsdcTrustline = account.HasUsdcTrustline;
        HasEurcTrustline = account.HasEurcTrustline;

        GenerateQrCode();
        _ = RefreshBalancesAsync();
    }

    /// <summary>
    /// Encodes PublicKey with error-correction level Q, renders PNG bytes and decodes them into an
    /// Avalonia Bitmap. Any failure lands in ErrorMessage instead of escaping the constructor. It
    /// is called only once, so the image reflects the key present at construction.
    /// </summary>
    private void GenerateQrCode()
    {
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(PublicKey, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);

            // Generate a QR code with 20 pixels per module and quiet zones
            var qrCodeBytes = qrCode.GetGraphic(20, true);

            using var stream = new System.IO.MemoryStream(qrCodeBytes);
            QrCodeImage = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to generate QR code: {ex.Message}";
        }
    }

    /// <summary>
    /// Performs a read-modify-write on the stored record for PublicKey, changing only Alias and the
    /// "Icon" metadata entry. A blank name or a missing storage service returns silently; a record
    /// that is not found is skipped without an error and leaves HasChanges as it was.
    /// </summary>
    private async Task AutoSaveAsync()
    {
        if (string.IsNullOrWhiteSpace(AccountName) || _secureStorage == null) return;
        try
        {
            var account = await _secureStorage.RetrieveAccountAsync(PublicKey);
            if (account != null)
            {
                account.Alias = AccountName;
                account.Metadata["Icon"] = SelectedIcon;
                await _secureStorage.UpdateAccountAsync(account);
                HasChanges = true;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to save: {ex.Message}";
        }
    }

    /// <summary>
    /// AutoSaveAsync is started without being awaited, so the setter returns before storage is
    /// written and errors appear only through ErrorMessage. For example, opening as "Main" and
    /// typing "Main2" saves and sets HasChanges; changing back to "Main" then saves again.
    /// </summary>
    partial void OnAccountNameChanged(string value)
    {
        ErrorMessage = null;
        // The comparison is against the values from when the dialog opened, unless a save already
        // happened. This also stops the assignments in the constructor from triggering a save.
        if (value != _originalAccount.Name || HasChanges) AutoSaveAsync();
    }

    partial void OnSelectedIconChanged(string value)
    {
        ErrorMessage = null;
        // The same rule as for the name applies: a value that differs from the opening icon, or
        // any value after a save, is saved.
        if (value != _originalAccount.Icon || HasChanges) AutoSaveAsync();
    }

    #region Computed Properties

    /// <summary>
    /// These are plain getters with no change notification of their own; RefreshBalancesAsync
    /// raises PropertyChanged for the Can* and opacity members by hand.
    /// </summary>
    public bool IsManaged => ManagementType == AccountManagement.Managed;
    public bool IsWatchOnly => ManagementType == AccountManagement.WatchOnly;
    public bool CanFund => IsManaged;
    public bool CanWithdraw => IsManaged && IsActive;
    public bool CanPay => IsManaged && IsActive;
    /// <summary>
    /// With a managed, active account that has only a USDC trustline, CanActivateStablecoins is
    /// true because EURC is missing, and CanConvert is also true because one trustline exists. With
    /// both trustlines present, only CanConvert is true.
    /// </summary>
    public bool CanActivateStablecoins => IsManaged && IsActive && (!HasUsdcTrustline || !HasEurcTrustline);
    public bool CanConvert => IsManaged && IsActive && (HasUsdcTrustline || HasEurcTrustline);

    // Visual opacity properties for balance display (0.4 = 40% opacity for disabled state)
    public double XlmOpacity => IsActive ? 1.0 : 0.4;
    /// <summary>
    /// Stablecoin opacity follows the trustline flag, not the balance, so a zero USDC balance with
    /// a trustline still shows at full opacity.
    /// </summary>
    public double UsdcOpacity => HasUsdcTrustline ? 1.0 : 0.4;
    public double EurcOpacity => HasEurcTrustline ? 1.0 : 0.4;

    /// <summary>
    /// Any management value other than Managed shows the watch-only text.
    /// </summary>
    public string ManagementTypeDisplay => ManagementType == AccountManagement.Managed
        ? "Managed Account"
        : "Watch-Only Account";

    public string ManagementTypeDescription => ManagementType == AccountManagement.Managed
        ? "You control the private key and can send transactions"
        : "External account for monitoring only - no private key stored";
    #endregion

    #region Commands

    /// <summary>
    /// Writes the same two fields as AutoSaveAsync, but reports a blank name, a missing account or
    /// missing storage as errors. A blank name returns before IsLoading is set. On success it
    /// clears HasChanges and closes the dialog with true explicitly, since the flag was just reset.
    /// </summary>
    [RelayCommand]
    [Description("Save account name and icon changes")]
    private async Task SaveChangesAsync()
    {
        try
        {
            ErrorMessage = null;

            if (string.IsNullOrWhiteSpace(AccountName))
            {
                ErrorMessage = "Account name is required";
                return;
            }

            IsLoading = true;

            // Update account through storage
            if (_secureStorage != null)
            {
                try
                {
                    // Retrieve the account info
                    var accountInfo = await _secureStorage.RetrieveAccountAsync(PublicKey);
                    if (accountInfo != null)
                    {
                        // Update only the name and icon
                        accountInfo.Alias = AccountName;
                        accountInfo.Metadata["Icon"] = SelectedIcon;

                        await _secureStorage.UpdateAccountAsync(accountInfo);
                    }
                    else
                    {
                        ErrorMessage = "Account not found";
                        return;
                    }
                }
                catch (Exception storageEx)
                {
                    ErrorMessage = $"Failed to save changes: {storageEx.Message}";
                    return;
                }
            }
            else
            {
                ErrorMessage = "Unable to save changes - storage service not available";
                return;
            }

            HasChanges = false;

            // Close dialog with changes flag (balance changes may have occurred)
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Takes the first open window of type AccountDetailsDialog from the desktop
                // lifetime; if none is found, nothing closes.
                var window = desktop.Windows.OfType<Views.Dialogs.AccountDetailsDialog>().FirstOrDefault();
                window?.Close(true);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Overwrites all balance and trustline fields from the wallet service. The generated setters
    /// notify only their own property, and RelayCommand does not re-query CanExecute by itself.
    /// That is why the derived properties and the five gated commands are notified by hand below;
    /// without this, buttons would keep their state from before the refresh.
    /// </summary>
    [RelayCommand]
    [Description("Refresh account balances from blockchain")]
    private async Task RefreshBalancesAsync()
    {
        try
        {
            ErrorMessage = null;
            IsLoading = true;

            if (_walletService != null)
            {
                // Fetch fresh account data from blockchain
                var accountInfo = await _walletService.GetAccountInfoAsync(PublicKey);

                XlmBalance = accountInfo.GetBalance(Currency.XLM);
                UsdcBalance = accountInfo.GetBalance(Currency.USDC);
                EurcBalance = accountInfo.GetBalance(Currency.EURC);
                IsActive = accountInfo.IsActive;
                HasUsdcTrustline = accountInfo.HasTrustline(Currency.USDC);
                HasEurcTrustline = accountInfo.HasTrustline(Currency.EURC);

                // Notify UI of derived property changes
                OnPropertyChanged(nameof(CanFund));
                OnPropertyChanged(nameof(CanWithdraw));
                OnPropertyChanged(nameof(CanPay));
                OnPropertyChanged(nameof(CanConvert));
                OnPropertyChanged(nameof(CanActivateStablecoins));

                // Notify commands that their execution status may have changed
                PayCommand.NotifyCanExecuteChanged();
                ConvertCommand.NotifyCanExecuteChanged();
                WithdrawCommand.NotifyCanExecuteChanged();
                FundAccountCommand.NotifyCanExecuteChanged();
                ActivateStablecoinsCommand.NotifyCanExecuteChanged();

                // Notify balance opacity changes
                OnPropertyChanged(nameof(XlmOpacity));
                OnPropertyChanged(nameof(UsdcOpacity));
                OnPropertyChanged(nameof(EurcOpacity));
            }
            else
            {
                ErrorMessage = "Unable to refresh balances - wallet service not available";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The IsManaged check repeats part of the CanExecute rule inside the method; IsActive is not
    /// checked again here. Only the XLM balance and the "XLM" code are passed to the withdraw
    /// dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWithdraw))]
    [Description("Open withdraw dialog")]
    [McpTool("withdraw", "Open withdraw dialog", false, NavigatesTo = "dialog.withdraw")]
    private async Task WithdrawAsync()
    {
        try
        {
            if (!IsManaged)
            {
                ErrorMessage = "Cannot withdraw from watch-only accounts";
                return;
            }

            ErrorMessage = null;
            IsLoading = true;

            // Show withdraw dialog
            var withdrawViewModel = new WithdrawDialogViewModel(
                AccountName,
                XlmBalance,
                "XLM");
            var withdrawDialog = new Views.Dialogs.WithdrawDialog(withdrawViewModel);

            // Outside a classic desktop lifetime the dialog is created but never shown, and
            // nothing is refreshed.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var result = await withdrawDialog.ShowDialog<bool?>(desktop.MainWindow!);

                // A false or null result leaves the balances and BalanceChangesOccurred untouched.
                if (result == true)
                {
                    // Withdraw was successful, refresh balances
                    await RefreshBalancesAsync();
                    BalanceChangesOccurred = true; // Mark that balance changes occurred
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// CanFund does not need IsActive, so an unfunded managed account can open this. Settings whose
    /// network is Testnet open the testnet funding dialog. Any other network, or a null settings
    /// object, opens FundAccountDialog, which receives the current activation and trustline flags.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFund))]
    [Description("Open fund account dialog")]
    [McpTool("fund_account", "Open fund account dialog", false, NavigatesTo = "dialog.fund_account")]
    private async Task FundAccountAsync()
    {
        try
        {
            ErrorMessage = null;
            IsLoading = true;

            // Get current network type from app settings
            var accountInfo = await _secureStorage?.RetrieveAppSettingsAsync()!;
            // Despite its name, accountInfo holds the app settings; a null settings object makes
            // isTestnet false.
            var isTestnet = accountInfo?.CurrentNetworkType == NetworkType.Testnet;

            if (isTestnet)
            {
                // Show testnet funding dialog
                var testnetDialog = new Views.Dialogs.TestnetFundingDialog(
                    new TestnetFundingDialogViewModel(AccountName, PublicKey, _walletService));

                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime testnetDesktop)
                {
                    var result = await testnetDialog.ShowDialog<bool?>(testnetDesktop.MainWindow!);

                    if (result == true)
                    {
                        // Funding was successful, refresh balances
                        await RefreshBalancesAsync();
                        BalanceChangesOccurred = true; // Mark that balance changes occurred
                    }
                }
            }
            else
            {
                // Show fund account dialog with trustline status
                var fundDialog = new Views.Dialogs.FundAccountDialog(
                    new FundAccountDialogViewModel(AccountName, PublicKey, _walletService!, _secureStorage!, isActive: IsActive,
                        hasUsdcTrustline: HasUsdcTrustline, hasEurcTrustline: HasEurcTrustline));

                if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime fundDesktop)
                {
                    var fundResult = await fundDialog.ShowDialog<bool?>(fundDesktop.MainWindow!);

                    if (fundResult == true)
                    {
                        // Funding was successful, refresh balances
                        await RefreshBalancesAsync();
                        BalanceChangesOccurred = true; // Mark that balance changes occurred
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The guards run before the try block and return with a message. The trustline setup then runs
    /// on the thread pool, so the command completes at once and IsLoading is never set. Progress is
    /// reported through the StatusTask, which the status service tracks when App.Services can
    /// resolve one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanActivateStablecoins))]
    [Description("Activate USDC and EURC trustlines")]
    private async Task ActivateStablecoinsAsync()
    {
        if (!IsManaged)
        {
            ErrorMessage = "Cannot activate trustlines for watch-only accounts";
            return;
        }

        if (!IsActive)
        {
            ErrorMessage = "Account must be activated (funded with XLM) before setting up trustlines";
            return;
        }

        if (_walletService == null)
        {
            ErrorMessage = "Wallet service not available";
            return;
        }

        try
        {
            ErrorMessage = null;

            // Capture values for async operation
            var publicKey = PublicKey;
            var walletService = _walletService;

            // Create and start the task
            var task = new Models.Tasks.StatusTask<bool>("Activate Stablecoins");
            task.Start("Setting up trustlines...");

            // Track with the global status service so it appears in the status bar
            var statusService = (Application.Current as App)?.Services?.GetService<IStatusService>();
            statusService?.Track(task);

            // Signal that balance changes will occur
            BalanceChangesOccurred = true;

            // Run the trustline setup in the background (fire and forget, but track completion)
            _ = Task.Run(async () =>
            {
                try
                {
                    task.AddMessage("Setting up USDC and EURC trustlines...", Services.Status.StatusType.Info);
                    await walletService.SetupInitialTrustlinesAsync(publicKey);

                    task.AddMessage("Trustlines activated successfully", Services.Status.StatusType.Success);
                    task.Complete(true, "Stablecoins activated");

                    // Refresh balances on UI thread
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        await RefreshBalancesAsync();
                    });
                }
                catch (Exception ex)
                {
                    task.Fail(ex, $"Failed to activate stablecoins: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to activate stablecoins: {ex.Message}";
        }

        // Keeps the method awaitable; it returns as soon as the background work is scheduled.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Works as a toggle: calling it while the secret area is visible hides the area and discards
    /// the key. A newly retrieved key always starts masked, and an empty result is reported as a
    /// failure.
    /// </summary>
    [RelayCommand]
    [Description("Export the account private key")]
    private async Task ExportPrivateKeyAsync()
    {
        try
        {
            if (!IsManaged)
            {
                ErrorMessage = "No private key available for watch-only accounts";
                return;
            }

            if (IsSecretKeyAreaVisible)
            {
                HideSecretKey();
                return;
            }

            ErrorMessage = null;
            IsLoading = true;

            // Retrieve the actual secret key from secure storage
            if (_secureStorage != null)
            {
                var stellarSecretKey = await _secureStorage.RetrieveAccountSecretAsync(PublicKey);

                if (!string.IsNullOrEmpty(stellarSecretKey))
                {
                    _revealedSecretKey = stellarSecretKey;
                    IsSecretKeyUnmasked = false;
                    SecretKeyDisplay = MaskSecretKey(stellarSecretKey);
                    IsSecretKeyAreaVisible = true;
                }
                else
                {
                    ErrorMessage = "Failed to retrieve secret key for this account";
                }
            }
            else
            {
                ErrorMessage = "Secure storage service not available";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Does nothing when no key has been revealed; otherwise it flips between the full key and its
    /// masked form.
    /// </summary>
    [RelayCommand]
    [Description("Toggle secret key visibility between masked and unmasked")]
    private void ToggleSecretKeyMask()
    {
        if (_revealedSecretKey == null) return;
        IsSecretKeyUnmasked = !IsSecretKeyUnmasked;
        SecretKeyDisplay = IsSecretKeyUnmasked ? _revealedSecretKey : MaskSecretKey(_revealedSecretKey);
    }

    private void HideSecretKey()
    {
        _revealedSecretKey = null;
        SecretKeyDisplay = string.Empty;
        IsSecretKeyAreaVisible = false;
        IsSecretKeyUnmasked = false;
    }

    /// <summary>
    /// Keeps four characters at each end and replaces the middle with bullets. A 56-character
    /// Stellar secret becomes its first 4 characters, 48 bullets and its last 4. A key of 8
    /// characters or fewer becomes all bullets, and an empty key becomes an empty string.
    /// </summary>
    private static string MaskSecretKey(string key)
    {
        return key.Length > 8
            ? key[..4] + new string('•', key.Length - 8) + key[^4..]
            : new string('•', key.Length);
    }

    [RelayCommand]
    [Description("Copy public key to clipboard")]
    private async Task CopyPublicKeyAsync()
    {
        try
        {
            await Task.Delay(100); // Simulate clipboard operation
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Toggles only the visibility flag; the image itself is built once in the constructor.
    /// </summary>
    [RelayCommand]
    [Description("Toggle QR code display")]
    private async Task ShowQrCodeAsync()
    {
        try
        {
            ShowQrCode = !ShowQrCode;
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Unlike FundAccountAsync, a null settings object here falls back to Testnet. Only the XLM
    /// balance is passed to the payment dialog.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPay))]
    [Description("Open payment dialog")]
    [McpTool("pay", "Open payment dialog", false, NavigatesTo = "dialog.payment")]
    private async Task PayAsync()
    {
        try
        {
            if (!IsManaged)
            {
                ErrorMessage = "Cannot send payments from watch-only accounts";
                return;
            }

            ErrorMessage = null;
            IsLoading = true;

            // Get current network type from app settings
            var appSettings = await _secureStorage?.RetrieveAppSettingsAsync()!;
            var networkType = appSettings?.CurrentNetworkType ?? NetworkType.Testnet;

            // Show payment dialog
            var paymentDialog = new Views.Dialogs.PaymentDialog(
                new PaymentDialogViewModel(
                    AccountName,
                    PublicKey,
                    XlmBalance,
                    networkType,
                    _walletService));

            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime paymentDesktop)
            {
                var result = await paymentDialog.ShowDialog<bool?>(paymentDesktop.MainWindow!);

                if (result == true)
                {
                    // Payment was successful, refresh balances
                    await RefreshBalancesAsync();
                    BalanceChangesOccurred = true; // Mark that balance changes occurred
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// CanConvert is checked again inside the method. The swap service comes from App.Services
    /// rather than the constructor, so a missing registration is reported through ErrorMessage and
    /// no dialog opens.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConvert))]
    [Description("Open currency conversion dialog")]
    [McpTool("convert", "Open currency conversion dialog", false, NavigatesTo = "dialog.convert")]
    private async Task ConvertAsync()
    {
        try
        {
            if (!IsManaged)
            {
                ErrorMessage = "Cannot convert currencies from watch-only accounts";
                return;
            }

            if (!CanConvert)
            {
                ErrorMessage = "Currency conversion requires at least one stablecoin trustline";
                return;
            }

            ErrorMessage = null;
            IsLoading = true;

            var swapService = (Application.Current as App)?.Services?.GetService<ISwapService>();

            if (swapService == null)
            {
                ErrorMessage = "Swap service not available";
                return;
            }

            // Show conversion dialog
            var convertDialog = new Views.Dialogs.ConvertDialog(
                new ConvertDialogViewModel(
                    AccountName,
                    PublicKey,
                    swapService,
                    _walletService));

            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime convertDesktop)
            {
                var result = await convertDialog.ShowDialog<bool?>(convertDesktop.MainWindow!);

                if (result == true)
                {
                    // Conversion was successful, refresh balances
                    await RefreshBalancesAsync();
                    BalanceChangesOccurred = true; // Mark that balance changes occurred
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    [Description("Delete the account")]
    private async Task DeleteAccountAsync()
    {
        try
        {
            ErrorMessage = null;
            IsLoading = true;

            await Task.Delay(500);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reports true when either a name or icon write happened or a balance-changing operation
    /// succeeded. For example, a successful payment followed by Close returns true even though
    /// nothing was renamed.
    /// </summary>
    [RelayCommand]
    [Description("Close the account details dialog")]
    private void Close()
    {
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = desktop.Windows.OfType<Views.Dialogs.AccountDetailsDialog>().FirstOrDefault();
            // Pass true if changes were made (name/icon changes or balance changes from operations)
            window?.Close(HasChanges || BalanceChangesOccurred);
        }
    }

    /// <summary>
    /// Goes through the SelectedIcon setter, so OnSelectedIconChanged runs and may auto-save. The
    /// generated setter skips equal values, so choosing the current icon triggers nothing.
    /// </summary>
    [RelayCommand]
    private void SelectIcon(string icon)
    {
        SelectedIcon = icon;
    }

    #endregion
}
