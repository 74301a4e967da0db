using CaldaDex.Models.App;
using CaldaDex.Services;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;
using CaldaDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Diagnostics;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the initial application setup wizard
/// Guides user through creating master password and configuring Vast.ai
/// MCP Area: dialog.initial_setup_wizard
/// </summary>
[McpServerToolType]
public partial class InitialSetupWizardViewModel : ViewModelBase, IMcpControllable
{
    private readonly ILogger<InitialSetupWizardViewModel> _logger;
    private readonly ISecureStorage _secureStorage;
    private readonly IMasterPasswordService _masterPasswordService;
    private readonly IThemeService _themeService;
    
    /// <summary>
    /// MCP Area ID for this ViewModel
    /// </summary>
    public string McpAreaId => "dialog.initial_setup_wizard";

    /// <summary>
    /// MCP Area Description
    /// </summary>
    public string McpDescription => "Initial application setup wizard for creating master password and configuring Vast.ai";

    /// <summary>
    /// MCP Parent Area ID (null for root dialog)
    /// </summary>
    public string? McpParentAreaId => null;

    /// <summary>
    /// Current step in the wizard (0=Welcome, 1=Vast.ai, 2=Password, 3=Complete)
    /// </summary>
    [ObservableProperty]
    [McpState("current_step", "Current wizard step (0=Welcome, 1=Vast.ai, 2=Password, 3=Complete)")]
    private int _currentStep = 0;

    /// <summary>
    /// Master password entered by user
    /// </summary>
    [ObservableProperty]
    [McpEditable("master_password", "Master password for encrypting application data")]
    private string _masterPassword = string.Empty;

    /// <summary>
    /// Confirmation of master password
    /// </summary>
    [ObservableProperty]
    [McpEditable("confirm_password", "Confirmation of master password")]
    private string _confirmPassword = string.Empty;

    /// <summary>
    /// Whether the entered password meets requirements
    /// </summary>
    [ObservableProperty]
    [McpState("is_password_valid", "Whether the entered password meets requirements")]
    private bool _isPasswordValid = false;

    /// <summary>
    /// Whether setup is in progress
    /// </summary>
    [ObservableProperty]
    [McpState("is_setting_up", "Whether setup is in progress")]
    private bool _isSettingUp = false;

    /// <summary>
    /// Error message if something goes wrong
    /// </summary>
    [ObservableProperty]
    [McpState("error_message", "Current error message if any")]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// UI theme selection (Light, Dark, Deuteranopia, Protanopia, Tritanopia)
    /// </summary>
    [ObservableProperty]
    [McpEditable("selected_theme", "Selected UI theme")]
    private string _selectedTheme = "Light";

    /// <summary>
    /// List of available themes
    /// </summary>
    public List<string> AvailableThemes { get; } = new List<string>
    {
        "Light",
        "Dark",
        "Deuteranopia",
        "Protanopia",
        "Tritanopia"
    };

    public InitialSetupWizardViewModel(ILogger<InitialSetupWizardViewModel> logger, ISecureStorage secureStorage, IMasterPasswordService masterPasswordService, IThemeService themeService)
    {
        _logger = logger;
        _secureStorage = secureStorage;
        _masterPasswordService = masterPasswordService;
        _themeService = themeService;
    }

    /// <summary>
    /// Whether this is the first step (welcome)
    /// </summary>
    public bool IsWelcomeStep => CurrentStep == 0;

    /// <summary>
    /// Whether this is the second step (Vast.ai)
    /// </summary>
    public bool IsVastAiStep => CurrentStep == 1;

    /// <summary>
    /// Whether this is the third step (password)
    /// </summary>
    public bool IsPasswordStep => CurrentStep == 2;

    /// <summary>
    /// Whether this is the fourth step (complete)
    /// </summary>
    public bool IsCompleteStep => CurrentStep == 3;

    /// <summary>
    /// Whether back navigation is available
    /// </summary>
    public bool CanGoBack => CurrentStep > 0;

    /// <summary>
    /// Whether next navigation is available
    /// </summary>
    public bool CanGoNext => CurrentStep < 3 && (CurrentStep != 2 || IsPasswordValid);

