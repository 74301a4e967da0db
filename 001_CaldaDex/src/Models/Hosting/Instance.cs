using CaldaDex.Models.Templates;
using CaldaDex.Services.Hosts;
using CaldaDex.Models.Configuration;

namespace CaldaDex.Models.Hosting;

/// <summary>
/// Represents an instance configuration template
/// </summary>
public class Instance
{
    /// <summary>
    /// Starts null until a message is set; the status events may carry this null as the old
    /// message.
    /// </summary>
    private string _statusMessage;
    /// <summary>
    /// Starts Unknown, so setting Unknown first fires no StatusChanged event.
    /// </summary>
    private InstanceStatus _status = InstanceStatus.Unknown;

    /// <summary>
    /// Strongly-typed configuration fetched from the live BrileVo Hub
    /// container. Populated and refreshed on demand by HostingService;
    /// never persisted.
    /// </summary>
    public BrileVoConfiguration? CachedConfiguration { get; set; }

    public DateTime? ConfigurationLastFetched { get; set; }

    /// <summary>
    /// The provider's stable ID for the machine account that owns this instance —
    /// i.e. the account whose rental created it. The fleet assembler groups instances
    /// under account nodes keyed by this field, and the helper uses it to find the
    /// matching account node when surfacing the instance. Provider-agnostic on
    /// purpose: the provider's own client resolves whatever it needs (such as a
    /// Vast.ai AccountId) from this column on refresh.
    /// </summary>
    public string? MachineAccountPublicKey { get; set; }
    /// <summary>
    /// The hosting provider that manages this instance
    /// </summary>
    public required IHostingProvider HostingProvider { get; set; }

    /// <summary>
    /// Unique identifier for the instance (optional for new instances)
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Display name for the instance
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Model source hint extracted from BrileVo template/container configuration.
    /// </summary>
    public BrileVoTemplate BrileVoTemplate { get; set; } = UnknownBrileVoTemplate.Instance;


    /// <summary>
    /// Current runtime status of the instance
    /// </summary>
    public InstanceStatus Status
    {
        get => _status;
        set
        {
            // Fires only on a real change, so repeated polls with the same status raise no events.
            if (_status != value)
            {
                var oldStatus = _status;
                var oldStatusMessage = _statusMessage;
                _status = value;
                // The message is unchanged here, so old and new message are both the current one.
                OnStatusChanged(oldStatus, value, oldStatusMessage, _statusMessage);
            }
        }
    }

    /// <summary>
    /// Status event fired whenever <see cref="Status"/> or
    /// <see cref="StatusMessage"/> changes — use <see cref="Status"/> to
    /// decide which transition, if any, you're interested in.
    /// </summary>
    public event EventHandler<InstanceStatusChangedEventArgs>? StatusChanged;

    /// <summary>
    /// Merges fields from <paramref name="freshApiData"/> into this instance,
    /// preserving the identity of this object.
    /// </summary>
    public void MergeFrom(Instance freshApiData)
    {
        // Only data for the same instance may be merged; this keeps the object identity that
        // subscribers hold.
        if (Id != freshApiData.Id)
            throw new ArgumentException("Cannot merge instances with different IDs");
            
        // Update basic fields
        if (Name != freshApiData.Name)
            Name = freshApiData.Name;
            
        // Update status, including error message if status changed
        var wasFailed = this.Status == InstanceStatus.Failed;
        if (this.Status != freshApiData.Status)
        {
            // The setter raises its own StatusChanged; a message change just below raises a second
            // event.
            this.Status = freshApiData.Status;
        }
        
        // Checked against the status from before the update, so while the instance stays Failed its
        // message is never replaced, and empty incoming messages never clear one.
        if (!string.IsNullOrEmpty(freshApiData.StatusMessage) && 
            StatusMessage != freshApiData.StatusMessage &&
            !(wasFailed && this.Status == InstanceStatus.Failed)) // Don't override failed status with status message
        {
            StatusMessage = freshApiData.StatusMessage;
        }
        
        // Update SSH connection details
        SshHost = freshApiData.SshHost;
        // Metric and network fields are copied even when null, so a value missing from the API
        // clears the old one instead of keeping it stale.
        SshPort = freshApiData.SshPort;
        Location = freshApiData.Location;  
        HourlyRate = freshApiData.HourlyRate;
        MachineAccountPublicKey = freshApiData.MachineAccountPublicKey;
        
        // Update Vast.ai-specific management data
        SshIndex = freshApiData.SshIndex;
        ActualStatus = freshApiData.ActualStatus;
        IntendedStatus = freshApiData.IntendedStatus;
        CurrentState = freshApiData.CurrentState;
        NextState = freshApiData.NextState;
        OnStartScript = freshApiData.OnStartScript;
        JupyterToken = freshApiData.JupyterToken;
        
        // Update performance metrics (most important - no defaults, if no value from API, should be null)
        GpuUtilization = freshApiData.GpuUtilization;
        DiskUtilization = freshApiData.DiskUtilization;
        DiskUsage = freshApiData.DiskUsage;
        GpuTemperature = freshApiData.GpuTemperature;
        CpuUtilization = freshApiData.CpuUtilization;
        MemoryUsageMB = freshApiData.MemoryUsageMB;
        VirtualMemoryUsageMB = freshApiData.VirtualMemoryUsageMB;
        UptimeMinutes = freshApiData.UptimeMinutes;
        
        // Update networking
        PublicIpAddress = freshApiData.PublicIpAddress;
        LocalIpAddresses = freshApiData.LocalIpAddresses;
        DirectPortStart = freshApiData.DirectPortStart;
        DirectPortEnd = freshApiData.DirectPortEnd;
        MachineDirSshPort = freshApiData.MachineDirSshPort;
        
        // PortMappings - always prefer fresh data since it's newly processed
        if (freshApiData.PortMappings != null)
            PortMappings = freshApiData.PortMappings;
    }

