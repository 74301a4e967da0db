/*
 * Collects a display name and SSH connection settings for a private VM and validates them. It then
 * hands them to PrivateVMHostingProvider.RegisterVMAsync and keeps the returned entry in
 * CreatedVM. Every property hook clears ErrorMessage and re-raises IsValid. Registration runs in
 * this order: validate, show progress, call the provider with the trimmed key, show success, pause
 * 500 ms, then close with true. On failure it logs the exception, shows the error and clears the
 * progress text. Register and Cancel both close through CloseDialog, which targets the first open
 * AddExistingServerDialog window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CaldaDex.Models.App;
using CaldaDex.Services.Hosts.PrivateVM;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.ApplicationLifetimes;
using CaldaDex.Views.Dialogs;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels.Dialogs
{
    [McpServerToolType 
]
    public partial class AddPrivateVMDialogViewModel : ViewModelBase, IMcpControllable
    {
        public string McpAreaId => "dialog.add_private_vm";
        public string McpDescription => "Add a private VM server for hosting via SSH";
        public string McpParentAreaId => "servers";
        
        /// <summary>
        /// Required: the constructor throws ArgumentNullException when the provider is null.
        /// </summary>
        private readonly PrivateVMHostingProvider _provider;
        /// <summary>
        /// May be null: every use goes through ?., so a missing logger only skips logging.
        /// </summary>
        private readonly ILogger _logger;
        
        [ObservableProperty]
        [McpEditable("vm_name", "Display name for the VM")]
        private string _vmName = string.Empty;

        [ObservableProperty]
        [McpEditable("ssh_host", "SSH host address or IP")]
        private string _sshHost = string.Empty;

        [ObservableProperty]
        [McpEditable("ssh_port", "SSH port number")]
        private int _sshPort = 22;

        [ObservableProperty]
        [McpEditable("ssh_username", "SSH username")]
        private string _sshUsername = "root";

        [ObservableProperty]
        [McpEditable("ssh_private_key", "SSH private key content")]
        private string _sshPrivateKey = string.Empty;

        [ObservableProperty]
        [McpState("error_message", "Current error message if any")]
        private string? _errorMessage;

        [ObservableProperty]
        [McpState("is_adding", "Whether VM registration is in progress")]
        private bool _isAdding;

        /// <summary>
        /// Holds progress text ("Connecting to VM...", then the success text) rather than
        /// validation errors, and is cleared when registration fails.
        /// </summary>
        [ObservableProperty]
        [McpState("validation_message", "Current validation status message")]
        private string _validationMessage = string.Empty;

        /// <summary>
        /// Stays null until a provider call returns. It is set before the dialog closes with true,
        /// so it can be read afterwards.
        /// </summary>
        public PrivateVMEntry? CreatedVM { get; private set; }

        public AddPrivateVMDialogViewModel(PrivateVMHostingProvider provider, ILogger? logger = null)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _logger = logger!;
            
            // Set a default name
            VmName = $"VM {DateTime.Now:MMdd-HHmm}";
        }

        // Validation
        public bool IsValid => 
            !string.IsNullOrWhiteSpace(VmName) &&
            !string.IsNullOrWhiteSpace(SshHost) &&
            SshPort > 0 &&
            SshPort <= 65535 &&
            !string.IsNullOrWhiteSpace(SshUsername) &&
            !string.IsNullOrWhiteSpace(SshPrivateKey);

        [RelayCommand]
        [Description("Register the VM with the provided SSH credentials")]
        private async Task RegisterVMAsync()
        {
            try
            {
                ErrorMessage = null;

                if (!IsValid)
                {
                    // The checks follow IsValid's order, so only the first failing rule is
                    // reported. For example, port 0 or 70000 gives the range message, and 22
                    // passes.
                    if (string.IsNullOrWhiteSpace(VmName))
                        ErrorMessage = "VM name is required";
                    else if (string.IsNullOrWhiteSpace(SshHost))
                        ErrorMessage = "SSH host is required";
                    else if (SshPort <= 0 || SshPort > 65535)
                        ErrorMessage = "SSH port must be between 1 and 65535";
                    else if (string.IsNullOrWhiteSpace(SshUsername))
                        ErrorMessage = "SSH username is required";
                    else if (string.IsNullOrWhiteSpace(SshPrivateKey))
                        ErrorMessage = "SSH private key is required";
                    return;
                }

                // IsAdding is set only after validation passes. The finally block resets it even
                // when the provider throws.
                IsAdding = true;
                ValidationMessage = "Connecting to VM...";

                // Show what we're connecting to
                _logger?.LogInformation("Registering VM {Name} at {Host}:{Port}", VmName, SshHost, SshPort);

                // Register the VM with all provided parameters
                CreatedVM = await _provider.RegisterVMAsync(VmName, SshHost, SshPort, SshUsername, SshPrivateKey.Trim());
                
                // Reached only when the provider call returned without throwing.
                ValidationMessage = "VM registered successfully!";
                _logger?.LogInformation("VM {Name} registered successfully with ID {Id}", VmName, CreatedVM.Id);
                
                // Small delay to show success message
                await Task.Delay(500);
                
                // Closes with true while IsAdding is still true; finally resets it after the close
                // call returns.
                CloseDialog(true);
            }
            catch (Exception ex)
            {
                // The assignment to CreatedVM was skipped, so it keeps its earlier value (null on
                // a first attempt). ValidationMessage is cleared so only the error text remains.
                _logger?.LogError(ex, "Failed to register VM {Name}", VmName);
                ErrorMessage = $"Failed to register VM: {ex.Message}";
                ValidationMessage = string.Empty;
            }
            finally
            {
                IsAdding = false;
            }
        }

        [RelayCommand]
        [Description("Cancel the add VM dialog")]
        private void Cancel()
        {
            CloseDialog(false);
        }

        /// <summary>
        /// Shared by register (true) and cancel (false). With no desktop lifetime or no matching
        /// open window, it does nothing.
        /// </summary>
        private void CloseDialog(bool result)
        {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var window = desktop.Windows.OfType<AddExistingServerDialog>().FirstOrDefault();
                window?.Close(result);
            }
        }

        /// <summary>
        /// These generated hooks run after each property changes. IsValid is computed and raises no
        /// notification of its own, so each hook raises it here, and each clears any stale error.
        /// </summary>
        partial void OnVmNameChanged(string value)
        {
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsValid));
        }

        partial void OnSshHostChanged(string value)
        {
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsValid));
        }

        partial void OnSshPortChanged(int value)
        {
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsValid));
        }

        partial void OnSshUsernameChanged(string value)
        {
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsValid));
        }

        partial void OnSshPrivateKeyChanged(string value)
        {
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsValid));
        }
    }
}
