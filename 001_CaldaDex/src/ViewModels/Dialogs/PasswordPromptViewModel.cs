/*
 * Asks for the master password and checks it by calling the secure storage's
 * RetrieveAppSettingsAsync with it, then closes its own window with true on success or false on
 * cancel. Password, validation flag, error text, attempt count, success flag and theme are
 * observable properties, and attributes expose them and the unlock command to MCP. Editing the
 * password re-raises IsValid and clears any shown error, while picking a theme applies it at once
 * and sets ThemeChosen. Close finds the open desktop window whose DataContext is this instance.
 */
#pragma warning disable CS8019 // Unnecessary using directive (generated aliases may be unused depending on content)
#nullable enable

using System;
using System.Threading.Tasks;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Collections;
using System.ComponentModel;
using System.Collections.Generic;

using CaldaDex.Models.App;
using CaldaDex.Services;
using CaldaDex.Services.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the password prompt dialog shown on app startup.
/// </summary>
[global::ModelContextProtocol.Server.McpServerToolTypeAttribute]
public partial class PasswordPromptViewModel : ViewModelBase, global::CaldaDex.Services.Mcp.IMcpControllable
{
    public string McpAreaId => "dialog.password_prompt";
    public string McpDescription => "Prompt for master password to unlock the application";
    public string? McpParentAreaId => null;
    /// <summary>
    /// The generated Password property's setter calls OnPasswordChanged below whenever the value
    /// actually changes.
    /// </summary>
    [ObservableProperty]
    [global::CaldaDex.Services.Mcp.Attributes.McpEditable("password", "Master password to unlock the application")]
        private string _password = string.Empty;
    
    [ObservableProperty]
    [global::CaldaDex.Services.Mcp.Attributes.McpState("is_validating", "Whether password validation is in progress")]
        private bool _isValidating;
    
    [ObservableProperty]
    [global::CaldaDex.Services.Mcp.Attributes.McpState("error_message", "Current error message if any")]
        private string _errorMessage = string.Empty;
    
    /// <summary>
    /// Incremented on a rejected password, on missing setup completion and on any other error, so
    /// every failure kind adds to the count shown against the limit of 3.
    /// </summary>
    [ObservableProperty]
    [global::CaldaDex.Services.Mcp.Attributes.McpState("attempt_count", "Number of failed password attempts")]
        private int _attemptCount;
    
    [ObservableProperty]
    [global::CaldaDex.Services.Mcp.Attributes.McpState("authentication_successful", "Whether authentication was successful")]
        private bool _authenticationSuccessful;
    
    /// <summary>
    /// The field initializer bypasses the generated setter, so OnSelectedThemeChanged does not run
    /// for this default and ThemeChosen stays false until another theme is selected.
    /// </summary>
    [ObservableProperty]
    [global::CaldaDex.Services.Mcp.Attributes.McpEditable("selected_theme", "Selected UI theme")]
        private string _selectedTheme = "Light";
    
    /// <summary>
    /// Set once a theme is picked here; startup then saves it instead of applying the stored theme.
    /// </summary>
    public bool ThemeChosen { get; private set; }
    
    private readonly ILogger<PasswordPromptViewModel> _logger;
    private readonly ISecureStorage _secureStorage;
    private readonly IThemeService _themeService;

    /// <summary>
    /// Available theme options
    /// </summary>
    public List<string> AvailableThemes { get; } = new()
    {
        "Light",
        "Dark", 
        "Deuteranopia",
        "Protanopia",
        "Tritanopia"
    };

    public PasswordPromptViewModel(
        ILogger<PasswordPromptViewModel> logger,
        ISecureStorage secureStorage,
        IThemeService themeService)
    {
        _logger = logger;
        _secureStorage = secureStorage;
        _themeService = themeService;
    }

