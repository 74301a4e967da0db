/*
 * Checks a fixed Velopack feed for a newer release and downloads it if one exists. Each stage is
 * reported through IStatusService: checking, download progress, ready, or failure. The method only
 * downloads; the final status message tells the user the update will install on the next launch.
 * Every exception is caught and turned into a warning status, so callers never see a failure.
 */
using CaldaDex.Services.Status;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Velopack;

namespace CaldaDex.Services.Updates
{
    /// <summary>
    /// Service for checking and applying application updates via Velopack
    /// </summary>
    public class UpdateService : IUpdateService
    {
        private const string UpdateUrl = "https://downloads.example/desktop/updates";
        
        private readonly IStatusService _statusService;
        private readonly ILogger<UpdateService>? _logger;

        public UpdateService(IStatusService statusService, ILogger<UpdateService>? logger = null)
        {
            // Fails at construction, since every path of CheckForUpdatesAsync writes to the status
            // service.
            _statusService = statusService ?? throw new ArgumentNullException(nameof(statusService));
            _logger = logger;
        }

        public async Task CheckForUpdatesAsync()
        {
            try
            {
                _logger?.LogInformation("Checking for application updates from {UpdateUrl}", UpdateUrl);
                _statusService.SetStatus("Checking for updates...", StatusType.Info);

                // A new UpdateManager is created on each check rather than kept between calls.
                var updateManager = new UpdateManager(UpdateUrl);
                
                // Check if running from Velopack installation
                if (!updateManager.IsInstalled)
                {
                    // A run outside a Velopack install gets no check at all. The "checking" status
                    // set just above is cleared again.
                    _logger?.LogInformation("Application is not running from Velopack installation, skipping update check");
                    _statusService.ClearStatus();
                    return;
                }

                // Check for updates
                var newVersion = await updateManager.CheckForUpdatesAsync();
                
                // A null result means the feed has no newer release than the installed one.
                if (newVersion == null)
                {
                    _logger?.LogInformation("No updates available");
                    _statusService.ClearStatus();
                    return;
                }

                _logger?.LogInformation("Update available: version {Version}", newVersion.TargetFullRelease?.Version);
                _statusService.SetStatus($"Downloading update (v{newVersion.TargetFullRelease?.Version})...", StatusType.Info);

                // Download the update
                await updateManager.DownloadUpdatesAsync(newVersion, progress =>
                {
                    // The callback writes to the main status task directly, turning off its
                    // indeterminate mode and showing the percent, for example "Downloading update:
                    // 40%".
                    _statusService.MainStatusTask.Description = $"Downloading update: {progress}%";
                    _statusService.MainStatusTask.ProgressPercentage = progress;
                    _statusService.MainStatusTask.IsIndeterminate = false;
                });

                _logger?.LogInformation("Update downloaded successfully, will install on next app launch");
                _statusService.SetStatus($"Update ready (v{newVersion.TargetFullRelease?.Version}) - will install on next launch", StatusType.Success);
            }
            catch (Exception ex)
            {
                // This covers failures from any step, including the check and the download. The
                // warning replaces whatever progress status was showing.
                _logger?.LogWarning(ex, "Failed to check for updates");
                _statusService.SetStatus("Update check failed", StatusType.Warning);
                // Don't throw - update checks should never break the app
            }
        }
    }
}
