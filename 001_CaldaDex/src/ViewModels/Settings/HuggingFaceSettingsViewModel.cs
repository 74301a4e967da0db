/*
 * Connects the HuggingFace hosting provider to the shared provider settings screen. The base class
 * supplies ApiKey, ValidationMessage and the validate and clear commands, and this class adds
 * three steps: reading the saved token from app settings into ApiKey, building a
 * HuggingFaceAppSettings from ApiKey, and storing it through the provider. The base validate
 * command calls SaveSettingsAsync only after the provider reports the settings valid. The class
 * also exposes its MCP area under the parent settings area, and can open the service's sign-up
 * page in the system browser.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.App;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.HuggingFace;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Storage;

namespace CaldaDex.ViewModels.Settings;

/// <summary>
/// ViewModel for HuggingFace hosting provider settings.
/// </summary>
public class HuggingFaceSettingsViewModel : ProviderSettingsViewModelBase, IMcpControllable
{
    /// <inheritdoc />
    public string McpAreaId => "settings.huggingface";

    /// <inheritdoc />
    public string McpDescription => "HuggingFace Spaces hosting provider settings - configure API token for deploying models to HuggingFace Spaces";

    /// <inheritdoc />
    public string? McpParentAreaId => "settings";

    /// <summary>
    /// Initializes a new instance of the HuggingFaceSettingsViewModel class.
    /// </summary>
    public HuggingFaceSettingsViewModel(
        IHostingProvider huggingFaceProvider,
        IAppSettingsService? appSettingsService = null,
        ILogger? logger = null)
        : base(huggingFaceProvider, appSettingsService, logger)
    {
        // The base constructor has already run by this point, including its call that starts
        // LoadSettingsAsync, so this type check comes after loading has begun.
        if (huggingFaceProvider is not HuggingFaceHostingProvider)
        {
            throw new ArgumentException("Provider must be HuggingFace provider", nameof(huggingFaceProvider));
        }
    }

    /// <summary>
    /// Opens the HuggingFace registration page in the default browser.
    /// </summary>
    protected override async Task OpenRegistrationAsync()
    {
        try
        {
            var url = "https://huggingface.co/join";

            if (OperatingSystem.IsWindows())
            {
                // UseShellExecute lets Windows hand the URL to the default browser; Linux uses
                // xdg-open and macOS uses open, and on any other OS no process starts although the
                // log line below still runs.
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

            _logger?.LogInformation("Opened HuggingFace registration URL: {Url}", url);
            // Awaiting an already completed task does not yield, so the whole method runs
            // synchronously.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open HuggingFace registration URL");
        }
    }

    /// <summary>
    /// Loads settings from storage.
    /// </summary>
    protected override async Task LoadSettingsAsync()
    {
        try
        {
            var appSettings = await LoadAppSettingsAsync();
            // A null result means no settings service was supplied, and ApiKey and
            // ValidationMessage keep their current values.
            if (appSettings != null)
            {
                var hfSettings = appSettings.GetProviderSettings<HuggingFaceAppSettings>();
                if (hfSettings != null)
                {
                    // A stored null token becomes an empty ApiKey with no status text; a token
                    // such as "hf_x" fills ApiKey and shows the configured mark.
                    ApiKey = hfSettings.ApiToken ?? string.Empty;
                    ValidationMessage = string.IsNullOrEmpty(hfSettings.ApiToken) ? "" : "API token configured ✓";
                }
                else
                {
                    ApiKey = string.Empty;
                    ValidationMessage = "";
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load HuggingFace settings");
            ValidationMessage = "Error loading settings";
        }
    }

    /// <summary>
    /// Creates provider-specific settings from current ViewModel state.
    /// </summary>
    protected override IProviderAppSettings CreateProviderSettings()
    {
        // An empty ApiKey is stored as a null token, so clearing the field and saving produces no
        // token rather than an empty string.
        return new HuggingFaceAppSettings
        {
            ApiToken = string.IsNullOrEmpty(ApiKey) ? null : ApiKey
        };
    }

    /// <summary>
    /// Saves settings when credentials are validated.
    /// </summary>
    protected override async Task SaveSettingsAsync()
    {
        try
        {
            var settings = CreateProviderSettings();
            if (settings != null)
            {
                await _provider.StoreSettingsAsync(settings);
                _logger?.LogInformation("HuggingFace settings saved successfully");
            }
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown, so the validate command that called this still
            // carries on.
            _logger?.LogError(ex, "Failed to save HuggingFace settings");
        }
    }
}