    /// <summary>
    /// Whether this is the last step
    /// </summary>
    public bool IsLastStep => CurrentStep == 3;

    /// <summary>
    /// Wizard title based on current step
    /// </summary>
    public string Title
    {
        get
        {
            // The default arm covers any step value outside 0 to 3.
            return CurrentStep switch
            {
                0 => "Welcome to BrileVo Desktop",
                1 => "Vast.ai Integration",
                2 => "Secure Password Setup",
                3 => "Setup Complete",
                _ => "Setup Wizard"
            };
        }
    }

    /// <summary>
    /// Step number display (1-4)
    /// </summary>
    public string CurrentStepDisplay => (CurrentStep + 1).ToString();

    /// <summary>
    /// Vast.ai referral link
    /// </summary>
    public string VastAiReferralLink => "https://cloud.vast.ai/?ref_id=REFERRAL_ID";

    /// <summary>
    /// Go to next wizard step
    /// </summary>
    [RelayCommand]
    [Description("Go to the next wizard step")]
    private void NextStep()
    {
        // Only advances when CanGoNext allows it. Step 3 is the last step, and step 2 is left only
        // once the password is valid. The generated CurrentStep setter raises change only for
        // CurrentStep itself, so every property computed from it is raised by hand after the
        // increment.
        if (CanGoNext)
        {
            CurrentStep++;
            OnPropertyChanged(nameof(IsWelcomeStep));
            OnPropertyChanged(nameof(IsVastAiStep));
            OnPropertyChanged(nameof(IsPasswordStep));
            OnPropertyChanged(nameof(IsCompleteStep));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(IsLastStep));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(CurrentStepDisplay));
        }
    }

    /// <summary>
    /// Go to previous wizard step
    /// </summary>
    [RelayCommand]
    [Description("Go to the previous wizard step")]
    private void PreviousStep()
    {
        // Back is allowed from every step above 0, including the complete step.
        if (CanGoBack)
        {
            CurrentStep--;
            OnPropertyChanged(nameof(IsWelcomeStep));
            OnPropertyChanged(nameof(IsVastAiStep));
            OnPropertyChanged(nameof(IsPasswordStep));
            OnPropertyChanged(nameof(IsCompleteStep));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(IsLastStep));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(CurrentStepDisplay));
        }
    }

    /// <summary>
    /// Open Vast.ai registration page in browser
    /// </summary>
    [RelayCommand]
    [Description("Open Vast.ai registration page in browser")]
    private void OpenVastAiRegistration()
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser; otherwise the
            // URL would be started as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = VastAiReferralLink,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open Vast.ai registration link");
            // The link is put in the message so the user can still reach it by hand.
            ErrorMessage = "Failed to open browser. Please navigate to: " + VastAiReferralLink;
        }
    }

    /// <summary>
    /// Complete the setup wizard
    /// </summary>
    [RelayCommand]
    [Description("Complete the setup wizard and save master password")]
    private async Task CompleteSetup()
    {
        // This command has no CanExecute and runs from any step, so these checks repeat the
        // validation before anything is stored.
        if (string.IsNullOrWhiteSpace(MasterPassword))
        {
            ErrorMessage = "Please enter a master password";
            return;
        }

        if (MasterPassword != ConfirmPassword)
        {
            ErrorMessage = "Passwords do not match";
            return;
        }

        if (!IsPasswordValid)
        {
            ErrorMessage = "Password does not meet security requirements";
            return;
        }

        try
        {
            IsSettingUp = true;
            ErrorMessage = string.Empty;

            // Set the master password
            _masterPasswordService.SetMasterPassword(MasterPassword);

            // Load settings and mark setup as complete
            var appSettings = await CaldaDex.Models.App.AppSettings.LoadAsync(_secureStorage, _masterPasswordService);
            appSettings.SetupComplete = true;

            _logger.LogInformation("Initial setup completed successfully");

            // Move to final step
            CurrentStep = 3;
            // Setting CurrentStep directly raises only its own change, so the derived step
            // properties are raised here as in NextStep.
            OnPropertyChanged(nameof(IsWelcomeStep));
            OnPropertyChanged(nameof(IsVastAiStep));
            OnPropertyChanged(nameof(IsPasswordStep));
            OnPropertyChanged(nameof(IsCompleteStep));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(IsLastStep));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(CurrentStepDisplay));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to complete setup");
            ErrorMessage = "Failed to complete setup. Please try again.";
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag never stays set.
            IsSettingUp = false;
        }
    }

    /// <summary>
    /// Finish the setup and close wizard
    /// </summary>
    [RelayCommand]
    [Description("Close the wizard after completion")]
    private void FinishSetup()
    {
        // A true result tells the caller setup finished, and Cancel passes false.
        Close(true);
    }

    /// <summary>
    /// Cancel setup and close
    /// </summary>
    [RelayCommand]
    [Description("Cancel the setup wizard")]
    private void Cancel()
    {
        Close(false);
    }

    /// <summary>
    /// Close the wizard with specified result
    /// </summary>
    private void Close(bool? result)
    {
        // Does nothing when the app is not running under a classic desktop lifetime or when no
        // wizard window is open.
        if (Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Only the first open InitialSetupWizard window is closed.
            var wizard = desktop.Windows.OfType<InitialSetupWizard>().FirstOrDefault();
            wizard?.Close(result);
        }
    }

    /// <summary>
    /// Validate password strength
    /// </summary>
    private void ValidatePassword()
    {
        // Each keystroke in either box clears the previous message, including one left by
        // CompleteSetup.
        ErrorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(MasterPassword))
        {
            IsPasswordValid = false;
            OnPropertyChanged(nameof(CanGoNext));
            return;
        }

        // Length counts UTF-16 code units, not visible characters.
        if (MasterPassword.Length < 8)
        {
            ErrorMessage = "Password must be at least 8 characters long";
            IsPasswordValid = false;
            OnPropertyChanged(nameof(CanGoNext));
            return;
        }

        // char.IsUpper, IsLower and IsDigit are Unicode-aware, so letters and digits outside ASCII
        // also satisfy these rules.
        if (!MasterPassword.Any(char.IsUpper))
        {
            ErrorMessage = "Password must contain at least one uppercase letter";
            IsPasswordValid = false;
            OnPropertyChanged(nameof(CanGoNext));
            return;
        }

        if (!MasterPassword.Any(char.IsLower))
        {
            ErrorMessage = "Password must contain at least one lowercase letter";
            IsPasswordValid = false;
            OnPropertyChanged(nameof(CanGoNext));
            return;
        }

        if (!MasterPassword.Any(char.IsDigit))
        {
            ErrorMessage = "Password must contain at least one number";
            IsPasswordValid = false;
            OnPropertyChanged(nameof(CanGoNext));
            return;
        }

        // A mismatch is reported only once a confirmation has been typed, so filling in the first
        // box alone shows no mismatch message.
        if (!string.IsNullOrWhiteSpace(ConfirmPassword) && MasterPassword != ConfirmPassword)
        {
            ErrorMessage = "Passwords do not match";
            IsPasswordValid = false;
            OnPropertyChanged(nameof(CanGoNext));
            return;
        }

        // Reaching here means the strength rules passed. Validity also needs a non-blank
        // confirmation equal to the password. For example, "Abcdefg1" with an empty confirmation
        // shows no error but stays invalid.
        IsPasswordValid = !string.IsNullOrWhiteSpace(MasterPassword) && 
                          !string.IsNullOrWhiteSpace(ConfirmPassword) && 
                          MasterPassword == ConfirmPassword;
        OnPropertyChanged(nameof(CanGoNext));
    }

    /// <summary>
    /// Called when master password changes
    /// </summary>
    partial void OnMasterPasswordChanged(string value)
    {
        // Either box changing revalidates both, so editing the password after the confirmation
        // rechecks the match.
        ValidatePassword();
    }

    /// <summary>
    /// Called when confirm password changes
    /// </summary>
    partial void OnConfirmPasswordChanged(string value)
    {
        ValidatePassword();
    }

    /// <summary>
    /// Called when selected theme changes
    /// </summary>
    partial void OnSelectedThemeChanged(string value)
    {
        // Fires only when the value changes, so the initial "Light" default is not applied through
        // this hook.
        _themeService.ApplyTheme(value);
    }
}
