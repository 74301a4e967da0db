/*
 * The view model backs the Civitai settings screen, and its attributes expose the API key, the
 * search preferences and the validation state to MCP. The constructor starts LoadSettingsAsync
 * without awaiting it. That load reads the API key from secure storage and the other preferences
 * from the matching entry in the app settings' provider list. ValidateCredentialsAsync builds a
 * CivitaiAppSettings from the current property values, asks the provider to validate it, and
 * stores it only when validation passes. ClearCredentialsAsync resets the properties to their
 * defaults and then asks the provider to clear its stored settings, while two commands open
 * Civitai pages in the system browser.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.App;
using CaldaDex.Services.Library;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels.Settings;

[McpServerToolType]
public partial class CivitaiSettingsViewModel : ViewModelBase, IMcpControllable
{
    private readonly CivitaiModelProvider _provider;
    private readonly IAppSettingsService? _appSettingsService;
    private readonly ISecureStorage? _secureStorage;
    private readonly ILogger<CivitaiSettingsViewModel>? _logger;

    public string McpAreaId => "settings.civitai";
    public string McpDescription => "Civitai model provider settings - configure API key and search preferences for downloading models from Civitai";
    public string? McpParentAreaId => "settings";

    [ObservableProperty, McpEditable("api_key", "Civitai API key for authenticated access")]
    private string _apiKey = string.Empty;
    [ObservableProperty] private bool _isApiKeyVisible;
    [ObservableProperty, McpState("is_validating", "Whether credentials are currently being validated")]
    private bool _isValidating;
    [ObservableProperty, McpState("validation_message", "Current validation status message")]
    private string _validationMessage = string.Empty;
    [ObservableProperty, McpEditable("include_nsfw", "Include NSFW content in search results")]
    private bool _includeNsfw;
    [ObservableProperty, McpEditable("max_search_results", "Maximum number of search results to return")]
    private int _maxSearchResults = 50;
    [ObservableProperty, McpEditable("default_sort_order", "Default sort order for search results")]
    private string _defaultSortOrder = "Most Downloaded";

    /// <summary>
    /// Choices offered for DefaultSortOrder; the default value, "Most Downloaded", is one of them.
    /// </summary>
    public string[] SortOrderOptions { get; } = { "Highest Rated", "Most Downloaded", "Newest" };

    /// <summary>
    /// '\0' means no masking character, so the key shows as plain text; otherwise each character is
    /// drawn as a bullet.
    /// </summary>
    public char ApiKeyPasswordChar => IsApiKeyVisible ? '\0' : '●';

    /// <summary>
    /// Secure-storage key under which LoadSettingsAsync looks up the Civitai API key.
    /// </summary>
    private const string ProviderCredentialId = "Civitai";

    public CivitaiSettingsViewModel(
        CivitaiModelProvider provider,
        IAppSettingsService? appSettingsService = null,
        ISecureStorage? secureStorage = null,
        ILogger<CivitaiSettingsViewModel>? logger = null)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _appSettingsService = appSettingsService;
        _secureStorage = secureStorage;
        _logger = logger;

        // The task is discarded, so construction finishes before loading does and the properties
        // keep their initializer defaults until then; LoadSettingsAsync catches its own
        // exceptions.
        _ = LoadSettingsAsync();
    }

    /// <summary>
    /// Provider display name.
    /// </summary>
    public string ProviderDisplayName => _provider.ProviderDisplayName;

    /// <summary>
    /// Provider description.
    /// </summary>
    public string ProviderDescription => _provider.ProviderDescription;

    [RelayCommand]
    private void ToggleApiKeyVisibility()
    {
        IsApiKeyVisible = !IsApiKeyVisible;
        // ApiKeyPasswordChar is a computed property with no generated notification, so the view
        // only re-reads it when it is raised here.
        OnPropertyChanged(nameof(ApiKeyPasswordChar));
    }

    [RelayCommand]
    [Description("Validate and save the Civitai API credentials")]
    private async Task ValidateCredentialsAsync()
    {
        try
        {
            // The finally block resets this flag even when validation or storing throws.
            IsValidating = true;
            ValidationMessage = "Validating credentials...";

            // Create provider settings directly from current UI values
            var settings = CreateProviderSettings();

            var result = await _provider.ValidateSettingsAsync(settings);
            ValidationMessage = result.Message;

            // A failed validation only updates the message and leaves previously stored settings
            // as they were.
            if (result.IsValid)
            {
                // Store the validated settings
                await _provider.StoreSettingsAsync(settings);
                _logger?.LogInformation("Civitai credentials validated and stored");
            }
        }
        catch (Exception ex)
        {
            // Covers exceptions from both validating and storing, since both calls share this try.
            ValidationMessage = $"Validation failed: {ex.Message}";
            _logger?.LogError(ex, "Failed to validate Civitai credentials");
        }
        finally
        {
            IsValidating = false;
        }
    }

    [RelayCommand]
    [Description("Clear the stored Civitai API credentials")]
    private async Task ClearCredentialsAsync()
    {
        try
        {
            // The fields are reset before the provider call, so if ClearSettingsAsync throws, the
            // UI already shows defaults and only the message reports the failure.
            ApiKey = string.Empty;
            IncludeNsfw = false;
            MaxSearchResults = 50;
            DefaultSortOrder = "Most Downloaded";
            
            ValidationMessage = "Credentials cleared";
            
            await _provider.ClearSettingsAsync();
            _logger?.LogInformation("Civitai credentials cleared");
        }
        catch (Exception ex)
        {
            ValidationMessage = $"Failed to clear credentials: {ex.Message}";
            _logger?.LogError(ex, "Failed to clear Civitai credentials");
        }
    }

    [RelayCommand]
    private Task OpenRegistrationAsync()
    {
        try
        {
            const string url = "https://civitai.com/login";
            
            // Windows opens the URL through shell execute with its default handler, while Linux
            // and macOS start their opener command with the URL as argument; on any other platform
            // no process is started.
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
            
            _logger?.LogInformation("Opened Civitai login URL: {Url}", url);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open Civitai login URL");
        }
        
        // The work is synchronous, so a completed task is returned to fit the async relay command.
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task OpenApiKeyPageAsync()
    {
        try
        {
            const string url = "https://civitai.com/user/account";
            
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
            
            _logger?.LogInformation("Opened Civitai account page");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open Civitai account page");
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// The same snapshot object is both validated and stored, so what gets saved matches what
    /// passed validation.
    /// </summary>
    private CivitaiAppSettings CreateProviderSettings()
    {
        return new CivitaiAppSettings
        {
            ApiKey = ApiKey,
            IncludeNsfw = IncludeNsfw,
            MaxSearchResults = MaxSearchResults,
            DefaultSortOrder = DefaultSortOrder
        };
    }

    private async Task LoadSettingsAsync()
    {
        try
        {
            // Load API key from SecureStorage provider credentials
            if (_secureStorage == null)
            {
                _logger?.LogWarning("SecureStorage not available for Civitai");
                // Returning here leaves every property at its initializer default and the
                // validation message empty.
                return;
            }

            var apiKey = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId);
            // A missing credential becomes an empty key rather than null.
            ApiKey = apiKey ?? string.Empty;
            
            var appSettings = _appSettingsService?.Settings;
            // Without an app settings service or loaded settings, only the API key is applied and
            // the other properties keep their current values.
            if (appSettings != null)
            {
                var civitaiSettings = appSettings.ProviderSettings
                    .OfType<CivitaiAppSettings>()
                    .FirstOrDefault();
                
                if (civitaiSettings != null)
                {
                    // Load other settings from non-secure settings
                    IncludeNsfw = civitaiSettings.IncludeNsfw;
                    // A non-positive stored count falls back to 50, so 0 becomes 50 while 25 stays
                    // 25.
                    MaxSearchResults = civitaiSettings.MaxSearchResults > 0 ? civitaiSettings.MaxSearchResults : 50;
                    DefaultSortOrder = civitaiSettings.DefaultSortOrder ?? "Most Downloaded";
                }
                else
                {
                    // Defaults
                    IncludeNsfw = false;
                    MaxSearchResults = 50;
                    DefaultSortOrder = "Most Downloaded";
                }
            }
            
            // The message reflects only whether a key is present, not whether it has been
            // validated.
            ValidationMessage = string.IsNullOrEmpty(ApiKey) ? "" : "API key configured";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load Civitai settings");
            // A failure after the key was assigned leaves that key in place.
            ValidationMessage = "Error loading settings";
        }
    }
}
