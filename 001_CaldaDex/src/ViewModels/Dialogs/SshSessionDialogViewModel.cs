/*
 * Backs a dialog that shows an SSH command and key file path, publishing its observable fields as
 * MCP state and its copy and close commands as MCP tools. The dialog starts in a preparing state,
 * and callers move it on with one of two methods. SetReady fills in the command and path and marks
 * the dialog ready. SetFailed only replaces the status message and clears readiness, leaving any
 * earlier command and path in place. The copy and close commands reach the desktop application
 * lifetime directly to find the clipboard and the window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Views.Dialogs;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the SSH session dialog showing the ephemeral SSH command.
/// Exposes MCP tools to interact with the dialog via the MCP server.
/// </summary>
[McpServerToolType]
public partial class SshSessionDialogViewModel : ObservableObject, IMcpControllable
{
    [ObservableProperty] [McpState("ssh_command", "The SSH command to connect to the instance")]
    private string _sshCommand = string.Empty;

    [ObservableProperty] [McpState("key_file_path", "Path to the ephemeral private key file")]
    private string _keyFilePath = string.Empty;

    [ObservableProperty] [McpState("is_copied", "Whether the SSH command has been copied to clipboard")]
    private bool _isCopied;

    [ObservableProperty] [McpState("status_message", "Current status of session preparation")]
    private string _statusMessage = "Preparing SSH session...";

    [ObservableProperty] [McpState("is_ready", "Whether the SSH session is ready")]
    private bool _isReady;

    // IMcpControllable implementation
    public string McpAreaId => "dialog.ssh_session";
    public string McpDescription => "SSH session dialog - shows ephemeral SSH command";
    public string? McpParentAreaId => "servers";

    public SshSessionDialogViewModel()
    {
    }

    /// <summary>
    /// Update the dialog with connection details once the session is ready
    /// </summary>
    public void SetReady(string sshCommand, string keyFilePath)
    {
        SshCommand = sshCommand;
        KeyFilePath = keyFilePath;
        StatusMessage = "SSH session ready";
        IsReady = true;
    }

    /// <summary>
    /// Update the dialog when session preparation failed
    /// </summary>
    public void SetFailed(string errorMessage)
    {
        // The error text goes into the same status field used for progress, so the view shows
        // failures where it showed "Preparing SSH session...".
        StatusMessage = errorMessage;
        IsReady = false;
    }

    [RelayCommand]
    [McpTool("copy_ssh_command", "Copy the SSH command to clipboard")]
    [Description("Copy the SSH command to clipboard")]
    private async Task CopyToClipboardAsync()
    {
        // Copying happens only under a classic desktop lifetime whose main window has a clipboard;
        // otherwise the method returns quietly and IsCopied keeps its old value.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop &&
            desktop.MainWindow?.Clipboard is IClipboard clipboard)
        {
            await clipboard.SetTextAsync(SshCommand);
            // Set only after the clipboard write completes and never reset here, so it stays true
            // even if SetReady later changes the command.
            IsCopied = true;
        }
    }

    [RelayCommand]
    [McpTool("close", "Close the SSH session dialog")]
    [Description("Close the SSH session dialog")]
    private void CloseDialog()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Takes the first open SshSessionDialog among the desktop windows; with none open, the
            // close does nothing.
            var window = desktop.Windows.OfType<SshSessionDialog>().FirstOrDefault();
            window?.Close();
        }
    }
}
