/*
 * Keeps an observable list of per-tenant cluster view-models in step with the control-plane
 * service. It loads the list in full on activation or refresh, and re-syncs it every 15 seconds
 * while the view is active. A full load clears and rebuilds the list, fetching worker counts,
 * status and snapshot status for each cluster. The poll updates known clusters in place, adds new
 * ones and drops ones no longer returned. Both paths share one semaphore, so whichever arrives
 * second skips its run rather than waiting, and an authentication-required event from the service
 * sets the token-expired flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.ControlPlane;
using CaldaDex.Services;
using CaldaDex.Services.ControlPlane;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels;

/// <summary>
/// Instance clusters — list of per-instance clusters with worker details.
/// </summary>
public partial class ClustersViewModel : ViewModelBase, IRefreshable, IDisposable
{
    private readonly ControlPlaneApiService? _cpService;
    private readonly IStatusService? _statusService;
    private readonly INavigationService? _navigationService;
    private readonly ISecureStorage? _secureStorage;
    private readonly ILogger<ClustersViewModel>? _logger;

    /// <summary>
    /// Set by StartPolling and cleared by StopPolling; it is null whenever no poll loop is running.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private bool _isViewActive;
    private bool _disposed;

    public override string PageName => "Clusters";
    public override string PageDescription => "Instance clusters and scaling";

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _hasClusters;
    [ObservableProperty] private bool _isTokenExpired;
    [ObservableProperty] private string? _tokenExpiredMessage;

    public ObservableCollection<ClusterDetailViewModel> Clusters { get; } = new();

    /// <summary>
    /// With this constructor every service field stays null, and the load, refresh, configure and
    /// dispose paths check for null and do nothing.
    /// </summary>
    public ClustersViewModel() { }

    public ClustersViewModel(
        ControlPlaneApiService cpService,
        IStatusService statusService,
        INavigationService? navigationService = null,
        ISecureStorage? secureStorage = null,
        ILogger<ClustersViewModel>? logger = null)
    {
        _cpService = cpService;
        _statusService = statusService;
        _navigationService = navigationService;
        _secureStorage = secureStorage;
        _logger = logger;
        // Undone in Dispose so the service's event no longer references this instance.
        _cpService.AuthenticationRequired += OnAuthenticationRequired;
    }

    private void OnAuthenticationRequired(object? sender, EventArgs e)
    {
        IsTokenExpired = true;
        TokenExpiredMessage = "Management token expired. Re-open the Create Cluster dialog on any instance to renew your subscription.";
        _statusService?.SetStatus("infer.host token expired — renewal required", StatusType.Warning);
    }

    public async Task RefreshAsync()
    {
        await LoadClustersAsync();
    }

    public void OnViewActivated()
    {
        // Repeated activation calls are no-ops, so only one initial load and one poll loop start
        // until OnViewDeactivated clears the flag.
        if (_isViewActive) return;
        _isViewActive = true;
        // Not awaited; LoadClustersAsync catches its own failures, and the first poll tick follows
        // 15 seconds later.
        _ = LoadClustersAsync();
        StartPolling();
    }

    public void OnViewDeactivated()
    {
        _isViewActive = false;
        StopPolling();
    }

    private void StartPolling()
    {
        // Cancels any earlier loop first so two loops never run against the same list.
        StopPolling();
        _pollCts = new CancellationTokenSource();
        _ = PollLoopAsync(_pollCts.Token);
    }

    private void StopPolling()
    {
        // Cancelling makes the running loop's Task.Delay throw OperationCanceledException, which
        // PollLoopAsync swallows to exit.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    /// <summary>
    /// 15-second poll loop: refresh the cluster list, each cluster's status,
    /// and the snapshot status of any cluster with a snapshot upload in flight.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), ct);
                // Catches cancellation that arrives right as the delay completes, before a refresh
                // starts.
                if (ct.IsCancellationRequested) break;

                await RefreshClustersAndSnapshotStatusAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation
        }
    }

    /// <summary>
    /// Refreshes cluster state and snapshot status for existing clusters,
    /// adds new clusters and removes clusters that no longer exist.
    /// </summary>
    private async Task RefreshClustersAndSnapshotStatusAsync(CancellationToken ct)
    {
        // The lock is taken before the try, so the finally only releases a lock this call actually
        // acquired.
        if (_cpService is null) return;

        // Skip this iteration if a refresh is already in progress
        if (!_refreshLock.Wait(0)) return;
        try
        {
            var clusters = await _cpService.GetClustersAsync(ct);

            // Sync clusters: update known entries in place, add new ones
            foreach (var cluster in clusters)
            {
                // Clusters are matched by TenantId; if several entries share one, only the first
                // is updated.
                var existing = Clusters.FirstOrDefault(c => c.TenantId == cluster.TenantId);
                if (existing is not null)
                {
                    // Update mutable fields in place — no UI reset, no flicker
                    existing.IsActive = cluster.IsActive;
                    // A mode of 1 shows AutoScale; any other value, including 0, shows Manual.
                    existing.ScalingMode = cluster.ScalingMode == 1 ? "AutoScale" : "Manual";
                    await existing.RefreshStatusAsync(ct);

                    // Refresh snapshot progress while an upload is in flight.
                    if (existing.SnapshotState == "uploading")
                        await existing.RefreshSnapshotStatusAsync(ct);
                }
                else
                {
                    // Unlike a full load, worker counts are not fetched here, and snapshot status
                    // is requested only when the state is uploading.
                    var vm = new ClusterDetailViewModel(cluster, _cpService);
                    await vm.RefreshStatusAsync(ct);
                    if (vm.SnapshotState == "uploading")
                        await vm.RefreshSnapshotStatusAsync(ct);
                    vm.ClusterDeleted += OnClusterDeleted;
                    vm.ConfigureRequested += OnConfigureRequested;
                    Clusters.Add(vm);
                }
            }

            // Remove clusters that no longer exist
            for (var i = Clusters.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps the remaining indexes valid as RemoveAt shifts later
                // items down.
                if (!clusters.Any(c => c.TenantId == Clusters[i].TenantId))
                    Clusters.RemoveAt(i);
            }

            HasClusters = Clusters.Count > 0;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so PollLoopAsync ends the loop; other errors are only logged and the next
            // tick retries.
            throw;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Periodic cluster refresh failed");
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    [RelayCommand]
    private async Task LoadClustersAsync()
    {
        if (_cpService is null) return;  // Design time fallback

        // Skip if a refresh is already running (e.g. periodic poll)
        if (!_refreshLock.Wait(0)) return;
        // The lock is taken before these are set, so a skipped load leaves IsLoading and
        // StatusMessage unchanged.
        IsLoading = true;
        StatusMessage = null;

        try
        {
            // No cancellation token is passed, so a load started before deactivation runs to
            // completion.
            var clusters = await _cpService.GetClustersAsync();

            // Cleared before fetching, so if the third of five clusters fails, the list shows two
            // entries and HasClusters keeps its earlier value.
            Clusters.Clear();
            foreach (var cluster in clusters)
            {
                var vm = new ClusterDetailViewModel(cluster, _cpService);

                // Fetch worker status
                var workers = await _cpService.GetClusterWorkersAsync(cluster.TenantId);
                vm.WorkerCount = workers.Count;
                // For example, three workers with two TLS-ready give WorkerCount 3 and
                // ReadyWorkerCount 2.
                vm.ReadyWorkerCount = workers.FindAll(w => w.TlsReady).Count;
                await vm.RefreshStatusAsync();
                await vm.RefreshSnapshotStatusAsync();

                // Bubble up bookkeeping events (delete removes from list, configure navigates).
                vm.ClusterDeleted += OnClusterDeleted;
                vm.ConfigureRequested += OnConfigureRequested;

                Clusters.Add(vm);
            }

            HasClusters = Clusters.Count > 0;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load clusters: {ex.Message}";
            _logger?.LogError(ex, "Failed to load clusters from CP");
        }
        finally
        {
            IsLoading = false;
            _refreshLock.Release();
        }
    }

    private void OnConfigureRequested(ClusterDetailViewModel cluster)
    {
        // Configuration needs all three services; if navigation or storage was omitted in the
        // constructor, the request is ignored.
        if (_cpService is null || _navigationService is null || _secureStorage is null) return;
        var vm = new ServiceConfigurationViewModel(cluster.TenantId, _cpService, _secureStorage, _statusService);
        _navigationService.NavigateTo(vm, $"Configure Cluster: {cluster.TenantId}");
    }

    private void OnClusterDeleted(ClusterDetailViewModel cluster)
    {
        // Detaches the handler so the removed view-model no longer holds a reference to this one
        // through that event.
        cluster.ClusterDeleted -= OnClusterDeleted;
        Clusters.Remove(cluster);
        HasClusters = Clusters.Count > 0;
    }

    /// <summary>
    /// Prevents concurrent refreshes.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public void Dispose()
    {
        // The flag makes a second Dispose call return immediately.
        if (_disposed) return;
        _disposed = true;
        // Polling stops first so no new loop iteration starts once the semaphore is disposed.
        StopPolling();
        _refreshLock.Dispose();
        if (_cpService is not null)
            _cpService.AuthenticationRequired -= OnAuthenticationRequired;
    }
}
