/*
 * Backs a dialog that asks for a name for a new Stellar account and closes its window with true on
 * create or false on cancel. The name starts out filled from the local clock, and the only
 * validation is that it is not blank. Each name change clears any error and re-raises IsValid, so
 * the bound view stays in step. The MCP attributes let the name be read and edited under the key
 * "account_name".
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
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using ModelContextProtocol.Server;
using CaldaDex.Views.Dialogs;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the Create Account dialog with MCP protocol support
/// </summary>
[McpServerToolType]
public partial class CreateAccountDialogViewModel : ViewModelBase, IMcpControllable
{
    #region MCP Properties

    public string McpAreaId => "dialog.create_account";
    public string McpDescription => "Create a new Stellar account";
    public string McpParentAreaId => "wallet";

    /// <summary>
    /// Determines if the form is valid and can be submitted
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(AccountName);

    #endregion

    #region Observable Properties

    [ObservableProperty]
    [McpState("account_name", "Name for the new account")]
    [McpEditable("account_name", "Name for the new account")]
    private string _accountName = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isCreating;

    #endregion

    #region Constructor

    /// <summary>
    /// The default name is the local month and day, a hyphen, then the 24-hour hour and minute,
    /// e.g. "Account 0307-1405". Setting AccountName here also runs OnAccountNameChanged.
    /// </summary>
    public CreateAccountDialogViewModel()
    {
        // Pre-populate with timestamp-based name
        AccountName = $"Account {DateTime.Now:MMdd-HHmm}";
    }

    #endregion

    #region Commands

    [RelayCommand]
    [System.ComponentModel.Description("Create the account with the specified name")]
    private async Task CreateAccountAsync()
    {
        try
        {
            // Cleared first so that a retry that succeeds does not keep an earlier message.
            ErrorMessage = null;

            // A blank or whitespace-only name returns here before IsCreating is set, and the
            // finally block still resets it to false.
            if (!IsValid)
            {
                if (string.IsNullOrWhiteSpace(AccountName))
                    ErrorMessage = "Account name is required";
                return;
            }

            IsCreating = true;

            // Simulate processing time
            await Task.Delay(100);

            // Close the dialog with success result
            var lifetime = Application.Current?.ApplicationLifetime;
            // A window is closed only under a desktop lifetime; otherwise the command finishes
            // without closing anything. The first open CreateAccountDialog is closed with true as
            // its dialog result.
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var window = desktop.Windows.OfType<CreateAccountDialog>().FirstOrDefault();
                window?.Close(true);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are shown in the dialog's error text instead of leaving the command.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsCreating = false;
        }
    }

    [RelayCommand]
    [System.ComponentModel.Description("Cancel and close the dialog")]
    private void Cancel()
    {
        var lifetime = Application.Current?.ApplicationLifetime;
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = desktop.Windows.OfType<CreateAccountDialog>().FirstOrDefault();
            // A false result lets whoever opened the dialog tell a dismissal apart from a create.
            window?.Close(false);
        }
    }

    #endregion

    #region Property Change Handlers

    /// <summary>
    /// IsValid is computed from AccountName and raises no change of its own, so it is raised here
    /// to keep bound controls in step.
    /// </summary>
    partial void OnAccountNameChanged(string value)
    {
        ErrorMessage = null; // Clear error when user starts typing
        OnPropertyChanged(nameof(IsValid));
    }

    #endregion
}
