/*
 * Runs a password-checked wipe of all application data and shuts the app down afterwards, exposed
 * both to the UI and, through the MCP attributes, to MCP clients. DeleteDataAsync re-validates the
 * password and checkbox, and proves the password by decrypting the stored settings with it. Only
 * then does it ask secure storage to delete everything. On success it closes this dialog, shows a
 * modal success dialog over the main window and shuts the application down once that dialog
 * closes. Failures leave the dialog open with ErrorMessage set, so the user can retry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Storage;
using CaldaDex.Views.Dialogs;
using System.ComponentModel;
using System.Linq;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

[McpServerToolType]
public partial class ConfirmDataDeletionDialogViewModel : ViewModelBase, IMcpControllable
{
    private readonly ILogger<ConfirmDataDeletionDialogViewModel> _logger;
    /// <summary>
    /// Used twice in one flow: first to prove the password by decrypting the stored settings, then
    /// to delete all data.
    /// </summary>
    private readonly ISecureStorage _secureStorage;

    #region IMcpControllable Implementation
    public string McpAreaId => "dialog.confirm_data_deletion";
    public string McpDescription => "Confirm deletion of all application data including accounts and settings";
    public string McpParentAreaId => "settings"; // Child of settings area
    #endregion

    /// <summary>
    /// Password and IsConfirmed can also be set over MCP, not only through bound controls, so
    /// DeleteDataAsync checks both again instead of relying on CanDeleteData.
    /// </summary>
    [ObservableProperty]
    [McpEditable("password", "Master password for verification")]
    private string _password = string.Empty;

    [ObservableProperty]
    [McpEditable("is_confirmed", "Checkbox to confirm understanding that deletion is permanent")]
    private bool _isConfirmed = false;

    /// <summary>
    /// Example: Password "abc", IsConfirmed true and IsDeleting false gives true; a password of
    /// only spaces gives false.
    /// </summary>
    public bool CanDeleteData => !string.IsNullOrWhiteSpace(Password) && IsConfirmed && !IsDeleting;

    [ObservableProperty]
    [McpState("error_message", "Current error message if any")]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [McpState("is_deleting", "Whether deletion is in progress")]
    private bool _isDeleting = false;

    public ConfirmDataDeletionDialogViewModel(
        ILogger<ConfirmDataDeletionDialogViewModel> logger,
        ISecureStorage secureStorage)
    {
        _logger = logger;
        _secureStorage = secureStorage;
    }

    partial void OnPasswordChanged(string value)
    {
        // Any edit to the password clears a stale "Invalid master password" message from the
        // previous attempt.
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(CanDeleteData));
    }

    partial void OnIsConfirmedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanDeleteData));
    }

    [RelayCommand]
    [Description("Delete all application data after password verification")]
    private async Task DeleteDataAsync()
    {
        // Only one message is shown at a time: a missing password is reported before a missing
        // confirmation.
        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Please enter your master password";
            return;
        }

        if (!IsConfirmed)
        {
            ErrorMessage = "Please confirm that you understand this action is permanent";
            return;
        }

        try
        {
            // The flag is set before the first await, and the finally block always clears it,
            // including on the early return for a wrong password.
            IsDeleting = true;
            ErrorMessage = string.Empty;

            _logger.LogWarning("User initiated complete data deletion");

            // First verify the typed master password: it must decrypt the stored settings
            bool isPasswordValid;
            try
            {
                // A null result also counts as a wrong password. Only InvalidPasswordException is
                // caught here; any other storage error falls through to the outer catch and shows
                // its message.
                isPasswordValid = await _secureStorage.RetrieveAppSettingsAsync(Password) != null;
            }
            catch (InvalidPasswordException)
            {
                isPasswordValid = false;
            }
            if (!isPasswordValid)
            {
                ErrorMessage = "Invalid master password. Please try again.";
                _logger.LogWarning("Data deletion failed - invalid master password");
                return;
            }

            // Perform complete data deletion
            bool deletionSuccessful = await _secureStorage.DeleteAllDataAsync();

            if (deletionSuccessful)
            {
                _logger.LogWarning("Complete data deletion completed successfully");
                // The confirmation window is closed before the success dialog opens, so the
                // success dialog is shown modally over the main window rather than over this one.
                Close(true);

                // Show success message and shutdown application
                await ShowSuccessAndShutdownAsync();
            }
            else
            {
                // The dialog stays open, so the user can retry with the same password and
                // checkbox.
                ErrorMessage = "Failed to delete all data. Please try again or contact support.";
                _logger.LogError("Data deletion failed");
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error during data deletion: {ex.Message}";
            _logger.LogError(ex, "Error during complete data deletion");
        }
        finally
        {
            IsDeleting = false;
        }
    }

    [RelayCommand]
    [Description("Cancel the data deletion dialog")]
    private void Cancel()
    {
        _logger.LogInformation("Data deletion cancelled by user");
        Close(false);
    }

    /// <summary>
    /// Closes the first open ConfirmDataDeletionDialog with the given result. It does nothing
    /// outside a classic desktop lifetime or when no such window is open.
    /// </summary>
    private void Close(bool? result)
    {
        // Find the dialog window and close it
        var desktop = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
        if (desktop != null)
        {
            var dialog = desktop.Windows.OfType<ConfirmDataDeletionDialog>().FirstOrDefault();
            dialog?.Close(result);
        }
    }

    private async Task ShowSuccessAndShutdownAsync()
    {
        try
        {
            // Window creation and ShowDialog are run on the UI thread. Shutdown is only called
            // after the awaited modal dialog has been closed.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Show success dialog
                var desktop = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
                if (desktop != null)
                {
                    var successDialog = new CaldaDex.Views.Dialogs.DataDeletionSuccessDialog();
                    await successDialog.ShowDialog(desktop.MainWindow);

                    // Shutdown application after success dialog is closed
                    desktop.Shutdown();
                }
            });
        }
        catch (Exception ex)
        {
            // If showing the success dialog throws, the application still shuts down, because its
            // data is already gone.
            _logger.LogError(ex, "Error showing success message");
            // Shutdown anyway if success dialog fails
            var desktop = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            desktop?.Shutdown();
        }
    }
}
