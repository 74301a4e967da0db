/*
 * Drives a dialog that funds a Stellar testnet account through the wallet service and shows the
 * outcome through observable state, most of it published as MCP state. Funding starts in one of
 * two ways. The service-only constructor waits until PublicKey is set, which fires
 * OnPublicKeyChanged. The account constructor assigns PublicKey before the service, so the change
 * hook skips it, and then starts the run itself. StartFundingProcessAsync runs without being
 * awaited and sets the loading, success, error and header fields together for each outcome; Retry
 * resets those fields and runs it again, and Close hands the window a success flag.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.Account;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Views.Dialogs;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for testnet funding dialog that automatically funds accounts using friendbot
/// </summary>
[McpServerToolType]
public partial class TestnetFundingDialogViewModel : ViewModelBase, IMcpControllable
{
    private readonly IWalletService _walletService;
    private readonly ILogger<TestnetFundingDialogViewModel> _logger;

    [ObservableProperty] [McpState("account_name", "Name of the account being funded")]
    private string _accountName = string.Empty;

    [ObservableProperty] [McpState("public_key", "Stellar public key of the account")]
    private string _publicKey = string.Empty;

    [ObservableProperty] [McpState("status_message", "Current status message")]
    private string _statusMessage = "Connecting to testnet friendbot...";

    [ObservableProperty] [McpState("is_loading", "Whether funding is in progress")]
    private bool _isLoading = true;

    [ObservableProperty] [McpState("error_message", "Error message if funding failed")]
    private string? _errorMessage;

    [ObservableProperty] [McpState("is_success", "Whether funding was successful")]
    private bool _isSuccess = false;

    [ObservableProperty] [McpState("has_error", "Whether an error occurred")]
    private bool _hasError = false;

    [ObservableProperty]
    private bool _showInfoPanel = true;

    [ObservableProperty]
    private string _headerIcon = "??";

    [ObservableProperty]
    private string _headerDescription = "Your testnet account is being funded automatically";

    // IMcpControllable implementation
    public string McpAreaId => "dialog.testnet_funding";
    public string McpDescription => "Fund a Stellar testnet account using the friendbot service";
    public string? McpParentAreaId => "wallet";

    /// <summary>
    /// Creates the view model; funding starts once the public key is set
    /// </summary>
    public TestnetFundingDialogViewModel(IWalletService walletService, ILogger<TestnetFundingDialogViewModel>? logger = null)
    {
        _walletService = walletService;
        // The logger may really be null despite the null-forgiving operator, which is why every
        // log call below goes through ?.
        _logger = logger!;
        
        // Funding starts in OnPublicKeyChanged once the public key is set
    }

    /// <summary>
    /// Generated hook that runs only when PublicKey changes to a different value; each new
    /// non-empty key starts another funding run while the service is present.
    /// </summary>
    partial void OnPublicKeyChanged(string value)
    {
        if (_walletService != null && !string.IsNullOrEmpty(value))
        {
            // The task is discarded, so the caller does not wait; failures from the wallet call
            // are caught inside StartFundingProcessAsync and turned into error state.
            _ = StartFundingProcessAsync();
        }
    }

    /// <summary>
    /// Creates the view model for the given account and starts funding
    /// </summary>
    public TestnetFundingDialogViewModel(string accountName, string publicKey, IWalletService walletService, ILogger<TestnetFundingDialogViewModel>? logger = null)
    {
        AccountName = accountName;
        // Set before the service, so OnPublicKeyChanged does not start a second funding run
        PublicKey = publicKey;
        _walletService = walletService;
        _logger = logger!;
        
        // Start the funding process immediately
        _ = StartFundingProcessAsync();
    }

    /// <summary>
    /// Parameterless constructor for XAML designer support
    /// </summary>
    public TestnetFundingDialogViewModel()
    {
        // With no service, setting PublicKey starts nothing, and a Retry would end in the
        // configuration-error state below.
        _walletService = null!;
        _logger = null!;
    }

    /// <summary>
    /// Starts the testnet funding process
    /// </summary>
    private async Task StartFundingProcessAsync()
    {
        // A missing service and an empty key share this branch and are both reported with the same
        // service message.
        if (_walletService == null || string.IsNullOrEmpty(PublicKey))
        {
            ErrorMessage = "Wallet service not available";
            StatusMessage = "Configuration error";
            IsLoading = false;
            IsSuccess = false;
            HasError = true;
            ShowInfoPanel = false;
            HeaderIcon = "?";
            HeaderDescription = "There was an issue funding your account";
            return;
        }

        try
        {
            // Only the first eight characters of the key are logged; a key shorter than eight
            // characters makes the slice throw, and the catch below turns that into an error
            // state.
            _logger?.LogInformation("Starting testnet funding process for account: {PublicKey}", PublicKey[..8] + "...");
            
            StatusMessage = "Requesting funds from testnet friendbot...";

            var result = await _walletService.FundTestnetAccountAsync(PublicKey);

            // Any status other than Success counts as failure, with a fallback message when the
            // result carries no error text.
            if (result.Status == TransactionStatus.Success)
            {
                IsLoading = false;
                IsSuccess = true;
                HasError = false;
                ShowInfoPanel = false;
                HeaderIcon = "?";
                HeaderDescription = "Your testnet account has been funded successfully";
                
                _logger?.LogInformation("Testnet funding successful for {PublicKey}, Transaction: {TransactionId}", 
                    PublicKey[..8] + "...", result.TransactionId);
            }
            else
            {
                ErrorMessage = result.ErrorMessage ?? "Unknown error occurred during funding";
                IsLoading = false;
                IsSuccess = false;
                HasError = true;
                ShowInfoPanel = false;
                HeaderIcon = "?";
                HeaderDescription = "There was an issue funding your account";
                
                _logger?.LogError("Testnet funding failed for {PublicKey}: {Error}", 
                    PublicKey[..8] + "...", ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            IsLoading = false;
            // Unlike the failure branch, the exception message is used as it is, with no fallback
            // text.
            ErrorMessage = ex.Message;
            IsSuccess = false;
            HasError = true;
            ShowInfoPanel = false;
            HeaderIcon = "?";
            HeaderDescription = "There was an issue funding your account";
            
            _logger?.LogError(ex, "Exception during testnet funding for {PublicKey}", 
                PublicKey[..8] + "...");
        }
    }

    [RelayCommand]
    [Description("Close the testnet funding dialog")]
    private void Close()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = desktop.Windows.OfType<TestnetFundingDialog>().FirstOrDefault();
            // The dialog result is true only when loading has finished and ErrorMessage is empty,
            // so closing during a run or after a failure returns false.
            window?.Close(!IsLoading && string.IsNullOrEmpty(ErrorMessage)); // Return success if funding completed successfully
        }
    }

    [RelayCommand]
    [Description("Retry the testnet funding request")]
    private void Retry()
    {
        // Reset state and try funding again
        ErrorMessage = null;
        // These values match the field defaults, so the view returns to its initial look before
        // the new run begins.
        IsLoading = true;
        IsSuccess = false;
        HasError = false;
        ShowInfoPanel = true;
        HeaderIcon = "??";
        HeaderDescription = "Your testnet account is being funded automatically";
        StatusMessage = "Retrying funding request...";
        // The run starts without being awaited, so the command returns at once while the state set
        // above shows loading.
        _ = StartFundingProcessAsync();
    }
}
