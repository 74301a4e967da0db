/*
 * Backs the dialog that imports a Stellar account from a private key. It holds the key and a name,
 * both editable through MCP attributes, and accepts only a key that starts with 'S' and is 56
 * characters long, plus a name that is not blank. The import command reports the first failing
 * check as ErrorMessage. Otherwise it shows the importing state briefly and closes the open
 * ImportAccountDialog with true; the key is used here only for that check. Change hooks on both
 * inputs clear the error and re-raise the computed IsValid.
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
using CaldaDex.Views.Dialogs;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

[McpServerToolType]
public partial class ImportAccountDialogViewModel : ViewModelBase, IMcpControllable
{
    public string McpAreaId => "dialog.import_account";
    public string McpDescription => "Import an existing Stellar account using private key";
    public string McpParentAreaId => "wallet";

    [ObservableProperty] [McpEditable("private_key", "Stellar private key (S...) of the account to import")]
    private string _privateKey = string.Empty;

    [ObservableProperty] [McpState("account_name", "Name for the imported account")] [McpEditable("account_name", "Name for the imported account")]
    private string _accountName = string.Empty;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isImporting;

    [ObservableProperty]
    private bool _isPrivateKeyVisible;

    /// <summary>
    /// '\0' turns masking off so the key shows in clear text; otherwise each typed character is
    /// shown as '●'.
    /// </summary>
    public char PrivateKeyPasswordChar => IsPrivateKeyVisible ? '\0' : '●';

    public bool IsValid => !string.IsNullOrWhiteSpace(PrivateKey) &&
                           IsValidStellarPrivateKey(PrivateKey) &&
                           !string.IsNullOrWhiteSpace(AccountName);

    public ImportAccountDialogViewModel()
    {
        // Set a default name based on timestamp (MMdd-HHmm format)
        AccountName = $"Imported Account {DateTime.Now:MMdd-HHmm}";
    }

    [RelayCommand]
    [Description("Import the account with the provided private key")]
    private async Task ImportAccountAsync()
    {
        try
        {
            // Clear previous errors
            ErrorMessage = null;

            // Validate input
            if (!IsValid)
            {
                // Rechecks in the same order as IsValid so only the first failing rule is shown; a
                // key "GABC" with a blank name reports the format error, not the name error.
                if (string.IsNullOrWhiteSpace(PrivateKey))
                    ErrorMessage = "Private key is required";
                else if (!IsValidStellarPrivateKey(PrivateKey))
                    ErrorMessage = "Invalid Stellar private key format. Must start with 'S' and be 56 characters";
                else if (string.IsNullOrWhiteSpace(AccountName))
                    ErrorMessage = "Account name is required";
                return;
            }

            // IsImporting stays true for at least the 100 ms delay so the UI can show it; the
            // finally block resets it even when closing throws.
            IsImporting = true;

            // Small delay to show the importing state
            await Task.Delay(100);

            // Close the dialog with success
            var lifetime = Application.Current?.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var window = desktop.Windows.OfType<ImportAccountDialog>().FirstOrDefault();
                window?.Close(true);
            }
        }
        catch (Exception ex)
        {
            // Any exception surfaces as ErrorMessage and the dialog stays open.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsImporting = false;
        }
    }

    [RelayCommand]
    [Description("Cancel and close the dialog")]
    private void Cancel()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = desktop.Windows.OfType<ImportAccountDialog>().FirstOrDefault();
            window?.Close(false);
        }
    }

    [RelayCommand] private void TogglePrivateKeyVisibility()
    {
        IsPrivateKeyVisible = !IsPrivateKeyVisible;
        // PrivateKeyPasswordChar is computed from IsPrivateKeyVisible, so its change must be
        // raised by hand for the binding to update.
        OnPropertyChanged(nameof(PrivateKeyPasswordChar));
    }

    private static bool IsValidStellarPrivateKey(string privateKey)
    {
        // Basic validation - Stellar private keys start with 'S' and are 56 characters
        return !string.IsNullOrEmpty(privateKey) &&
               privateKey.StartsWith("S") &&
               privateKey.Length == 56;
    }

    /// <summary>
    /// Called by the generated setter after PrivateKey changes; clearing ErrorMessage removes a
    /// stale error as soon as the user edits.
    /// </summary>
    partial void OnPrivateKeyChanged(string value)
    {
        ErrorMessage = null;
        OnPropertyChanged(nameof(IsValid));
    }

    partial void OnAccountNameChanged(string value)
    {
        ErrorMessage = null;
        OnPropertyChanged(nameof(IsValid));
    }
}
