/*
 * Holds the displayed and editable state of one control-plane cluster and turns user commands into
 * calls on the control-plane API service, copying the results back into observable properties.
 * Derived flags such as CanAddWorker and CanPublishSnapshot are recomputed through change
 * notifications declared on the fields they read; flags that read the Workers collection are
 * raised by hand after each rebuild. RefreshStatusAsync and RefreshSnapshotStatusAsync are public
 * entry points that reload server state, while the worker list is first loaded lazily when the
 * card is expanded. Changes to the autoscale limits are merged by a one-shot 1.5-second timer into
 * one save. Each method that calls the service returns early when no service was supplied.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CaldaDex.Models.ControlPlane;
using CaldaDex.Services.ControlPlane;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Timer = System.Timers.Timer;

namespace CaldaDex.ViewModels;

public partial class ClusterDetailViewModel : ObservableObject
{
    [ObservableProperty] private string _tenantId = "";
    [ObservableProperty] private string _subdomain = "";

    /// <summary>
    /// Holds only "Manual" or "AutoScale". Changing it refreshes the mode flags and the badge, and
    /// makes AddWorkerCommand query CanAddWorker again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualMode))]
    [NotifyPropertyChangedFor(nameof(IsAutoScaleMode))]
    [NotifyPropertyChangedFor(nameof(ScalingModeBadge))]
    [NotifyPropertyChangedFor(nameof(CanAddWorker))]
    [NotifyCanExecuteChangedFor(nameof(AddWorkerCommand))]
    private string _scalingMode = "Manual";

    /// <summary>
    /// Set both from the worker list and from the cluster status response, so it shows whichever
    /// was loaded last.
    /// </summary>
    [ObservableProperty] private int _workerCount;
    [ObservableProperty] private int _readyWorkerCount;

    /// <summary>
    /// Gates adding workers and publishing snapshots; when false, StatusText shows "Inactive"
    /// instead of the counts.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddWorker))]
    [NotifyPropertyChangedFor(nameof(CanPublishSnapshot))]
    [NotifyCanExecuteChangedFor(nameof(AddWorkerCommand))]
    [NotifyCanExecuteChangedFor(nameof(PublishSnapshotCommand))]
    private bool _isActive;

    /// <summary>
    /// These four autoscale limits each restart the debounce timer through their On…Changed partial
    /// methods.
    /// </summary>
    [ObservableProperty] private int _minInstances;
    [ObservableProperty] private int _maxInstances = 3;
    [ObservableProperty] private int _idleTimeoutMinutes = 10;
    [ObservableProperty] private int _maxLoad = 5;
    /// <summary>
    /// Replaced in the constructor with "Max Load (name)" when the cluster reports a load unit
    /// name.
    /// </summary>
    [ObservableProperty] private string _loadUnitLabel = "busy GPUs";
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isLoadingWorkers;
    [ObservableProperty] private bool _isPublishingSnapshot;
    [ObservableProperty] private string? _publishSnapshotStatus;
    /// <summary>
    /// Human-readable text shown to the user; SnapshotState below is the value the code compares.
    /// </summary>
    [ObservableProperty] private string _snapshotStatus = "No snapshot";

    /// <summary>
    /// Compared against "uploading", "completed" and "failed"; any other value counts as no
    /// snapshot. A worker can be added only while this is "completed".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSnapshotUploading))]
    [NotifyPropertyChangedFor(nameof(IsSnapshotCompleted))]
    [NotifyPropertyChangedFor(nameof(IsSnapshotFailed))]
    [NotifyPropertyChangedFor(nameof(CanAddWorker))]
    [NotifyPropertyChangedFor(nameof(CanPublishSnapshot))]
    [NotifyCanExecuteChangedFor(nameof(AddWorkerCommand))]
    [NotifyCanExecuteChangedFor(nameof(PublishSnapshotCommand))]
    private string _snapshotState = "none";

    /// <summary>
    /// Set from the status response; the value "Publishing" blocks adding workers, publishing
    /// snapshots and editing criteria.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddWorker))]
    [NotifyPropertyChangedFor(nameof(CanPublishSnapshot))]
    [NotifyPropertyChangedFor(nameof(CanEditCriteria))]
    [NotifyCanExecuteChangedFor(nameof(AddWorkerCommand))]
    [NotifyCanExecuteChangedFor(nameof(PublishSnapshotCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditCriteriaCommand))]
    private string _clusterState = "Unconfigured";

    [ObservableProperty] private bool _isEditingCriteria;

    /// <summary>
    /// Holds the status response's managed instances except those whose WorkerId matches a worker
    /// already in Workers.
    /// </summary>
    public ObservableCollection<ManagedInstanceDto> ManagedInstances { get; } = [];
    /// <summary>
    /// Rebuilt from scratch on each load or refresh rather than merged item by item.
    /// </summary>
    public ObservableCollection<ClusterWorkerViewModel> Workers { get; } = [];

    // ── Marketplace publishing state ──
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveMarketplace))]
    [NotifyCanExecuteChangedFor(nameof(SaveMarketplaceCommand))]
    private bool _publishToMarketplace;

    /// <summary>
    /// Must be non-blank for a save only while PublishToMarketplace is on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveMarketplace))]
    [NotifyCanExecuteChangedFor(nameof(SaveMarketplaceCommand))]
    private string _marketplaceName = "";

    [ObservableProperty] private string _marketplaceDescription = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveMarketplace))]
    [NotifyCanExecuteChangedFor(nameof(SaveMarketplaceCommand))]
    private bool _isSavingMarketplace;

    [ObservableProperty] private string? _marketplaceSaveStatus;

    public Controls.SearchCriteriaFilterViewModel CriteriaFilter { get; } = new();

    /// <summary>
    /// Null only when the parameterless constructor is used.
    /// </summary>
    private readonly ControlPlaneApiService? _cpService;

    // Debounced autoscale-config save (1.5s idle timeout after last slider change)
    private readonly Timer _autoscaleDebounce;
    /// <summary>
    /// While true, the autoscale change handlers do not restart the timer, so values copied from
    /// the server are not sent back.
    /// </summary>
    private bool _suppressAutoscaleSave;

    /// <summary>
    /// Leaves the service and the timer null; commands then do nothing, and RaiseAutoscaleDebounce
    /// checks for the null timer.
    /// </summary>
    public ClusterDetailViewModel()
    {
    }

    public ClusterDetailViewModel(ClusterDto cluster, ControlPlaneApiService cpService)
    {
        _cpService = cpService;
        TenantId = cluster.TenantId;
        Subdomain = cluster.TenantId;
        // The server's numeric mode 1 maps to "AutoScale"; every other value maps to "Manual".
        ScalingMode = cluster.ScalingMode == 1 ? "AutoScale" : "Manual";
        IsActive = cluster.IsActive;

        // Populate autoscale settings without firing debounced save on initial load
        if (cluster.AutoscaleConfig != null)
        {
            // The flag is raised around the four assignments and cleared straight after, so later
            // edits from the UI do trigger saves.
            _suppressAutoscaleSave = true;
            MinInstances = cluster.AutoscaleConfig.MinInstances;
            MaxInstances = cluster.AutoscaleConfig.MaxInstances;
            IdleTimeoutMinutes = cluster.AutoscaleConfig.IdleTimeoutMinutes;
            MaxLoad = cluster.AutoscaleConfig.MaxLoad;
            _suppressAutoscaleSave = false;
        }

        if (cluster.LoadUnitName != null)
            LoadUnitLabel = $"Max Load ({cluster.LoadUnitName})";

        if (cluster.SearchCriteria != null)
            CriteriaFilter.FromClusterSearchCriteriaDto(cluster.SearchCriteria);

        // Populate marketplace state
        _publishToMarketplace = cluster.PublishToMarketplace;
        // Assigning backing fields rather than properties raises no change notifications while the
        // object is still being built.
        _marketplaceName = cluster.MarketplaceName ?? "";
        _marketplaceDescription = cluster.MarketplaceDescription ?? "";

        // Created after the autoscale values are set, so during construction
        // RaiseAutoscaleDebounce would also find it null and return early.
        _autoscaleDebounce = new Timer(1500) { AutoReset = false };
        // Elapsed is raised on a thread-pool thread, so the save runs off the UI thread and reads
        // the four settings at the moment the timer fires. With AutoReset off it fires once per
        // restart, and the async lambda is async void, so an exception thrown by the save is
        // caught here and the values already shown are kept.
        _autoscaleDebounce.Elapsed += async (_, _) =>
        {
            try { await SaveAutoscaleConfigAsync().ConfigureAwait(false); }
            catch { /* keep current state on error */ }
        };
    }

    [RelayCommand]
    private void ToggleExpanded()
    {
        IsExpanded = !IsExpanded;
    }

    /// <summary>
    /// Loads only on an expand that finds the list empty; collapsing and expanding again reuses the
    /// loaded workers.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        if (value && Workers.Count == 0)
            _ = LoadWorkersAsync();
    }

    [RelayCommand]
    private async Task LoadWorkersAsync()
    {
        if (_cpService == null) return;
        IsLoadingWorkers = true;
        try
        {
            // The list is cleared only after the response arrives, so if the call throws, the old
            // workers remain shown and finally still resets the loading flag.
            var workers = await _cpService.GetClusterWorkersAsync(TenantId);
            Workers.Clear();
            foreach (var worker in workers)
            {
                Workers.Add(new ClusterWorkerViewModel(worker));
            }
            // StatusText and CanPublishSnapshot read the collection rather than a generated
            // property, so their notifications and the command's CanExecute are raised here by
            // hand.
            WorkerCount = Workers.Count;
            ReadyWorkerCount = Workers.Count(w => w.TlsReady);
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(CanPublishSnapshot));
            PublishSnapshotCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            IsLoadingWorkers = false;
        }
    }

    [RelayCommand]
    private async Task DestroyWorkerAsync(ClusterWorkerViewModel? worker)
    {
        if (worker == null || _cpService == null) return;
        // The worker is removed locally only when the service reports success; otherwise the list
        // and counts are left unchanged.
        var success = await _cpService.DestroyWorkerAsync(TenantId, worker.WorkerId);
        if (success)
        {
            Workers.Remove(worker);
            WorkerCount = Workers.Count;
            ReadyWorkerCount = Workers.Count(w => w.TlsReady);
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(CanPublishSnapshot));
            PublishSnapshotCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// For example Manual mode, active, ClusterState "Ready" and SnapshotState "completed" give
    /// true; the same cluster with SnapshotState "uploading" gives false.
    /// </summary>
    public bool CanAddWorker
        => IsManualMode && IsActive && ClusterState != "Publishing"
           && SnapshotState == "completed";

    [RelayCommand(CanExecute = nameof(CanAddWorker))]
    private async Task AddWorkerAsync()
    {
        if (_cpService == null) return;
        // On success the card expands and a full status refresh rebuilds Workers, so the new
        // worker appears without a separate load.
        var success = await _cpService.AddWorkerAsync(TenantId);
        if (success)
        {
            // Expand to show the new worker
            IsExpanded = true;
            // Refresh status to get the new worker
            await RefreshStatusAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanPublishSnapshot))]
    private async Task PublishSnapshotAsync()
    {
        if (_cpService == null) return;

        // Must have a cluster worker with a known IP
        var worker = Workers.FirstOrDefault(w => !string.IsNullOrEmpty(w.Ip));
        // Publishing uses the first worker in list order that has a non-empty IP.
        if (worker == null) return;

        // CanPublishSnapshot reads IsPublishingSnapshot, which declares no can-execute
        // notification, so the command is notified by hand here and again in finally.
        IsPublishingSnapshot = true;
        PublishSnapshotStatus = "Starting snapshot publish...";
        PublishSnapshotCommand.NotifyCanExecuteChanged();

        try
        {
            // The host port mapped to container port 22, else the first mapped port in the high
            // range; 22 when no mappings are recorded.
            int snapshotPort = worker.PortMappings is { } ports && ports.TryGetValue("22", out var sshPort)
                ? sshPort
                : worker.PortMappings?.Values.FirstOrDefault(p => p > 20000 && p < 70000) ?? 22;
            // With mappings {"22": 32022} the port above is 32022; with {"8080": 31000} it is
            // 31000. The middle item of the returned tuple is not used.
            var (success, _, uploadError) = await _cpService.PublishSnapshotAsync(
                TenantId, worker.WorkerId, worker.Ip!, snapshotPort);

            if (success)
            {
                PublishSnapshotStatus = "Publish started — uploading in the background";
                // Set locally before any poll confirms it, which at once makes CanAddWorker false
                // and shows the uploading state.
                SnapshotState = "uploading";
                SnapshotStatus = "Publishing snapshot...";
            }
            else
            {
                PublishSnapshotStatus = $"Publish failed: {uploadError}";
            }
        }
        catch (Exception ex)
        {
            PublishSnapshotStatus = $"Publish failed: {ex.Message}";
        }
        finally
        {
            IsPublishingSnapshot = false;
            PublishSnapshotCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Meant for polling: cancellation from ct is rethrown so the caller's loop can stop, while
    /// other errors and a null response leave the current state as it is.
    /// </summary>
    public async Task RefreshSnapshotStatusAsync(CancellationToken ct = default)
    {
        if (_cpService is null)
            return;

        try
        {
            var status = await _cpService.GetSnapshotStatusAsync(TenantId, ct);
            if (status is null)
                return;

            SnapshotState = status.State;
            // Detailed progress text needs a positive total, some bytes already sent and a start
            // time; an upload missing any of these shows the generic text.
            SnapshotStatus = status.State switch
            {
                "uploading" when status.TotalBytes > 0 && status.BytesUploaded > 0 && status.StartedAt.HasValue =>
                    FormatUploadProgress(status),
                "uploading" => "Publishing snapshot...",
                "completed" => "Snapshot published",
                "failed" when !string.IsNullOrEmpty(status.ErrorMessage) => $"Publish failed: {status.ErrorMessage}",
                "failed" => "Publish failed",
                _ => "No snapshot"
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Keep current state on error
        }
    }

    [RelayCommand]
    private async Task ToggleScalingModeAsync()
    {
        if (_cpService == null) return;
        // The request sends the opposite of the current mode: Manual sends 1 and AutoScale sends
        // 0.
        var newMode = IsManualMode ? 1 : 0; // Toggle between Manual(0) and AutoScale(1)
        var success = await _cpService.UpdateScalingModeAsync(TenantId, newMode);
        if (success)
        {
            // Updated only after the server accepts the change. This call sends the mode alone,
            // without the autoscale limits.
            ScalingMode = newMode == 1 ? "AutoScale" : "Manual";
        }
    }

    public string Url => $"https://{TenantId}.tenants.example";

    public string ScalingModeBadge => ScalingMode == "AutoScale" ? "Auto" : "Manual";

    /// <summary>
    /// For example an active cluster with 2 of 3 workers TLS-ready shows "2/3 ready".
    /// </summary>
    public string StatusText => IsActive ? $"{ReadyWorkerCount}/{WorkerCount} ready" : "Inactive";

    public bool IsManualMode => ScalingMode == "Manual";

    /// <summary>
    /// Depends on the Workers collection, which raises no property notification of its own, so
    /// every method that rebuilds Workers raises this one by hand.
    /// </summary>
    public bool CanPublishSnapshot
        => IsActive
           && !IsPublishingSnapshot
           && ClusterState != "Publishing"
           && Workers.Any(w => !string.IsNullOrEmpty(w.Ip));

    public bool CanEditCriteria => ClusterState != "Publishing";

    public bool IsSnapshotUploading => SnapshotState == "uploading";

    public bool IsSnapshotCompleted => SnapshotState == "completed";

    public bool IsSnapshotFailed => SnapshotState == "failed";

    [RelayCommand(CanExecute = nameof(CanEditCriteria))]
    private void EditCriteria() => IsEditingCriteria = true;

    [RelayCommand]
    private async Task SaveCriteriaAsync()
    {
        if (_cpService == null) return;
        // The editor stays open when the update fails, so the user's filter values are not lost.
        var dto = CriteriaFilter.ToClusterSearchCriteriaDto();
        bool success = await _cpService.UpdateClusterCriteriaAsync(TenantId, dto);
        if (success) IsEditingCriteria = false;
    }

    [RelayCommand]
    private void CancelEditCriteria() => IsEditingCriteria = false;

    // ── Delete flow ──
    public event Action<ClusterDetailViewModel>? ClusterDeleted;

    /// <summary>
    /// Arms the two-step delete; the first DeleteCluster call sets it and the second performs the
    /// delete.
    /// </summary>
    [ObservableProperty] private bool _isConfirmingDelete;

    [RelayCommand]
    private async Task DeleteClusterAsync()
    {
        if (_cpService == null) return;

        if (!IsConfirmingDelete)
        {
            IsConfirmingDelete = true;
            return;
        }

        // Cleared before the request, so after a failed delete the user has to confirm again.
        IsConfirmingDelete = false;
        bool success = await _cpService.DeleteClusterAsync(TenantId);
        // The owner is expected to handle this event by removing this cluster from its list;
        // nothing is raised on failure.
        if (success)
            ClusterDeleted?.Invoke(this);
    }

    [RelayCommand]
    private void CancelDelete() => IsConfirmingDelete = false;

    // ── Configure flow ──
    /// <summary>Raised when the user asks to configure this cluster.</summary>
    public event Action<ClusterDetailViewModel>? ConfigureRequested;

    [RelayCommand]
    private void ConfigureCluster()
    {
        ConfigureRequested?.Invoke(this);
    }

    public bool IsAutoScaleMode => ScalingMode == "AutoScale";

    // Auto-save autoscale config debounced (1.5s after last setting change)
    partial void OnMinInstancesChanged(int value) => RaiseAutoscaleDebounce();
    partial void OnMaxInstancesChanged(int value) => RaiseAutoscaleDebounce();
    partial void OnIdleTimeoutMinutesChanged(int value) => RaiseAutoscaleDebounce();
    partial void OnMaxLoadChanged(int value) => RaiseAutoscaleDebounce();

    /// <summary>
    /// Each change pushes the save 1.5 s further out. For example edits at 0, 1.0 and 2.0 s lead to
    /// a single save at about 3.5 s, carrying the values read at that moment.
    /// </summary>
    private void RaiseAutoscaleDebounce()
    {
        if (_suppressAutoscaleSave || _autoscaleDebounce == null) return;
        _autoscaleDebounce.Stop();
        _autoscaleDebounce.Start();
    }

    private async Task SaveAutoscaleConfigAsync()
    {
        // Reached only from the timer's Elapsed handler, so the property reads below run on a
        // thread-pool thread.
        if (_cpService == null) return;
        // The current mode is sent with the limits, so a save that fires after a switch back to
        // Manual keeps the cluster in Manual.
        await _cpService.UpdateScalingModeAsync(TenantId, IsAutoScaleMode ? 1 : 0,
            MinInstances, MaxInstances, IdleTimeoutMinutes, MaxLoad);
    }

    [RelayCommand(CanExecute = nameof(CanSaveMarketplace))]
    private async Task SaveMarketplaceAsync()
    {
        if (_cpService == null) return;
        // Setting this makes CanSaveMarketplace false, which disables the command until finally
        // clears it.
        IsSavingMarketplace = true;
        MarketplaceSaveStatus = "Saving marketplace settings...";
        try
        {
            // Name and description are sent only when publishing; unpublishing sends nulls for
            // both.
            bool success = await _cpService.UpdateMarketplaceAsync(
                TenantId,
                PublishToMarketplace,
                PublishToMarketplace ? MarketplaceName : null,
                PublishToMarketplace ? MarketplaceDescription : null);

            MarketplaceSaveStatus = success
                ? (PublishToMarketplace ? "Published to marketplace" : "Removed from marketplace")
                : "Failed to save marketplace settings";
        }
        catch (Exception ex)
        {
            MarketplaceSaveStatus = $"Failed: {ex.Message}";
        }
        finally
        {
            IsSavingMarketplace = false;
        }
    }

    /// <summary>
    /// For example publishing with a blank name gives false, while unpublishing with a blank name
    /// gives true as long as no save is running.
    /// </summary>
    public bool CanSaveMarketplace =>
        !IsSavingMarketplace && (!PublishToMarketplace || !string.IsNullOrWhiteSpace(MarketplaceName));

    /// <summary>
    /// Fetches fresh cluster status from the control plane.
    /// Updates the sidebar card (State, Workers, Snapshot) and detail tab (Managed Instances).
    /// </summary>
    public async Task RefreshStatusAsync(CancellationToken ct = default)
    {
        if (_cpService == null) return;
        try
        {
            // A null response leaves every property as it was.
            var status = await _cpService.GetClusterStatusAsync(TenantId, ct);
            if (status == null) return;

            // ── Update display properties (sidebar card + detail) ──
            ClusterState = status.State;
            // These counts come from the status response and are not recomputed from the worker
            // list fetched below.
            WorkerCount = status.WorkerCount;
            ReadyWorkerCount = status.ReadyWorkerCount;
            SnapshotState = status.SnapshotState;
            // "uploading" keeps the previous text, which may hold a progress line set by
            // RefreshSnapshotStatusAsync.
            SnapshotStatus = status.SnapshotState switch
            {
                "completed" => "Snapshot published",
                "failed" => "Publish failed",
                "uploading" => SnapshotStatus, // preserve existing progress string
                _ => "No snapshot",
            };

            // ── Sync workers list ──
            var workerDtos = await _cpService.GetClusterWorkersAsync(TenantId, ct);
            // Rebuilt only after both requests succeed; if the worker request throws, the status
            // fields above stay updated but the old worker list remains.
            Workers.Clear();
            foreach (var w in workerDtos) Workers.Add(new ClusterWorkerViewModel(w));

            // ── Update managed instances (filter out registered workers) ──
            var registeredWorkerIds = Workers.Select(w => w.WorkerId).ToHashSet();
            // Instances with no WorkerId are always kept; those tied to a listed worker are left
            // out so they are not shown twice.
            ManagedInstances.Clear();
            foreach (var mi in status.ManagedInstances.Where(m => m.WorkerId == null || !registeredWorkerIds.Contains(m.WorkerId)))
                ManagedInstances.Add(mi);

            // ── Notify computed properties and commands ──
            OnPropertyChanged(nameof(StatusText));
            // CanPublishSnapshot and StatusText are raised here because the rebuilt collection and
            // the set counts do not raise them themselves.
            OnPropertyChanged(nameof(CanPublishSnapshot));
            PublishSnapshotCommand.NotifyCanExecuteChanged();

        }
        catch (OperationCanceledException) { throw; }
        catch { /* keep current state on error */ }
    }

    private static string FormatUploadProgress(SnapshotStatusDto status)
    {
        // StartedAt is known to be set, because the only caller reaches this method only when
        // StartedAt.HasValue holds.
        var elapsed = DateTimeOffset.UtcNow - status.StartedAt!.Value;
        var secs = elapsed.TotalSeconds;
        // For example 512 MiB sent in 256 s gives 2,097,152 bytes/s; with 1 GiB in total, 256 s
        // remain and the ETA reads "4m 16s".
        double rate = secs > 0 ? (double)status.BytesUploaded / secs : 0;
        double remaining = rate > 0 ? (status.TotalBytes - status.BytesUploaded) / rate : 0;
        string eta = remaining > 3600 ? $"{remaining / 3600:F0}h {remaining % 3600 / 60:F0}m" :
                     remaining > 60 ? $"{remaining / 60:F0}m {remaining % 60:F0}s" :
                     $"{remaining:F0}s";
        // Divided by 2^20, so the "MB/s" shown is MiB per second: 2.0 in the example above.
        double rateMB = rate / 1_048_576d;
        return $"Publishing: {FormatBytes(status.BytesUploaded)}/{FormatBytes(status.TotalBytes)} " +
               $"({status.FilesUploaded}/{status.TotalFiles} files) \u2014 {rateMB:F1} MB/s, ETA {eta}";
    }

    /// <summary>
    /// Picks the largest binary unit not above the value: 1,572,864 gives "1.5 MiB" and 1023 gives
    /// "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):F1} GiB" :
        bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):F1} MiB" :
        bytes >= 1L << 10 ? $"{bytes / (double)(1L << 10):F1} KiB" :
        $"{bytes} B";
}