    /// <summary>
    /// Detailed status message
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (_statusMessage != value)
            {
                var oldStatus = _status;
                var oldStatusMessage = _statusMessage;
                _statusMessage = value;
                OnStatusChanged(oldStatus, _status, oldStatusMessage, value);
            }
        }
    }

    /// <summary>
    /// Update both the status and status message together, firing a single
    /// <see cref="StatusChanged"/> event. Use this when both values are
    /// derived from the same source (e.g. polled instance data).
    /// </summary>
    public void UpdateStatusAndMessage(InstanceStatus status, string statusMessage)
    {
        // Changing both values together raises one event instead of the two that separate setters
        // would.
        if (_status != status || _statusMessage != statusMessage)
        {
            var oldStatus = _status;
            var oldStatusMessage = _statusMessage;
            _status = status;
            _statusMessage = statusMessage;
            OnStatusChanged(oldStatus, status, oldStatusMessage, statusMessage);
        }
    }
    
    private void OnStatusChanged(InstanceStatus oldStatus, InstanceStatus newStatus, string oldStatusMessage, string newStatusMessage)
    {
        // Handlers run on the calling thread, synchronously, before the setter returns.
        StatusChanged?.Invoke(this, new InstanceStatusChangedEventArgs(oldStatus, newStatus, oldStatusMessage, newStatusMessage));
    }

    /// <summary>
    /// GPU model and VRAM requirements
    /// </summary>
    public string GpuModel { get; set; } = string.Empty;
    public int GpuMemoryGB { get; set; }

    /// <summary>
    /// System requirements
    /// </summary>
    public int MemoryGB { get; set; }
    public int VCpuCount { get; set; }
    public double StorageGB { get; set; }

    /// <summary>
    /// Geographic location preference
    /// </summary>
    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// Pricing information
    /// </summary>
    public decimal HourlyRate { get; set; }

    /// <summary>
    /// Environment variables as key-value pairs
    /// </summary>
    public Dictionary<string, string> EnvironmentVariables { get; set; } = [];

    /// <summary>
    /// Additional metadata (provider-specific data)
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = [];

    /// <summary>
    /// Arguments passed to the container image
    /// </summary>
    public List<string> ImageArgs { get; set; } = [];

    /// <summary>
    /// Timestamp when the instance was created
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// SSH connection details (populated when instance is running)
    /// </summary>
    public string? SshHost { get; set; }
    public int? SshPort { get; set; }

    /// <summary>
    /// Vast.ai specific management fields
    /// </summary>
    public string? SshIndex { get; set; }  // For tracking highest index instances (single SSH host)
    public string? ActualStatus { get; set; }
    public string? IntendedStatus { get; set; }
    public string? CurrentState { get; set; }
    public string? NextState { get; set; }
    public int? TemplateId { get; set; }
    public string? TemplateHashId { get; set; }
    public string? ImageUuid { get; set; }
    public string? ImageRunType { get; set; }
    public string? OnStartScript { get; set; }
    public string? JupyterToken { get; set; }
    
    /// <summary>
    /// Performance metrics
    /// </summary>
    public float? GpuUtilization { get; set; }
    
    /// <summary>
    /// GPU architecture identifier as reported by the hosting provider.
    ///
    /// Vast.ai exposes this via the `compute_cap` API field and we store
    /// formatted values like "compute_75" or "compute_86".
    /// </summary>
    public string? GpuArchitecture { get; set; }
    
    public float? DiskUtilization { get; set; }
    public float? DiskUsage { get; set; }
    public float? GpuTemperature { get; set; }
    
    /// <summary>
    /// Maximum CUDA version supported by hosting machine
    /// </summary>
    public float? CudaMaxGood { get; set; }
    
    /// <summary>
    /// Driver version installed on hosting machine
    /// </summary>
    public string? DriverVersion { get; set; }

    /// <summary>
    /// Networking and connectivity
    /// </summary>
    public string? PublicIpAddress { get; set; }
    public string? LocalIpAddresses { get; set; }
    public int? DirectPortStart { get; set; }
    public int? DirectPortEnd { get; set; }
    
    /// <summary>
    /// Additional performance metrics
    /// </summary>
    public float? CpuUtilization { get; set; }
    public float? MemoryUsageMB { get; set; }
    public float? MemoryLimitMB { get; set; }
    public float? VirtualMemoryUsageMB { get; set; }
    
    /// <summary>
    /// Machine directory SSH port
    /// </summary>
    public int? MachineDirSshPort { get; set; }
    
    /// <summary>
    /// Portal port mappings parsed from ports dict
    /// </summary>
    public Dictionary<string, List<PortMapping>> PortMappings { get; set; } = new();
    
    /// <summary>
    /// Uptime in minutes
    /// </summary>
    public float? UptimeMinutes { get; set; }

    /// <summary>
    /// Computed properties for display
    /// </summary>
    public string Specifications => $"{GpuModel} • {GpuMemoryGB}GB VRAM • {MemoryGB}GB RAM";

    /// <summary>
    /// Helper method to format percentage values or return "N/A"
    /// </summary>
    private static string FormatPercentOrUnknown(float? value)
    {
        // A negative value counts as unknown; P0 scales by 100, so 0.5 shows as "50 %" or similar
        // depending on culture.
        return value == null || value < 0 ? "N/A" : value.Value.ToString("P0");
    }
    
    /// <summary>
    /// Helper method to format float values with unit or return "N/A"  
    /// </summary>
    private static string FormatValueOrUnknown(float? value, string suffix)
    {
        // Unlike the other overloads, no space is placed before the suffix, giving e.g. "65°C".
        return value == null || value < 0 ? "N/A" : $"{(float)value}{suffix}";
    }
    
    /// <summary>
    /// Helper method to format double values with unit or return "N/A"
    /// </summary>
    private static string FormatValueOrUnknown(double value, string suffix)
    {
        // StorageGB 50 shows as "50 GB".
        return value < 0 ? "N/A" : $"{value} {suffix}";
    }
    
    /// <summary>
    /// Helper method to format int values with unit or return "N/A"
    /// </summary>
    private static string FormatValueOrUnknown(int value, string suffix)
    {
        return value < 0 ? "N/A" : $"{value} {suffix}";
    }
    
    public string DiskUtilizationDisplay => FormatPercentOrUnknown(DiskUtilization);
    public string DiskUsageDisplay => FormatPercentOrUnknown(DiskUsage);
    public string GpuUtilizationDisplay => FormatPercentOrUnknown(GpuUtilization);
    public string GpuTemperatureDisplay => FormatValueOrUnknown(GpuTemperature, "°C");
    public string StorageGBDisplay => FormatValueOrUnknown(StorageGB, "GB");
    public string GpuMemoryGBDisplay => FormatValueOrUnknown(GpuMemoryGB, "GB");


    public string UptimeDisplay
    {
        get
        {
            // Measured from CreatedAt, not from UptimeMinutes; a default CreatedAt gives a very
            // large age. Assumes CreatedAt is UTC.
            var uptime = DateTime.UtcNow - CreatedAt;
            // Shows at most two units, e.g. 26 h 5 m gives "1d 2h" and 90 minutes gives "1h 30m".
            if (uptime.TotalDays >= 1)
                return $"{uptime.Days}d {uptime.Hours}h";
            if (uptime.TotalHours >= 1)
                return $"{uptime.Hours}h {uptime.Minutes}m";
            return $"{uptime.Minutes}m";
        }
    }
    
    /// <summary>
    /// Builds a placeholder for a rental that failed; it has an empty Id and no machine data.
    /// </summary>
    internal static Instance Failed(BrileVoTemplate template, string message, Offer offer)
    {
        return new Instance() 
        { 
            HostingProvider = offer.Provider,
            Status = InstanceStatus.Failed, 
            StatusMessage = message,
            BrileVoTemplate = template
        };
    }
}
