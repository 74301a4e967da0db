/*
 * Holds the Docker hosting provider's settings as bindable properties, editable from the UI or
 * over MCP, and keeps them in sync with stored app settings. LoadSettingsAsync copies the stored
 * DockerAppSettings into the properties. CreateProviderSettings turns the current properties back
 * into a DockerAppSettings snapshot, and that snapshot is the only thing that validation and
 * saving pass to the provider. Changing IsEnabled saves at once, validating saves only when the
 * provider accepts the settings, and switching between local and remote clears the status message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.CodeDom.Compiler;
using CaldaDex.Services;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.Docker;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Models.App;
using CaldaDex.Services.Storage;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Settings;

/// <summary>
/// ViewModel for Docker hosting provider settings.
/// Supports both local (Docker Desktop) and remote (cloud/custom) endpoints.
/// Primary for local development environments, secondary for cloud hosting.
/// </summary>
[McpServerToolType]
public partial class DockerSettingsViewModel : ProviderSettingsViewModelBase, IMcpControllable
{
    /// <summary>
    /// The same instance handed to the base constructor, narrowed to the concrete Docker type by
    /// the constructor's type check.
    /// </summary>
    private readonly DockerHostingProvider _dockerProvider;
    
    #region IMcpControllable Implementation

    /// <inheritdoc />
    public string McpAreaId => "settings.docker";
    
    /// <inheritdoc />
    public string McpDescription => "Docker hosting provider settings - configure local Docker Desktop or remote Docker daemon connection";
    
    /// <inheritdoc />
    public string McpParentAreaId => "settings";

    #endregion
    
    /// <summary>
    /// Every change runs OnIsEnabledChanged, which saves a snapshot of all four properties, not
    /// just this one.
    /// </summary>
    [ObservableProperty]
    [McpEditable("is_enabled", Description = "Enable or disable Docker as a hosting provider")]
    private bool _isEnabled;

    [ObservableProperty]
    [McpEditable("is_remote", Description = "Use remote Docker daemon instead of local Docker Desktop")]
    private bool _isRemote;

    /// <summary>
    /// Goes into the saved settings only while IsRemote is true; in local mode the snapshot stores
    /// null instead.
    /// </summary>
    [ObservableProperty]
    [McpEditable("remote_host", Description = "Remote Docker daemon hostname or IP address")]
    private string _remoteHost = string.Empty;

    /// <summary>
    /// 2376 stays in place until a load overwrites it, and the port is saved in both local and
    /// remote mode.
    /// </summary>
    [ObservableProperty]
    [McpEditable("remote_port", Description = "Remote Docker daemon port (default: 2376)")]
    private int _remotePort = 2376;

    /// <summary>
    /// Accepts the general provider interface but throws ArgumentException for any provider that is
    /// not a DockerHostingProvider; the base constructor has already run by the time this check
    /// fails.
    /// </summary>
    public DockerSettingsViewModel(IHostingProvider dockerProvider, IAppSettingsService? appSettingsService = null, Microsoft.Extensions.Logging.ILogger? logger = null) 
        : base(dockerProvider, appSettingsService, logger)
    {
        if (dockerProvider is not DockerHostingProvider dockerHostingProvider)
        {
            throw new ArgumentException("Provider must be Docker provider", nameof(dockerProvider));
        }
        _dockerProvider = dockerHostingProvider;
    }

    protected override Task OpenRegistrationAsync()
    {
        // Docker Desktop is the local registration method
        return Task.CompletedTask;
    }

    /// <summary>
    /// If there are no app settings or no Docker entry, the properties keep their current values
    /// and the status message is left unchanged.
    /// </summary>
    protected override async Task LoadSettingsAsync()
    {
        try
        {
            var appSettings = await LoadAppSettingsAsync();

            if (appSettings != null)
            {
                var dockerSettings = appSettings.GetProviderSettings<DockerAppSettings>();
                if (dockerSettings != null)
                {
                    IsRemote = dockerSettings.EndpointType == DockerEndpointType.Remote;
                    // A stored null host becomes an empty string, so the bound property never
                    // holds null.
                    RemoteHost = dockerSettings.RemoteHost ?? string.Empty;
                    RemotePort = dockerSettings.RemotePort;
                    // Set last: its change hook saves, and must save the loaded endpoint.
                    IsEnabled = dockerSettings.IsEnabled;

                    if (dockerSettings.IsEnabled)
                    {
                        // For example, remote host "build01" on port 2376 shows "Remote:
                        // build01:2376".
                        ValidationMessage = IsRemote 
                            ? $"Remote: {RemoteHost}:{RemotePort}" 
                            : "Local Docker configured";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load Docker settings");
            ValidationMessage = "Error loading settings";
        }
    }

    [RelayCommand]
    [System.ComponentModel.Description("Test and validate the Docker connection")]
    private async Task ValidateConnectionAsync()
    {
        try
        {
            IsValidating = true;
            ValidationMessage = "Testing connection...";

            // The snapshot built here reflects the current, possibly unsaved, edits.
            var settings = CreateProviderSettings();
            if (settings == null)
            {
                ValidationMessage = "Failed to create settings";
                return;
            }

            // Validate settings
            var result = await _provider.ValidateSettingsAsync(settings);
            // The provider's message is shown whether or not the settings passed.
            ValidationMessage = result.Message;

            // Save settings if validated
            if (result.IsValid)
            {
                // Only settings that passed validation are persisted; a failed check leaves the
                // stored settings as they were.
                await SaveSettingsAsync();
                _logger?.LogInformation("Docker connection validated and settings stored");
            }
        }
        catch (Exception ex)
        {
            ValidationMessage = $"Validation failed: {ex.Message}";
            _logger?.LogError(ex, "Failed to validate Docker connection");
        }
        finally
        {
            // Runs on the early return and on exceptions as well, so the busy flag is always
            // cleared.
            IsValidating = false;
        }
    }

    protected override IProviderAppSettings? CreateProviderSettings()
    {
        // Example: IsRemote false with RemoteHost "x" and port 2376 gives EndpointType Local,
        // RemoteHost null and RemotePort 2376.
        return new DockerAppSettings
        {
            IsEnabled = IsEnabled,
            EndpointType = IsRemote ? DockerEndpointType.Remote : DockerEndpointType.Local,
            RemoteHost = IsRemote ? RemoteHost : null,
            RemotePort = RemotePort
        };
    }

    protected override async Task SaveSettingsAsync()
    {
        // Exceptions are logged and swallowed, with no status message, so callers that discard the
        // task never see it fault.
        try
        {
            var settings = CreateProviderSettings();
            if (settings != null)
            {
                // Store in app settings
                await _provider.StoreSettingsAsync(settings);
                _logger?.LogInformation("Docker settings saved");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save Docker settings");
        }
    }

    partial void OnIsEnabledChanged(bool value)
    {
        // Fire-and-forget save. SaveSettingsAsync catches its own errors, so the discarded task
        // does not surface exceptions.
        _ = SaveSettingsAsync();
    }

    /// <summary>
    /// Does not save; a new endpoint mode is persisted only by a successful validation or by the
    /// next IsEnabled change.
    /// </summary>
    partial void OnIsRemoteChanged(bool value)
    {
        // Clear validation message when switching modes
        ValidationMessage = string.Empty;
    }
}