    /// <summary>
    /// Check if password is valid
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Password);

    /// <summary>
    /// Validate the password
    /// </summary>
    [RelayCommand]
    [global::CaldaDex.Services.Mcp.Attributes.McpTool("unlock", "Validate the master password and unlock the application")]
        [global::System.ComponentModel.Description("Validate the entered master password")]
        private async Task ValidatePassword()
    {
        // Blank input is rejected here without calling storage and without counting an attempt.
        if (string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Please enter your master password";
            return;
        }

        try
        {
            // Raised before the await and lowered in finally, so the flag returns to false on
            // success, failure and exceptions alike.
            IsValidating = true;
            ErrorMessage = string.Empty;

            // Attempt to unlock the secure storage with the password
            var result = await _secureStorage.RetrieveAppSettingsAsync(Password);
            
            // A null result and a result with SetupComplete false both take the else branch; only
            // retrieved settings that report setup complete count as a correct password.
            if (result?.SetupComplete == true)
            {
                // Successfully unlocked - password is correct
                _logger.LogInformation("Password validation successful");
                AuthenticationSuccessful = true;
                // Passing true lets the caller of the dialog tell an unlock apart from a cancel.
                Close(true);
            }
            else
            {
                _logger.LogWarning("Setup completion marker not found");
                ErrorMessage = "Invalid password or setup not completed";
                AttemptCount++;
            }
        }
        catch (InvalidPasswordException)
        {
            AttemptCount++;
            // For example, a second wrong password leaves AttemptCount at 2 and shows "Invalid
            // password. Attempt 2 of 3."
            ErrorMessage = $"Invalid password. Attempt {AttemptCount} of 3.";
            _logger.LogWarning("Invalid password attempt {AttemptCount}", AttemptCount);
            
            // From the third rejected password on, the counted message above is replaced by the
            // restart message.
            if (AttemptCount >= 3)
            {
                ErrorMessage = "Too many failed attempts. Please restart the application.";
                _logger.LogError("Too many failed password attempts");
            }
        }
        catch (Exception ex)
        {
            // Any exception other than InvalidPasswordException is logged with its details, while
            // the user sees only a generic message.
            _logger.LogError(ex, "Error validating password");
            ErrorMessage = "An error occurred while validating your password";
            AttemptCount++;
        }
        finally
        {
            IsValidating = false;
        }
    }

    /// <summary>
    /// Cancel and exit the application
    /// </summary>
    [RelayCommand]
    [global::System.ComponentModel.Description("Cancel the password prompt and exit")]
        private void Cancel()
    {
        _logger.LogInformation("Password prompt cancelled");
        // Passing false marks the dialog result as cancelled.
        Close(false);
    }

    /// <summary>
    /// Reset app - placeholder for now
    /// </summary>
    [RelayCommand]
    [global::System.ComponentModel.Description("Request application reset (not yet implemented)")]
        private void ResetApp()
    {
        _logger.LogWarning("App reset requested");
        ErrorMessage = "App reset is not yet implemented. Please contact support.";
    }

    /// <summary>
    /// Does nothing when the app is not running under the classic desktop lifetime or when no open
    /// window has this instance as its DataContext.
    /// </summary>
    private void Close(bool? result)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Matches by reference, so only the window bound to this exact view model is closed.
            var window = lifetime.Windows.FirstOrDefault(w => w.DataContext == this);
            if (window != null)
            {
                // Window.Close(result) hands the value back as the result of a ShowDialog call
                // that opened the window.
                window.Close(result);
            }
        }
    }

    partial void OnPasswordChanged(string value)
    {
        // IsValid is computed from Password and has no setter, so its change notification has to
        // be raised here by hand.
        OnPropertyChanged(nameof(IsValid));
        // Typing after a failure clears the stale error, and the check skips a needless
        // notification when nothing is shown.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            ErrorMessage = string.Empty;
        }
    }

    partial void OnSelectedThemeChanged(string value)
    {
        // Apply theme change immediately
        _themeService.ApplyTheme(value);
        // The toolkit skips this hook when the same theme is set again, so only a real change from
        // the current value sets the flag.
        ThemeChosen = true;
    }
}
