/*
 * Holds the input state for a dialog that adds a watch-only Stellar account from a public key and
 * a display name, and exposes those fields and two commands to MCP through attributes. Each field
 * change runs a generated hook that clears the error and re-raises IsValid. The add command checks
 * the fields again, reports the first rule that fails, and on success closes the open
 * AddExternalAccountDialog with true. Cancel closes it with false. The class stores no account
 * itself: the boolean passed to the window's Close is its only outcome.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Views.Dialogs;
using ModelContextProtocol.Server;
using System.ComponentModel.DataAnnotations;

namespace CaldaDex.ViewModels.Dialogs
{
    [McpServerToolType]
    public partial class AddExternalAccountDialogViewModel : ViewModelBase, IMcpControllable
    {
        public string McpAreaId => "dialog.add_external_account";
        public string McpDescription => "Add a watch-only external Stellar account";
        public string McpParentAreaId => "wallet";
        
        [ObservableProperty]
        [McpEditable("public_key", "Stellar public key to watch")]
        private string _publicKey = string.Empty;

        [ObservableProperty]
        [McpState("account_name", "Name for the external account")]
        [McpEditable("account_name", "Name for the external account")]
        private string _accountName = string.Empty;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private bool _isAdding;

        public AddExternalAccountDialogViewModel()
        {
            // The default name keeps the "External Account" prefix, which OnPublicKeyChanged
            // checks before it replaces the name.
            AccountName = $"External Account {DateTime.Now:MMdd-HHmm}";
        }

        // Validation
        public bool IsValid => 
            !string.IsNullOrWhiteSpace(PublicKey) && 
            IsValidStellarPublicKey(PublicKey) &&
            !string.IsNullOrWhiteSpace(AccountName);

        [RelayCommand]
        [Description("Add the external account")]
        private async Task AddExternalAccountAsync()
        {
            try
            {
                ErrorMessage = null;

                if (!IsValid)
                {
                    // The branches follow IsValid's order, so the message names the first rule
                    // that fails. A key of only spaces takes the first branch.
                    if (string.IsNullOrWhiteSpace(PublicKey))
                        ErrorMessage = "Public key is required";
                    else if (!IsValidStellarPublicKey(PublicKey))
                        ErrorMessage = "Invalid Stellar public key format. Must start with 'G' and be 56 characters";
                    else if (string.IsNullOrWhiteSpace(AccountName))
                        ErrorMessage = "Account name is required";
                    return;
                }

                // IsAdding is set only after the checks pass. The finally block still resets it on
                // every path, including the early return.
                IsAdding = true;

                // Simulate some async work
                await Task.Delay(100);

                // If there is no current application or no classic desktop lifetime, nothing is
                // closed and no exception is raised.
                var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
                if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
                {
                    // Picks the first open window of this dialog type. If there is none, window is
                    // null and the close is skipped.
                    var window = desktop.Windows.OfType<AddExternalAccountDialog>().FirstOrDefault();
                    window?.Close(true);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsAdding = false;
            }
        }

        [RelayCommand]
        [Description("Cancel and close the dialog")]
        private void Cancel()
        {
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var window = desktop.Windows.OfType<AddExternalAccountDialog>().FirstOrDefault();
                window?.Close(false);
            }
        }

        /// <summary>
        /// Only the prefix and the length are checked. For example, "G" plus any 55 characters
        /// passes, while a 55-character key or one starting with "S" fails.
        /// </summary>
        private static bool IsValidStellarPublicKey(string publicKey)
        {
            // Stellar public keys start with 'G' and are 56 characters long
            return !string.IsNullOrEmpty(publicKey) && 
                   publicKey.StartsWith("G") && 
                   publicKey.Length == 56;
        }

        partial void OnPublicKeyChanged(string value)
        {
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsValid));
            
            // Auto-generate name if not changed by user and valid key
            if (AccountName.StartsWith("External Account") && !string.IsNullOrWhiteSpace(value) && value.Length >= 8)
            {
                AccountName = $"External {value.Substring(0, 8)}...";
            }
        }

        partial void OnAccountNameChanged(string value)
        {
            ErrorMessage = null;
            OnPropertyChanged(nameof(IsValid));
        }
    }
}
