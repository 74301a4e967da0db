using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Services.Mcp.Attributes;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for a single deployed model (running on an instance)
/// </summary>
public partial class DeployedModelViewModel : ObservableObject, IDisposable
{
    private readonly ModelDeployment _modelDeployment;

    [ObservableProperty]
    private ModelDeploymentStatus _status;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public DeployedModelViewModel(ModelDeployment modelDeployment)
    {
        _modelDeployment = modelDeployment;
        // The backing fields are set directly so that no change notifications fire during
        // construction. A null message becomes empty.
        _status = modelDeployment.Status;
        _statusMessage = modelDeployment.StatusMessage ?? string.Empty;
        
        // Subscribe to status changes
        _modelDeployment.StatusChanged += OnModelDeploymentStatusChanged;
    }

    /// <summary>
    /// Forces refresh of instance-dependent properties (like WebCommand) when instance data is populated.
    /// Should be called by parent VM after instances are loaded.
    /// </summary>
    public void RefreshInstanceDependentProperties()
    {
        // Post queues the notifications and returns at once. They fire later on the UI thread,
        // after the instance data has been filled in.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(WebUrl));
            OnPropertyChanged(nameof(CanShowWeb));
            ShowWebCommand.NotifyCanExecuteChanged();
        });
    }

    private void OnModelDeploymentStatusChanged(object? sender, ModelDeploymentStatusChangedEventArgs e)
    {
        // The status event may arrive off the UI thread, so every property and command update is
        // marshalled onto it. The source generator only notifies Status and StatusMessage, so the
        // computed properties below must be raised here by hand.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            Status = e.NewStatus;
            StatusMessage = e.NewMessage ?? string.Empty;
            
            // Force UI to recalculate all computed properties that depend on Status
            OnPropertyChanged(nameof(StatusDisplay));
            // Any new property derived from Status or StatusMessage must be added to this list, or
            // the view will show its stale value.
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(DeploymentStatusMessage));
            OnPropertyChanged(nameof(IsDeploying));
            OnPropertyChanged(nameof(ProgressIcon));
            OnPropertyChanged(nameof(CanConfigure));
            OnPropertyChanged(nameof(CanRemove));
            OnPropertyChanged(nameof(CanShowWeb));
            
            // Update command can-execute states
            ConfigureCommand.NotifyCanExecuteChanged();
            // Without these calls, the buttons keep their old enabled state after a status change,
            // because CanExecute is not re-polled on its own.
            RemoveCommand.NotifyCanExecuteChanged();
            ShowWebCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Configuring is allowed only while the deployment is running.
    /// </summary>
    public bool CanConfigure => Status == ModelDeploymentStatus.Running;
    /// <summary>
    /// Removal is blocked only while deploying. Failed, stopped and terminated deployments can be
    /// removed.
    /// </summary>
    public bool CanRemove => Status != ModelDeploymentStatus.Deploying;
    public ModelDeployment ModelDeployment => _modelDeployment;
    
    [McpState("id", "Deployment identifier", IncludeInSummary = true)]
    public string DeploymentId => _modelDeployment.Id;
    [McpState("model_name", "Model name", IncludeInSummary = true)]
    public string ModelName => string.IsNullOrEmpty(_modelDeployment.Model.Name) 
        ? "Unnamed Model" 
        : _modelDeployment.Model.Name;
    
    /// <summary>
    /// The kind of this deployment (Base model, LoRA adapter, VAE, etc.)
    /// Used to show badges in the UI and filter for deploy/pricing scope.
    /// </summary>
    public ModelKind Kind => _modelDeployment.Model.Kind;
    
    /// <summary>
    /// True when the kind badge should be rendered. We hide the badge for
    /// Unspecified so legacy/unknown deployments don't show a stale label.
    /// </summary>
    public bool HasKind => Kind != ModelKind.Unspecified;
    
    /// <summary>
    /// Short label for the kind badge in the UI.
    /// </summary>
    public string KindDisplay => Kind switch
    {
        ModelKind.Base => "Base",
        ModelKind.Adapter => "LoRA",
        ModelKind.Vae => "VAE",
        ModelKind.ControlNet => "ControlNet",
        ModelKind.Embedding => "Embedding",
        ModelKind.Upscaler => "Upscaler",
        ModelKind.Other => "Other",
        _ => string.Empty
    };
    
    /// <summary>
    /// Hex color for the kind badge background. Each kind gets its own color;
    /// unspecified kinds fall back to light gray.
    /// </summary>
    public string KindBadgeColor => Kind switch
    {
        ModelKind.Base => "#1976D2",     // material blue 700
        ModelKind.Adapter => "#7B1FA2",  // material purple 700
        ModelKind.Vae => "#00897B",      // teal 600
        ModelKind.ControlNet => "#E64A19",   // deep orange 700
        ModelKind.Embedding => "#5D4037",    // brown 700
        ModelKind.Upscaler => "#455A64",     // blue grey 700
        ModelKind.Other => "#616161",    // grey 700
        _ => "#9E9E9E"                   // grey 500
    };
    
    /// <summary>
    /// True when this is the pricing / deploy-target deployment on its instance.
    /// By convention, only the Base model is shown when asking "what does this
    /// instance cost?" — other deployments on the instance still exist and serve
    /// traffic, they just aren't the pricing-scope representative.
    /// </summary>
    public bool IsBaseDeployment => Kind == ModelKind.Base || Kind == ModelKind.Unspecified;
    
    /// <summary>
    /// Alias of IsBaseDeployment with clearer naming for UI pricing UX.
    /// Non-base kinds (LoRA, VAE, etc.) still deploy; they just aren't shown as the
    /// pricing-scope representative.
    /// </summary>
    public bool CanShowPricing => IsBaseDeployment;
    
    [McpState("instance_id", "Instance identifier", IncludeInSummary = true)]
    public string InstanceId => _modelDeployment.DeploymentLocation.Id;
    public Instance Instance => _modelDeployment.DeploymentLocation;
    
    /// <summary>
    /// Hourly rate for the instance
    /// </summary>
    public decimal HourlyRate => _modelDeployment.DeploymentLocation.HourlyRate;
    
    /// <summary>
    /// Formatted hourly rate for display in UI
    /// </summary>
    public string HourlyRateDisplay => $"${HourlyRate:F2}/hour";
    
    /// <summary>
    /// This is the enum member name, not a display label.
    /// </summary>
    [McpState("framework", "ML framework", IncludeInSummary = true)]
    public string Framework => _modelDeployment.Model.ServingFramework.ToString();
    public DateTime DeployedAt => _modelDeployment.DeployedAt;
    public DateTime LastUpdatedAt => _modelDeployment.LastUpdatedAt;
    
    /// <summary>
    /// Monthly inference count (not tracked, always 0)
    /// </summary>
    public int MonthlyInferenceCount => 0;
    
    /// <summary>
    /// Provider type extracted from HostingProvider.ProviderType
    /// </summary>
    public string ProviderType => 
        _modelDeployment?.DeploymentLocation?.HostingProvider?.ProviderType ?? "unknown";
    
    public string DestinationPath => _modelDeployment.DestinationPath;
    
    /// <summary>
    /// Color for status indicator
    /// </summary>
    public string StatusColor => Status switch
    {
        ModelDeploymentStatus.Running => "#22C55E",
        ModelDeploymentStatus.Deploying => "#F59E0B",
        ModelDeploymentStatus.Failed => "#EF4444",
        ModelDeploymentStatus.Stopped => "#6B7280",
        ModelDeploymentStatus.Terminated => "#6B7280",
        _ => "#6B7280"
    };
    
    /// <summary>
    /// Display text for deployment status
    /// </summary>
    [McpState("status", "Deployment status", IncludeInSummary = true)]
    public string StatusDisplay => Status switch
    {
        ModelDeploymentStatus.Running => "🟢 Running",
        ModelDeploymentStatus.Deploying => "⏳ Deploying...",
        ModelDeploymentStatus.Failed => "❌ Failed",
        ModelDeploymentStatus.Stopped => "⏸ Stopped",
        ModelDeploymentStatus.Terminated => "🚫 Terminated",
        _ => "❓ Unknown"
    };
    
    /// <summary>
    /// Display text showing where the deployment is hosted
    /// </summary>
    public string HostingLocationDisplay => $"Hosted on: {Instance.Name} ({ProviderType})";
    
    /// <summary>
    /// Display text for deployment status message
    /// </summary>
    public string DeploymentStatusMessage => StatusMessage;
    
    /// <summary>
    /// True if currently being deployed
    /// </summary>
    public bool IsDeploying => Status == ModelDeploymentStatus.Deploying;
    
    /// <summary>
    /// Icon to show during progress states
    /// </summary>
    public string ProgressIcon => IsDeploying ? "⏳" : "";

    // Events for parent VM to handle actions
    public event EventHandler<ModelDeployment>? ConfigureRequested;
    public event EventHandler<ModelDeployment>? RemoveRequested;

    [RelayCommand(CanExecute = nameof(CanConfigure))]
    private async Task ConfigureAsync()
    {
        // Handlers run synchronously. The await below only satisfies the async signature the
        // command generator expects.
        ConfigureRequested?.Invoke(this, _modelDeployment);
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private async Task RemoveAsync()
    {
        RemoveRequested?.Invoke(this, _modelDeployment);
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Public web-facing endpoint URL for this deployment. Space containers
    /// expose this via port mapping "80/tcp" -> public IP + host port.
    /// Returns null if the deployment doesn't have a web endpoint.
    /// </summary>
    [McpState("web_url", "Public web URL for this deployment")]
    public string? WebUrl
    {
        get
        {
            var instance = _modelDeployment.DeploymentLocation;
            // Only the "80/tcp" mapping counts as the web endpoint. A missing key or an empty
            // binding list yields null.
            if (instance.PortMappings.TryGetValue("80/tcp", out var webBindings) && webBindings.Count > 0)
            {
                // When several host bindings exist, only the first one is used.
                var binding = webBindings.First();
                var host = !string.IsNullOrEmpty(binding.HostIp) && binding.HostIp != "0.0.0.0" ? binding.HostIp : instance.PublicIpAddress;
                // Both host and port must be present, or no URL is built.
                if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(binding.HostPort))
                {
                    return $"http://{host}:{binding.HostPort}";
                }
            }
            return null;
        }
    }
    
    /// <summary>
    /// WebUrl is recomputed on every read, so this reflects the current port mappings, but the view
    /// only sees a change when it is notified.
    /// </summary>
    public bool CanShowWeb => WebUrl != null && Status == ModelDeploymentStatus.Running;
    
    [RelayCommand(CanExecute = nameof(CanShowWeb))]
    private void ShowWeb()
    {
        var url = WebUrl;
        // The mapping may have changed since CanExecute was last evaluated, so the URL is checked
        // again.
        if (string.IsNullOrEmpty(url)) return;
        // UseShellExecute must be true for a URL to open in the default browser on Windows. The
        // other platforms pass it to their own opener program.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) Process.Start("open", url);
        else Process.Start("xdg-open", url);
    }
    
    /// <summary>
    /// Unsubscribing keeps the deployment's event from holding this view model alive. Clearing the
    /// outgoing events releases the parent's handlers. Calling this twice does no harm.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from events
        _modelDeployment.StatusChanged -= OnModelDeploymentStatusChanged;
        
        // Unsubscribe event handlers to prevent memory leaks
        ConfigureRequested = null;
        RemoveRequested = null;
    }
}
