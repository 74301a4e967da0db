using Avalonia.Platform.Storage;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ModelContextProtocol.Server;

using System.ComponentModel;
using System.Threading.Tasks;

using CaldaDex.Services.Hosts.HuggingFace;
using CaldaDex.Services.Hosts; // For IProviderSettings
using CaldaDex.Models.App;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage; // IAppSettingsService
using CaldaDex.Services; // IRefreshable

namespace CaldaDex.ViewModels.Pages;
/// <summary>
/// ViewModel for the HuggingFace tab page
/// </summary>
[McpServerToolType]
public partial class HuggingFaceViewModel : ViewModelBase, IRefreshable, IMcpControllable
{
    #region Private Fields

    private readonly IAppSettingsService? _appSettingsService;
    private readonly ILogger<HuggingFaceViewModel>? _logger;
    #endregion

    #region Observable Properties

    /// <summary>
    /// Whether the page is currently loading
    /// </summary>
    [ObservableProperty]
    [McpState("is_loading", "Whether the page is currently loading")]
    private bool _isLoading;

    /// <summary>
    /// Status message displayed to the user
    /// </summary>
    [ObservableProperty]
    [McpState("status_message", "Current status message displayed to user")]
    private string? _statusMessage;

    /// <summary>
    /// Whether a HuggingFace API key is configured
    /// </summary>
    [ObservableProperty]
    [McpState("has_api_key", "Whether a HuggingFace API key is configured")]
    private bool _hasApiKey;

    /// <summary>
    /// Whether the HuggingFace integration is enabled
    /// </summary>
    [ObservableProperty]
    [McpState("is_enabled", "Whether HuggingFace integration is enabled")]
    private bool _isEnabled;
    #endregion

    #region IMcpControllable Implementation

    /// <summary>
    /// MCP area identifier
    /// </summary>
    public string McpAreaId => "page.huggingface";

    /// <summary>
    /// MCP area description
    /// </summary>
    public string McpDescription => "Browse and monetize HuggingFace models";

    /// <summary>
    /// MCP parent area identifier
    /// </summary>
    public string? McpParentAreaId => "app";

    /// <inheritdoc />
    [System.Text.Json.Serialization.JsonIgnore]
    public override string PageName => "HuggingFace";

    /// <inheritdoc />
    [System.Text.Json.Serialization.JsonIgnore]
    public override string PageDescription => "Browse HuggingFace models";

    #endregion

    #region Constructor

    /// <summary>
    /// Leaves the settings service null, so a load would take the settings-not-loaded branch.
    /// </summary>
    public HuggingFaceViewModel()
    {
        // Parameterless constructor for design-time
        HasApiKey = false;
        IsEnabled = false;
    }

    public HuggingFaceViewModel(IAppSettingsService appSettingsService, ILogger<HuggingFaceViewModel>? logger = null)
    {
        _appSettingsService = appSettingsService;
        _logger = logger;
        HasApiKey = false;
        IsEnabled = false;

        // Starts loading in the constructor; the flags fill in when the token lookup finishes.
        _ = LoadAppSettingsAsync();
    }

    public Task RefreshAsync()
    {
        // Loads again, so a key added in settings shows up on the next refresh.
        return LoadAppSettingsAsync();
    }
    /// <summary>
    /// Loads HuggingFace settings from AppSettings
    /// </summary>
    private async Task LoadAppSettingsAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading HuggingFace configuration...";

            var appSettings = _appSettingsService?.Settings;

            // Settings can be null when no settings service was given or the settings are not
            // loaded yet. The key and enabled flags then keep their earlier values.
            if (appSettings != null)
            {
                // The Hub token is kept in secure storage under "HuggingFaceHub", not in the
                // settings. No storage and an empty token both count as no key.
                var secureStorage = (Avalonia.Application.Current as App)?.Services?.GetService<ISecureStorage>();
                var apiToken = secureStorage != null ? await secureStorage.RetrieveProviderCredentialAsync("HuggingFaceHub") : null;
                HasApiKey = !string.IsNullOrEmpty(apiToken);
                // Enabled always follows the key: a non-empty token turns the integration on, and
                // a missing or empty token turns it off.
                IsEnabled = HasApiKey; // Enable if API key is present

                // When no key is set, the status message is cleared to null instead of showing a
                // text, and the non-null assertion only quiets the nullable warning.
                StatusMessage = HasApiKey ? "HuggingFace integration ready" : null!;

                _logger?.LogInformation("HuggingFace settings loaded. API key configured: {HasApiKey}", HasApiKey);
            }
            else
            {
                _logger?.LogDebug("App settings not yet loaded");
                StatusMessage = "Settings not loaded";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading HuggingFace settings");
            StatusMessage = "Failed to load HuggingFace configuration";
            // After an error both flags are reset, so the page never shows as configured on a
            // failed load.
            HasApiKey = false;
            IsEnabled = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region Commands

    /// <summary>
    /// Command to open settings for HuggingFace API key configuration
    /// </summary>
    [RelayCommand]
    [Description("Open settings to configure HuggingFace API key")]
    private async Task OpenSettingsAsync()
    {
        _logger?.LogInformation("User requested to open settings for HuggingFace API key configuration");
        // Only sets a status message; this method does not navigate to settings.
        StatusMessage = "Please configure your HuggingFace API key in Settings";

        await Task.CompletedTask;
    }

    /// <summary>
    /// Command to enable monetization for HuggingFace models
    /// </summary>
    [RelayCommand]
    [Description("Enable monetization for HuggingFace models")]
    private async Task EnableMonetizationAsync()
    {
        // Without a key the command only sets a message and never enters the loading state.
        if (!HasApiKey)
        {
            StatusMessage = "Please add your HuggingFace API key in Settings first";
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Enabling monetization for your HuggingFace models...";

            _logger?.LogInformation("User requested to enable HuggingFace model monetization");

            // Keeps IsLoading set for about two seconds. Nothing is enabled here, and the final
            // message says so.
            await Task.Delay(2000); // Simulate processing

            StatusMessage = "Monetization workflow coming soon!";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error enabling HuggingFace monetization");
            StatusMessage = "Failed to enable monetization";
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion
}
