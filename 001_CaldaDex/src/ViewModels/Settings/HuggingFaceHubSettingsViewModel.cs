/*
 * Exposes the Hugging Face Hub settings (API token, private-model search and a result limit) as
 * bindable properties, editable from the UI or over MCP. The constructor starts an asynchronous
 * load without awaiting it. That load reads the token from secure storage under a fixed credential
 * id and the other preferences from the first matching entry in app settings. The validate command
 * sends a snapshot of the current properties to the provider and stores that same snapshot only
 * when it is valid. The clear command resets the properties and asks the provider to clear its
 * stored settings. The remaining commands mask or unmask the token field and open account pages in
 * the system browser.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.CodeDom.Compiler;
using CaldaDex.Services;
using CaldaDex.Services.Library;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Models.App;
using CaldaDex.Services.Storage;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Settings;

/// <summary>
/// ViewModel for HuggingFace Hub settings in the Settings section.
/// The API token is kept in secure storage.
/// Supports MCP (Model Context Protocol) for programmatic control.
/// </summary>
[McpServerToolType]
public partial class HuggingFaceHubSettingsViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// Required and checked for null in the constructor; it does all validating, storing and
    /// clearing.
    /// </summary>
    private readonly HuggingFaceHubModelProvider _provider;
    /// <summary>
    /// Optional; when null, the load step keeps its preference defaults but still loads the token.
    /// </summary>
    private readonly IAppSettingsService? _appSettingsService;
    /// <summary>
    /// Optional; when null, the load step returns at once and loads nothing.
    /// </summary>
    private readonly ISecureStorage? _secureStorage;
    private readonly ILogger<HuggingFaceHubSettingsViewModel>? _logger;
    
    /// <summary>
    /// The key under which the token is read from secure storage.
    /// </summary>
    private const string ProviderCredentialId = "HuggingFaceHub";

    #region IMcpControllable Implementation

    /// <inheritdoc />
    public string McpAreaId => "settings.huggingface_hub";
    
    /// <inheritdoc />
    public string McpDescription => "HuggingFace Hub model provider settings - configure API token and search preferences for downloading models from HuggingFace Hub";
    
    /// <inheritdoc />
    public string McpParentAreaId => "settings";

    #endregion

    /// <summary>
    /// Editing does not persist the token; it is written only through the provider after a
    /// successful validation.
    /// </summary>
    [ObservableProperty]
    [McpEditable("api_token", Description = "HuggingFace API token for authenticated access")]
    private string _apiToken = string.Empty;

    /// <summary>
    /// Drives ApiKeyPasswordChar and is changed through the toggle command.
    /// </summary>
    [ObservableProperty]
    private bool _isApiKeyVisible;

    [ObservableProperty]
    [McpState("is_validating", Description = "Whether credentials are currently being validated")]
    private bool _isValidating;

    [ObservableProperty]
    [McpState("validation_message", Description = "Current validation status message")]
    private string _validationMessage = string.Empty;

    [ObservableProperty]
    [McpEditable("include_private_models", Description = "Include private models in search results")]
    private bool _includePrivateModels;

    /// <summary>
    /// Defaults to 50, and loading replaces any stored value that is not positive with 50.
    /// </summary>
    [ObservableProperty]
    [McpEditable("max_search_results", Description = "Maximum number of search results to return")]
    private int _maxSearchResults = 50;

    /// <summary>
    /// Gives the null character while the key is visible, so no masking character applies, and a
    /// bullet while it is hidden.
    /// </summary>
    public char ApiKeyPasswordChar => IsApiKeyVisible ? '\0' : '●';
    
    public string ProviderDisplayName => _provider.ProviderDisplayName;
    public string ProviderDescription => _provider.ProviderDescription;

    /// <summary>
    /// Initializes a new instance of the HuggingFaceHubSettingsViewModel.
    /// </summary>
    public HuggingFaceHubSettingsViewModel(
        HuggingFaceHubModelProvider provider,
        IAppSettingsService? appSettingsService = null,
        ISecureStorage? secureStorage = null,
        ILogger<HuggingFaceHubSettingsViewModel>? logger = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _appSettingsService = appSettingsService;
        _secureStorage = secureStorage;
        _logger = logger;
        
        // Not awaited, so the constructor returns while the properties may still hold their
        // defaults. LoadSettingsAsync catches its own errors.
        _ = LoadSettingsAsync();
    }

    [RelayCommand]
    private void ToggleApiKeyVisibility()
    {
        IsApiKeyVisible = !IsApiKeyVisible;
        // ApiKeyPasswordChar is a computed property with no generated notification, so its change
        // must be raised by hand after the flag flips.
        OnPropertyChanged(nameof(ApiKeyPasswordChar));
    }

    [RelayCommand]
    [System.ComponentModel.Description("Validate and save the HuggingFace Hub API credentials")]
    private async Task ValidateCredentialsAsync()
    {
        try
        {
            IsValidating = true;
            ValidationMessage = "Validating credentials...";

            // Built before any await, so edits made while validation runs do not change what gets
            // validated or stored.
            var settings = CreateProviderSettings();

            // Validate via shared provider
            var result = await _provider.ValidateSettingsAsync(settings);
            ValidationMessage = result.Message;

            // Save on success
            if (result.IsValid)
            {
                // Stores the same snapshot that was validated, the token included.
                await _provider.StoreSettingsAsync(settings);
                _logger?.LogInformation("HuggingFace Hub credentials validated and stored");
            }
        }
        catch (Exception ex)
        {
            ValidationMessage = $"Validation failed: {ex.Message}";
            _logger?.LogError(ex, "Failed to validate HuggingFace Hub credentials");
        }
        finally
        {
            IsValidating = false;
        }
    }

    /// <summary>
    /// Unlike validation, this command never sets IsValidating.
    /// </summary>
    [RelayCommand]
    [System.ComponentModel.Description("Clear the stored HuggingFace Hub API credentials")]
    private async Task ClearCredentialsAsync()
    {
        try
        {
            // The properties are reset before the provider call, so they stay cleared even if the
            // provider then throws and the message switches to the failure text.
            ApiToken = string.Empty;
            IncludePrivateModels = false;
            MaxSearchResults = 50;
            ValidationMessage = "Credentials cleared";

            // Clear through the shared provider
            await _provider.ClearSettingsAsync();
            
            _logger?.LogInformation("HuggingFace Hub credentials cleared");
        }
        catch (Exception ex)
        {
            ValidationMessage = $"Failed to clear credentials: {ex.Message}";
            _logger?.LogError(ex, "Failed to clear HuggingFace Hub credentials");
        }
    }

    /// <summary>
    /// Chooses the launcher by operating system; on one that matches none of the three checks,
    /// nothing is started. Launch errors are logged only, and the task returned is always already
    /// complete.
    /// </summary>
    [RelayCommand]
    private Task OpenRegistrationAsync()
    {
        try
        {
            // HuggingFace registration/account page
            var url = "https://huggingface.co/join";
            
            // Open in default browser
            if (OperatingSystem.IsWindows())
            {
                // UseShellExecute lets the Windows shell open the address in the default browser
                // instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (OperatingSystem.IsLinux())
            {
                // On Linux the desktop's default handler opens the address through xdg-open.
                Process.Start("xdg-open", url);
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", url);
            }
            
            _logger?.LogInformation("Opened HuggingFace registration URL: {Url}", url);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open HuggingFace registration URL");
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Follows the same per-OS launch and logging pattern as OpenRegistrationAsync.
    /// </summary>
    [RelayCommand]
    private Task OpenTokenPageAsync()
    {
        try
        {
            // HuggingFace token settings page
            var url = "https://huggingface.co/settings/tokens";
            
            // Open in default browser
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start("xdg-open", url);
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", url);
            }
            
            _logger?.LogInformation("Opened HuggingFace tokens page");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open HuggingFace tokens page");
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the current property values into a new settings object; validation and storage both
    /// work from this copy.
    /// </summary>
    private HuggingFaceHubAppSettings CreateProviderSettings()
    {
        return new HuggingFaceHubAppSettings
        {
            ApiToken = ApiToken,
            IncludePrivateModels = IncludePrivateModels,
            MaxSearchResults = MaxSearchResults
        };
    }

    /// <summary>
    /// Runs in a fixed order: token first, then preferences, then the status message. Any exception
    /// along the way is logged and shown as "Error loading settings".
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        try
        {
            if (_secureStorage == null)
            {
                _logger?.LogWarning("SecureStorage not available for HuggingFace Hub");
                return;
            }

            // Load API token from secure storage
            var apiToken = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId);
            ApiToken = apiToken ?? string.Empty;

            // Load other settings from AppSettings
            var appSettings = _appSettingsService?.Settings;
            if (appSettings != null)
            {
                // Only the first Hugging Face entry in the provider list is used; any later ones
                // are ignored.
                var hubSettings = appSettings.ProviderSettings
                    .OfType<HuggingFaceHubAppSettings>()
                    .FirstOrDefault();
                if (hubSettings != null)
                {
                    IncludePrivateModels = hubSettings.IncludePrivateModels;
                    // Example: a stored 0 or -5 loads as 50, while a stored 20 loads as 20.
                    MaxSearchResults = hubSettings.MaxSearchResults > 0 
                        ? hubSettings.MaxSearchResults 
                        : 50;
                }
                else
                {
                    // With no stored entry, the preferences fall back to the same defaults that
                    // the clear command sets.
                    IncludePrivateModels = false;
                    MaxSearchResults = 50;
                }
            }

            // The message shows only that a token is present, not that it has been validated.
            ValidationMessage = string.IsNullOrEmpty(ApiToken) ? "" : "API token configured ✓";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load HuggingFace Hub settings");
            ValidationMessage = "Error loading settings";
        }
    }
}
