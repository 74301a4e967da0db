namespace CaldaDex.Models.ControlPlane;

/// <summary>Status response from the control plane's GET /cluster.</summary>
public class ClusterStatusDto
{
    /// <summary>
    /// Defaults apply when the response leaves a field out: "Unconfigured", zero workers and
    /// snapshot state "none".
    /// </summary>
    public string State { get; set; } = "Unconfigured";
    public int WorkerCount { get; set; }
    public int ReadyWorkerCount { get; set; }
    public List<ManagedInstanceDto> ManagedInstances { get; set; } = new();

    /// <summary>Snapshot download state: <c>none</c>, <c>restoring</c>, or <c>ready</c>.</summary>
    public string SnapshotState { get; set; } = "none";

    /// <summary>When the cluster's snapshot became ready, or null if it has none.</summary>
    public DateTimeOffset? SnapshotPublishedAt { get; set; }
}

/// <summary>One cluster autoscaler-managed worker instance.</summary>
public class ManagedInstanceDto
{
    public string TenantId { get; set; } = "";
    public string ProviderInstanceId { get; set; } = "";
    public string? WorkerId { get; set; }
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>Snapshot upload progress from the control plane's GET /snapshots/{id}/status.</summary>
public class SnapshotStatusDto
{
    public string State { get; set; } = "none";
    public int FilesUploaded { get; set; }
    public long BytesUploaded { get; set; }
    public int TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>Request body for POST /cluster/workers.</summary>
public class AddWorkerRequestDto
{
    public ClusterSearchCriteriaDto? SearchOverrides { get; set; }
}

/// <summary>Cluster metadata response.</summary>
public class ClusterDto
{
    public string TenantId { get; set; } = "";
    public string StellarAddress { get; set; } = "";
    public bool IsActive { get; set; }
    /// <summary>
    /// The integer is sent as it stands; this class gives its values no names.
    /// </summary>
    public int ScalingMode { get; set; }
    public string? TemplateId { get; set; }
    public ClusterSearchCriteriaDto? SearchCriteria { get; set; }
    public AutoscaleConfigDto? AutoscaleConfig { get; set; }
    public string? LoadUnitName { get; set; }
    public bool PublishToMarketplace { get; set; }
    public string? MarketplaceName { get; set; }
    public string? MarketplaceDescription { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>Autoscaler parameters.</summary>
public class AutoscaleConfigDto
{
    public int MinInstances { get; set; }
    /// <summary>
    /// Defaults: at most 3 instances, 10 idle minutes and a MaxLoad of 5.
    /// </summary>
    public int MaxInstances { get; set; } = 3;
    public int IdleTimeoutMinutes { get; set; } = 10;
    public int MaxLoad { get; set; } = 5;
}

/// <summary>Search criteria for provisioning cluster workers.</summary>
public class ClusterSearchCriteriaDto
{
    /// <summary>
    /// Sizes here are in MB, unlike SearchCriteria's GB; the 24000 MB default is about 24 GB of GPU
    /// memory.
    /// </summary>
    public decimal MaxHourlyPrice { get; set; } = 1.00m;
    public int MinGpuMemoryMB { get; set; } = 24000;
    public string? GpuModel { get; set; }
    public int? MinMemoryMB { get; set; }
    public int? MinVCpuCount { get; set; }
    public int? MinStorageMB { get; set; }
    public int? MinGpuTotalRamMB { get; set; }
    public int? MinNumGpus { get; set; }
    public int? MaxNumGpus { get; set; }
    public float? MinReliabilityScore { get; set; }
    public int? MinCompletedRentals { get; set; }
    /// <summary>
    /// Defaults to false, whereas SearchCriteria defaults both CUDA and Docker requirements to
    /// true.
    /// </summary>
    public bool RequireCuda { get; set; }
    public bool RequireDocker { get; set; }
    public int? MinDownloadSpeedMbps { get; set; }
    public int? MinUploadSpeedMbps { get; set; }
    public List<string>? PreferredGpuModels { get; set; }
    public List<string>? ExcludedGpuModels { get; set; }
    public List<string>? PreferredRegions { get; set; }
}

/// <summary>Configuration for connecting an existing cluster to a control plane.</summary>
public class ControlPlaneUpgradeConfig
{
    public required string ControlPlaneUrl { get; set; }
    public required string Subdomain { get; set; }

    /// <summary>Ed25519 seed (32 bytes, base64) of the cluster's account keypair; used by the helper's control-plane calls.</summary>
    public string? CpAccessToken { get; set; }
    /// <summary>
    /// Only the control plane URL and subdomain are required; all other fields may be left null.
    /// </summary>
    public string? BuyerStellarAddress { get; set; }
    public int ScalingMode { get; set; }
    public string? ProviderApiKey { get; set; }
    public string? SigningKey { get; set; }
    public string? SnapshotId { get; set; }
    public Dictionary<string, int>? PortMappings { get; set; }
}

/// <summary>Worker metadata returned by the control plane.</summary>
public class WorkerDto
{
    public string TenantId { get; set; } = "";
    public string WorkerId { get; set; } = "";
    public string Ip { get; set; } = "";
    public Dictionary<string, int>? PortMappings { get; set; }
    public string? DnsHash { get; set; }
    public bool TlsReady { get; set; }
    public DateTimeOffset RegisteredAt { get; set; }
    public DateTimeOffset? LastRequestAt { get; set; }
    public int ActiveConnections { get; set; }
}
