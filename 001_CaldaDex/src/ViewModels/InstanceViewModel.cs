using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using CaldaDex.Models.Hosting;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for instance list items
/// </summary>
public partial class InstanceViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Access to the underlying instance model
    /// </summary>
    public Instance Instance { get; }

    public InstanceViewModel(Instance instance)
    {
        // A null instance is rejected up front, so every derived property can read Instance
        // without its own null check.
        Instance = instance ?? throw new ArgumentNullException(nameof(instance));

        // Subscribe to instance status changes
        this.Instance.StatusChanged += OnInstanceStatusChanged;
    }

    // === READ-ONLY PROPERTIES (derived from Instance) ===

    /// <summary>
    /// Unique instance identifier
    /// </summary>
    public string Id => Instance.Id;

    /// <summary>
    /// Instance name (matches deployment ID)
    /// </summary>
    public string Name => Instance.Name;

    /// <summary>
    /// GPU hardware model
    /// </summary>
    public string GpuModel => Instance.GpuModel;

    /// <summary>
    /// Technical specifications (GPU memory + RAM)
    /// </summary>
    public string Specifications => $"{Instance.GpuMemoryGB}GB VRAM � {Instance.MemoryGB}GB RAM";

    /// <summary>
    /// Hourly rental cost
    /// </summary>
    public decimal HourlyPrice => Instance.HourlyRate;

    /// <summary>
    /// Geographic location
    /// </summary>
    public string Location => Instance.Location;

    /// <summary>
    /// Whether BrileVo is properly configured on this instance
    /// </summary>
    public bool IsBrileVoReady => Instance.BrileVoTemplate != null && Instance.BrileVoTemplate.Id != "unknown";

    /// <summary>
    /// When the instance was created
    /// </summary>
    public DateTime CreatedAt => Instance.CreatedAt;

    /// <summary>
    /// Number of GPUs (always 1 for now)
    /// </summary>
    public int GpuCount => 1;

    /// <summary>
    /// Hosting provider type (e.g., "Hyperstack", "Salad")
    /// </summary>
    public string ProviderType => Instance.HostingProvider.ProviderDisplayName;

    // === COMPUTED PROPERTIES ===

    /// <summary>
    /// Current instance status derived from hosting layer
    /// </summary>
    public InstanceStatus Status => Instance.Status;

    /// <summary>
    /// Current status message derived from hosting layer
    /// </summary>
    public string StatusMessage => Instance.StatusMessage;

    /// <summary>
    /// UI status icon with color-coded circles
    /// </summary>
    public string StatusIcon => Status switch
    {
        InstanceStatus.Running => "🟢", // Green circle
        InstanceStatus.Starting => "🟡", // Yellow circle
        InstanceStatus.Stopping => "🟡", // Yellow circle
        InstanceStatus.Creating => "🟡", // Yellow circle
        InstanceStatus.Stopped => "🔴", // Red circle
        InstanceStatus.Failed => "❌", // Error mark
        InstanceStatus.Terminated => "⚫", // Black circle
        _ => "⚪" // White circle
    };

    /// <summary>
    /// Whether the instance is currently in a transient state (deploying/busy)
    /// </summary>
    public bool IsDeploying => Status == InstanceStatus.Starting ||
                               Status == InstanceStatus.Stopping ||
                               Status == InstanceStatus.Creating;

    /// <summary>
    /// Badge icon shown when instance is busy
    /// </summary>
    public string ProgressIcon => IsDeploying ? "?" : "";

    /// <summary>
    /// Status color for UI theming
    /// </summary>
    public string StatusColor => Status switch
    {
        InstanceStatus.Running => "#38A169",   // Green
        InstanceStatus.Starting => "#D69E2E",  // Orange
        InstanceStatus.Stopping => "#D69E2E",  // Orange
        InstanceStatus.Creating => "#D69E2E",  // Orange
        InstanceStatus.Stopped => "#E53E3E",   // Red
        InstanceStatus.Failed => "#E53E3E",    // Red
        InstanceStatus.Terminated => "#6B7280", // Dark gray
        _ => "#A0AEC0"                         // Light gray
    };

    /// <summary>
    /// Human-readable status display text
    /// </summary>
    public string StatusDisplay => Status switch
    {
        InstanceStatus.Running => "Running",
        InstanceStatus.Starting => "Starting",
        InstanceStatus.Stopping => "Stopping",
        InstanceStatus.Creating => "Creating",
        InstanceStatus.Stopped => "Stopped",
        InstanceStatus.Failed => "Error",
        InstanceStatus.Terminated => "Terminated",
        _ => "Unknown"
    };

    /// <summary>
    /// BrileVo configuration status display
    /// </summary>
    public string BrileVoStatusDisplay => IsBrileVoReady ? "? BrileVo Ready" : "? Not Configured";

    /// <summary>
    /// BrileVo status color
    /// </summary>
    public string BrileVoStatusColor => IsBrileVoReady ? "#38A169" : "#D69E2E";

    /// <summary>
    /// Cloud provider badge text
    /// </summary>
    public string ProviderBadge => ProviderType;

    /// <summary>
    /// Human-readable location description
    /// </summary>
    public string LocationDisplay => !string.IsNullOrEmpty(Location) && Location != "Unknown"
        ? Location
        : "Location unavailable";

    /// <summary>
    /// BrileVo API URL — reads the mapped host port for container 80/tcp.
    /// Returns null if no port mapping or no public IP.
    /// </summary>
    public string? BrileVoHttpUrl
    {
        get
        {
            if (string.IsNullOrEmpty(Instance.PublicIpAddress))
                return null;

            // Find the host port for container port 80
            if (Instance.PortMappings.TryGetValue("80/tcp", out var mappings) && mappings.Count > 0)
            {
                // Only the first mapping for container port 80/tcp is considered. A missing key or
                // an empty list yields null, which turns CanOpenBrileVo off.
                var mapping = mappings[0];
                if (!string.IsNullOrEmpty(mapping.HostPort))
                {
                    return $"http://{Instance.PublicIpAddress}:{mapping.HostPort}/scalar/v1";
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Whether the instance can be opened in browser (has accessible API)
    /// </summary>
    public bool CanOpenBrileVo => !string.IsNullOrEmpty(BrileVoHttpUrl);

    /// <summary>
    /// API base URL (without scalar path) for Show Web button.
    /// </summary>
    public string? BrileVoBaseUrl => BrileVoHttpUrl?.Replace("/scalar/v1", "");

    /// <summary>
    /// Whether instance can be started (stopped or failed)
    /// </summary>
    public bool CanStart => Status == InstanceStatus.Stopped || Status == InstanceStatus.Failed;

    /// <summary>
    /// Whether instance can be stopped (running)
    /// </summary>
    public bool CanStop => Status == InstanceStatus.Running;

    /// <summary>
    /// Whether BrileVo can be reinjected (running or unknown)
    /// </summary>
    public bool CanReinject => Status == InstanceStatus.Running || Status == InstanceStatus.Unknown;

    /// <summary>
    /// Whether BrileVo can be upgraded (running)
    /// </summary>
    public bool CanUpgrade => Status == InstanceStatus.Running && IsBrileVoReady;

    // === EVENT HANDLERS ===

    private void OnInstanceStatusChanged(object? sender, InstanceStatusChangedEventArgs e)
    {
        // Property change notifications for UI updates when instance changes
        OnPropertyChanged(nameof(Status));
        // This list must name every property derived from Status, StatusMessage or
        // BrileVoTemplate. A new derived property left out of it keeps its old value in the UI
        // after a status change. The handler raises these notifications on whichever thread raised
        // StatusChanged.
        OnPropertyChanged(nameof(StatusMessage));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusDisplay));
        OnPropertyChanged(nameof(IsBrileVoReady));
        OnPropertyChanged(nameof(BrileVoStatusDisplay));
        OnPropertyChanged(nameof(BrileVoStatusColor));
        OnPropertyChanged(nameof(IsDeploying));
        OnPropertyChanged(nameof(ProgressIcon));
        // CanStart, CanStop, CanReinject and CanUpgrade all read Status. CanUpgrade also reads
        // IsBrileVoReady, so all of them are re-raised together.
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(CanReinject));
        OnPropertyChanged(nameof(CanOpenBrileVo));
        // StatusChanged can be raised off the UI thread, and MergeFrom copies the address and ports
        // after the status, so both are raised again afterwards on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(CanOpenBrileVo));
            OpenBrileVoCommand.NotifyCanExecuteChanged();
        });
        OnPropertyChanged(nameof(CanUpgrade));
    }

    // === COMMANDS ===

    /// <summary>
    /// Open BrileVo in web browser on this instance
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenBrileVo))]
    private void OpenBrileVo()
    {
        // The URL is checked again because the command can be executed directly, without
        // consulting CanExecute, and the mapping may have changed since CanExecute was last
        // evaluated.
        if (string.IsNullOrEmpty(BrileVoHttpUrl))
            return;

        try
        {
            // UseShellExecute passes the URL to the system's default handler. Any failure to
            // launch is caught, so a missing browser never propagates out of the command.
            Process.Start(new ProcessStartInfo
            {
                FileName = BrileVoHttpUrl,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Silently fail
        }
    }

    /// <summary>
    /// Cleanup resources
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from instance events
        if (Instance != null)
        {
            // This must mirror the subscription in the constructor. Otherwise the Instance keeps
            // this view model reachable and keeps raising notifications for a list item that is no
            // longer shown.
            this.Instance.StatusChanged -= OnInstanceStatusChanged;
        }
    }
}
