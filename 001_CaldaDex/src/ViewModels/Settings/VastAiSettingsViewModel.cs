/*
 * Connects the Vast.ai hosting provider to the shared provider settings screen, mirroring the
 * other API-key providers. On load, the saved API key is copied from the in-memory app settings
 * into ApiKey. When the base validate command gets a valid result, it calls SaveSettingsAsync,
 * which rebuilds a VastAiAppSettings from ApiKey and passes it to the provider to store. The class
 * also registers its MCP area under the parent settings area and can open the provider's sign-up
 * page in the system browser.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.App;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Storage;

namespace CaldaDex.ViewModels.Settings;

/// <summary>
/// ViewModel for Vast.ai hosting provider settings.
/// </summary>
public class VastAiSettingsViewModel : ProviderSettingsViewModelBase, IMcpControllable
{
    /// <inheritdoc />
    public string McpAreaId => "settings.vastai";

    /// <inheritdoc />
    public string McpDescription => "Vast.ai GPU cloud provider settings - configure API key for renting GPU instances for model deployment";

    /// <inheritdoc />
    public string? McpParentAreaId => "settings";

    /// <summary>
    /// Initializes a new instance of the VastAiSettingsViewModel class.
    /// </summary>
    public VastAiSettingsViewModel(
        IHostingProvider vastAiProvider,
        IAppSettingsService? appSettingsService = null,
        ILogger? logger = null)
        : base(vastAiProvider, appSettingsService, logger)
    {
        // By the time this check runs, the base constructor has already started LoadSettingsAsync.
        if (vastAiProvider is not VastAiHostingProvider)
        {
            throw new ArgumentException("Provider must be VastAi provider", nameof(vastAiProvider));
        }
    }

    /// <summary>
    /// Opens the Vast.ai registration page in the default browser.
    /// </summary>
    protected override async Task OpenRegistrationAsync()
    {
        try
        {
            // Direct Vast.ai registration URL
            var url = "https://cloud.vast.ai/?ref_id=YOUR_REFERRAL_ID";

            // Use platform-specific process start
            if (OperatingSystem.IsWindows())
            {
                // Windows opens the URL through the shell's default handler, Linux through
                // xdg-open and macOS through open; on other systems nothing is launched but the
                // info log below is still written.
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

            _logger?.LogInformation("Opened Vast.ai registration URL: {Url}", url);
            // This await completes at once, so the method never actually yields.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open Vast.ai registration URL");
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
            // Null here means no settings service was supplied, so the current ApiKey and status
            // text stay as they are.
            if (appSettings != null)
            {
                var vastAiSettings = appSettings.GetProviderSettings<VastAiAppSettings>();
                if (vastAiSettings != null)
                {
                    // A missing key leaves ApiKey empty with a blank status, while a saved key
                    // fills the field and shows the configured mark.
                    ApiKey = vastAiSettings.ApiKey ?? string.Empty;
                    ValidationMessage = string.IsNullOrEmpty(vastAiSettings.ApiKey) ? "" : "API key configured ✓";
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
            _logger?.LogError(ex, "Failed to load Vast.ai settings");
            ValidationMessage = "Error loading settings";
        }
    }

    /// <summary>
    /// Creates provider-specific settings from current ViewModel state.
    /// </summary>
    protected override IProviderAppSettings CreateProviderSettings()
    {
        // An empty ApiKey is turned into a null key, so saving an empty field produces no key
        // rather than an empty string.
        return new VastAiAppSettings
        {
            ApiKey = string.IsNullOrEmpty(ApiKey) ? null : ApiKey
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
            // This override always returns a new object, so the null check never skips the store
            // here.
            if (settings != null)
            {
                await _provider.StoreSettingsAsync(settings);
                _logger?.LogInformation("Vast.ai settings saved successfully");
            }
        }
        catch (Exception ex)
        {
            // Store failures are only logged; the validate command that called this does not see
            // them.
            _logger?.LogError(ex, "Failed to save Vast.ai settings");
        }
    }
}
