using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.Hosting;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace CaldaDex.ViewModels;

/// <summary>
/// Groups a cloud instance with its deployed model services for display on the ML Models page.
/// Shows instance header + web URL + nested model services (bases + LoRAs).
/// </summary>
public partial class InstanceDeploymentGroupViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The cloud instance backing this group
    /// </summary>
    public Instance Instance { get; }

    /// <summary>
    /// Model services (deployed bases + LoRAs) shown as children under this instance
    /// </summary>
    public ObservableCollection<DeployedModelViewModel> Deployments { get; } = new();

    /// <summary>
    /// Whether deployments are visible (toggled by clicking the header)
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    public InstanceDeploymentGroupViewModel(Instance instance)
    {
        Instance = instance ?? throw new ArgumentNullException(nameof(instance));
        // These subscriptions let Instance and Deployments hold references to this view model.
        // Dispose detaches them.
        Deployments.CollectionChanged += OnDeploymentsCollectionChanged;
        Instance.StatusChanged += OnInstanceStatusChanged;
    }

    /// <summary>
    /// BaseCount, AdapterCount and CountSummary are recomputed on every read. Any add, remove or
    /// reset must therefore re-raise all three for the badge to update.
    /// </summary>
    private void OnDeploymentsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(BaseCount));
        OnPropertyChanged(nameof(AdapterCount));
        OnPropertyChanged(nameof(CountSummary));
    }

    private void OnInstanceStatusChanged(object? sender, InstanceStatusChangedEventArgs e)
    {
        // StatusChanged can be raised off the UI thread. Post queues the property notifications
        // and the command's CanExecute re-query onto the Avalonia UI thread instead of running
        // them inline.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(WebUrl));
            OnPropertyChanged(nameof(CanShowWeb));
            OnPropertyChanged(nameof(HostingLocationDisplay));
            OnPropertyChanged(nameof(TotalHourlyRateDisplay));
            ShowWebCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Called when the instance's site configuration changes — refreshes the
    /// hosting location label and web URL so badges reflect the newly added site.
    /// </summary>
    public void RefreshInstanceDependentProperties()
    {
        // This is the same refresh as the status handler, posted to the UI thread so callers on
        // any thread can use it.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(WebUrl));
            OnPropertyChanged(nameof(CanShowWeb));
            OnPropertyChanged(nameof(HostingLocationDisplay));
            OnPropertyChanged(nameof(TotalHourlyRateDisplay));
            ShowWebCommand.NotifyCanExecuteChanged();
        });
    }

    // ==================== Display Properties ====================

    /// <summary>
    /// Instance header text: "Hosted on: {Name} ({ProviderType})"
    /// e.g., "Hosted on: gpu-node-1 (HyperstackCloud)" or "Hosted on: gpu-run-1 (SaladCloud)"
    /// </summary>
    public string HostingLocationDisplay
    {
        get
        {
            var providerType = Instance.HostingProvider?.ProviderType ?? "unknown";
            return $"Hosted on: {Instance.Name} ({providerType})";
        }
    }

    /// <summary>
    /// Total hourly rate display: "$2.20/hour"
    /// </summary>
    public string TotalHourlyRateDisplay => $"${Instance.HourlyRate:F2}/hour";

    /// <summary>
    /// Number of base model deployments
    /// </summary>
    public int BaseCount => Deployments.Count(d => d.IsBaseDeployment);

    /// <summary>
    /// Number of LoRA adapter deployments
    /// </summary>
    public int AdapterCount => Deployments.Count(d => !d.IsBaseDeployment);

    /// <summary>
    /// Badge summary text: "2 bases + 3 LoRAs", or empty when there are no deployments
    /// </summary>
    public string CountSummary
    {
        get
        {
            // For example, 2 bases and 1 adapter give "2 bases + 1 LoRA". Null parts are filtered
            // out, so a single kind shows no stray " + ", and no deployments give an empty string.
            var baseStr = BaseCount switch { 0 => null, 1 => "1 base", _ => $"{BaseCount} bases" };
            var adapterStr = AdapterCount switch { 0 => null, 1 => "1 LoRA", _ => $"{AdapterCount} LoRAs" };
            return string.Join(" + ", new[] { baseStr, adapterStr }.Where(s => s != null));
        }
    }

    /// <summary>
    /// API URL for "Show Web" button.
    /// Reads the actual mapped port for container 80/tcp.
    /// Returns null if no port mapping exists.
    /// </summary>
    public string? WebUrl
    {
        get
        {
            // Only the first mapping for container port 80/tcp is used. A missing key or an empty
            // list gives null, which also turns CanShowWeb off.
            if (Instance.PortMappings.TryGetValue("80/tcp", out var mappings) && mappings.Count > 0)
            {
                var mapping = mappings.First();
                var ip = !string.IsNullOrEmpty(mapping.HostIp) && mapping.HostIp != "0.0.0.0"
                    ? mapping.HostIp
                    : Instance.PublicIpAddress;
                // Both the address and the port must be non-empty. Otherwise the code falls
                // through to null rather than building a partial URL.
                if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(mapping.HostPort))
                    return $"http://{ip}:{mapping.HostPort}";
            }
            return null;
        }
    }

    /// <summary>
    /// Whether the Show Web button should be enabled (API is reachable)
    /// </summary>
    public bool CanShowWeb => WebUrl != null && Instance.Status == InstanceStatus.Running;

    // ==================== Commands ====================

    [RelayCommand(CanExecute = nameof(CanShowWeb))]
    private void ShowWeb()
    {
        var url = WebUrl;
        if (string.IsNullOrEmpty(url))
            return;

        // Open URL in default browser
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            Process.Start("open", url);
        }
        else
        {
            Process.Start("xdg-open", url);
        }
    }

    public void Dispose()
    {
        Instance.StatusChanged -= OnInstanceStatusChanged;
        Deployments.CollectionChanged -= OnDeploymentsCollectionChanged;
    }
}
