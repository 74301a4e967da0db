using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.App;
using CaldaDex.Services;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Storage;

namespace CaldaDex.ViewModels.Settings;

/// <summary>
/// Base class for hosting provider settings ViewModels.
/// </summary>
public abstract partial class ProviderSettingsViewModelBase : ViewModelBase
{
    protected readonly IHostingProvider _provider;
    protected readonly ILogger? _logger;
    protected readonly IAppSettingsService? _appSettingsService;

    /// <summary>
    /// Initializes a new instance of the ProviderSettingsViewModelBase class.
    /// </summary>
    protected ProviderSettingsViewModelBase(
        IHostingProvider provider,
        IAppSettingsService? appSettingsService = null,
        ILogger? logger = null)
    {
        _provider = provider ?? throw new System.ArgumentNullException(nameof(provider));
        _appSettingsService = appSettingsService;
        _logger = logger;
        // This virtual call runs before the derived constructor body, and its task is not awaited.
        // Overrides must not rely on fields set by derived constructors, and failures are seen
        // only through their own try/catch.
        LoadSettingsAsync();
    }

    /// <summary>
    /// Gets the display name for this provider.
    /// </summary>
    public string ProviderDisplayName => _provider.ProviderDisplayName;

    /// <summary>
    /// Gets the description for this provider.
    /// </summary>
    public string ProviderDescription => _provider.ProviderDescription;

    /// <summary>
    /// Gets or sets the API key for this provider.
    /// </summary>
    [ObservableProperty]
    private string _apiKey = string.Empty;

    /// <summary>
    /// Gets or sets whether the API key is visible.
    /// </summary>
    [ObservableProperty]
    private bool _isApiKeyVisible = false;

    /// <summary>
    /// Gets or sets whether credentials are being validated.
    /// </summary>
    [ObservableProperty]
    private bool _isValidating = false;

    /// <summary>
    /// Gets or sets validation error/status message.
    /// </summary>
    [ObservableProperty]
    private string _validationMessage = string.Empty;

    /// <summary>
    /// Gets the password character for API key display.
    /// </summary>
    public char ApiKeyPasswordChar => IsApiKeyVisible ? '\0' : '●';

    /// <summary>
    /// Toggles API key visibility.
    /// </summary>
    [RelayCommand]
    private void ToggleApiKeyVisibility()
    {
        IsApiKeyVisible = !IsApiKeyVisible;
        // ApiKeyPasswordChar is computed from IsApiKeyVisible, so its change has to be raised by
        // hand.
        OnPropertyChanged(nameof(ApiKeyPasswordChar));
    }

    /// <summary>
    /// Validates the entered credentials.
    /// </summary>
    [RelayCommand]
    private async Task ValidateCredentialsAsync()
    {
        // An empty key is rejected before the provider is called, so no request is made.
        if (string.IsNullOrEmpty(ApiKey))
        {
            ValidationMessage = "Please enter an API key";
            return;
        }

        try
        {
            IsValidating = true;
            ValidationMessage = "Validating credentials...";

            var settings = CreateProviderSettings();
            if (settings == null)
            {
                ValidationMessage = "Failed to create provider settings";
                return;
            }

            var result = await _provider.ValidateSettingsAsync(settings);
            ValidationMessage = result.Message;

            // Settings are saved only after a valid check; an invalid key is never stored. Save
            // errors are handled inside SaveSettingsAsync.
            if (result.IsValid)
            {
                // Save settings on successful validation
                await SaveSettingsAsync();
                _logger?.LogInformation("Credentials validated and stored for provider {Provider}", _provider.ProviderDisplayName);
            }
        }
        catch (System.Exception ex)
        {
            ValidationMessage = $"Validation failed: {ex.Message}";
            _logger?.LogError(ex, "Failed to validate credentials for provider {Provider}", _provider.ProviderDisplayName);
        }
        finally
        {
            // Runs on every path, including the early return, so the busy flag is always reset.
            IsValidating = false;
        }
    }

    /// <summary>
    /// Clears stored credentials.
    /// </summary>
    [RelayCommand]
    private async Task ClearCredentialsAsync()
    {
        try
        {
            // The box and status are cleared before the stored data. If ClearSettingsAsync then
            // fails, the box is empty while the stored key may remain.
            ApiKey = string.Empty;
            ValidationMessage = "Credentials cleared";
            await _provider.ClearSettingsAsync();
            _logger?.LogInformation("Credentials cleared for provider {Provider}", _provider.ProviderDisplayName);
        }
        catch (System.Exception ex)
        {
            ValidationMessage = $"Failed to clear credentials: {ex.Message}";
            _logger?.LogError(ex, "Failed to clear credentials for provider {Provider}", _provider.ProviderDisplayName);
        }
    }

    /// <summary>
    /// Abstract method for creating provider-specific settings.
    /// Derived classes must override this.
    /// </summary>
    protected abstract IProviderAppSettings CreateProviderSettings();

    /// <summary>
    /// Abstract method for opening the registration URL.
    /// Derived classes must override this.
    /// </summary>
    [RelayCommand]
    protected abstract Task OpenRegistrationAsync();

    /// <summary>
    /// Abstract method for loading settings from storage.
    /// Derived classes must override this.
    /// </summary>
    protected abstract Task LoadSettingsAsync();

    /// <summary>
    /// Abstract method for saving settings to storage.
    /// Derived classes must override this.
    /// </summary>
    protected abstract Task SaveSettingsAsync();

    /// <summary>
    /// Loads the current AppSettings from the service.
    /// </summary>
    /// <returns>The current AppSettings, or null if not available.</returns>
    protected Task<AppSettings?> LoadAppSettingsAsync()
    {
        if (_appSettingsService == null)
        {
            _logger?.LogWarning("AppSettingsService not available for {Provider}", _provider.ProviderDisplayName);
            return Task.FromResult<AppSettings?>(null);
        }

        // Wraps the already loaded, in-memory settings; no storage read happens here.
        return Task.FromResult<AppSettings?>(_appSettingsService.Settings);
    }
}
