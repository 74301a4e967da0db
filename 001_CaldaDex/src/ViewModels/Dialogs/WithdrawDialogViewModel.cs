/*
 * Holds state for a withdrawal dialog: the account name, available balance, requested amount and
 * currency, all published as MCP state, with the amount also marked editable. WithdrawAsync
 * validates the amount against zero and the available balance. It reports every outcome only
 * through ErrorMessage and keeps IsLoading true while it runs. Close looks up an open
 * WithdrawDialog window in the desktop lifetime and closes it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;
using System.ComponentModel;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using System.Threading.Tasks;
using CaldaDex.Views.Dialogs;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the withdraw dialog that handles withdrawal of crypto to fiat currency
/// </summary>
[McpServerToolType]
public partial class WithdrawDialogViewModel : ViewModelBase, IMcpControllable
{
    public string McpAreaId => "dialog.withdraw";
    public string McpDescription => "Withdraw crypto to fiat currency";
    public string McpParentAreaId => "wallet";

    [ObservableProperty]
    [McpState("account_name", "Name of the account to withdraw from")]
    private string _accountName = "";

    [ObservableProperty]
    [McpState("available_balance", "Available balance for withdrawal")]
    private decimal _availableBalance = 0;

    [ObservableProperty]
    [McpState("withdrawal_amount", "Amount to withdraw")]
    [McpEditable("withdrawal_amount", "Amount to withdraw")]
    private decimal _withdrawalAmount = 0;

    [ObservableProperty]
    [McpState("selected_currency", "Currency to withdraw")]
    private string _selectedCurrency = "XLM";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Leaves the defaults in place: an empty name, zero balance and "XLM". With a zero balance,
    /// every positive amount fails the balance check.
    /// </summary>
    public WithdrawDialogViewModel()
    {
    }

    public WithdrawDialogViewModel(string accountName, decimal availableBalance, string currency = "XLM")
    {
        AccountName = accountName;
        AvailableBalance = availableBalance;
        SelectedCurrency = currency;
    }

    [RelayCommand]
    [Description("Initiate withdrawal via MoonPay")]
    private async Task WithdrawAsync()
    {
        try
        {
            // Clears any message from a previous attempt before validating. IsLoading is raised
            // before the checks, so the finally block resets it even on an early return.
            ErrorMessage = null;
            IsLoading = true;

            // Rejects zero and negative amounts, for example 0 or -5.
            if (WithdrawalAmount <= 0)
            {
                ErrorMessage = "Please enter a valid withdrawal amount";
                return;
            }

            // Only amounts strictly above the balance fail: 10 against a balance of 10 passes, and
            // 10.01 does not.
            if (WithdrawalAmount > AvailableBalance)
            {
                ErrorMessage = "Insufficient balance for withdrawal";
                return;
            }

            await Task.Delay(1000); // Simulate API call
            ErrorMessage = "MoonPay integration not yet implemented";
        }
        catch (System.Exception ex)
        {
            // Any exception surfaces as its raw message in the dialog instead of propagating out
            // of the command.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    [Description("Close the withdraw dialog")]
    private void Close()
    {
        // Find the current dialog window and close it
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Takes the first WithdrawDialog in the desktop's window list. Without a classic
            // desktop lifetime, or with no such window open, nothing closes.
            var window = desktop.Windows.OfType<WithdrawDialog>().FirstOrDefault();
            // Passes false as the dialog result to whoever awaits the window.
            window?.Close(false);
        }
    }
}
