namespace CaldaDex.Models.Hosting;

/// <summary>
/// Search criteria for filtering hosting provider offers
/// </summary>
public class SearchCriteria
{
    /// <summary>
    /// Maximum hourly rate (USD)
    /// </summary>
    public decimal? MaxHourlyRate { get; set; }
    
    /// <summary>
    /// Minimum GPU VRAM in GB
    /// </summary>
    public int? MinGpuMemoryGB { get; set; }
    
    /// <summary>
    /// Minimum system RAM in GB
    /// </summary>
    public int? MinMemoryGB { get; set; }
    
    /// <summary>
    /// Minimum vCPU count
    /// </summary>
    public int? MinVCpuCount { get; set; }
    
    /// <summary>
    /// Minimum storage in GB
    /// </summary>
    public int? MinStorageGB { get; set; }

    /// <summary>
    /// Minimum total VRAM in GB (single GPU or sum for multi-GPU configs)
    /// </summary>
    public int? MinGpuTotalRamGB { get; set; }
    
    /// <summary>
    /// GPU count requirements
    /// </summary>
    public int? MinNumGpus { get; set; }
    /// <summary>
    /// Null min or max leaves that side of the GPU count open.
    /// </summary>
    public int? MaxNumGpus { get; set; }
    
    /// <summary>
    /// Quality requirements
    /// </summary>
    public float? MinReliabilityScore { get; set; }
    public int? MinCompletedRentals { get; set; }
    public float? MinDownloadSpeedMbps { get; set; }
    public float? MinUploadSpeedMbps { get; set; }
    
    /// <summary>
    /// GPU compute requirements
    /// </summary>
    public string? MinComputeCapability { get; set; }
    /// <summary>
    /// Compute capability limits are strings, not numbers.
    /// </summary>
    public string? MaxComputeCapability { get; set; }
    public string? MinCudaDriverVersion { get; set; }
    public double? MinCudaVersion { get; set; }
    
    /// <summary>
    /// Preferred GPU models (optional)
    /// </summary>
    public List<string> PreferredGpuModels { get; set; } = [];
    
    /// <summary>
    /// Excluded GPU models  
    /// </summary>
    public List<string> ExcludedGpuModels { get; set; } = [];
    
    /// <summary>
    /// Preferred locations/regions
    /// </summary>
    public List<string> PreferredRegions { get; set; } = [];
    
    /// <summary>
    /// Whether to require CUDA support
    /// </summary>
    public bool RequireCuda { get; set; } = true;
    
    /// <summary>
    /// Whether to require Docker support  
    /// </summary>
    public bool RequireDocker { get; set; } = true;
    
    /// <summary>
    /// Maximum number of results to return
    /// </summary>
    public int? MaxResults { get; set; }
    
    /// <summary>
    /// Sort preferences
    /// </summary>
    public SearchSortOrder SortBy { get; set; } = SearchSortOrder.Price;
    
    /// <summary>
    /// Provider-specific search parameters
    /// </summary>
    public Dictionary<string, object> ProviderSpecific { get; set; } = [];

    /// <summary>
    /// Default search criteria for BrileVo API instances
    /// </summary>
    public static SearchCriteria ForBrileVo()
    {
        // Returns a new object each call, so callers can change it without affecting later
        // searches.
        return new SearchCriteria
        {
            MinGpuMemoryGB = 8, // Minimum for most AI models
            MinMemoryGB = 16,   // Reasonable system RAM minimum
            MinVCpuCount = 2,   // Minimum CPU cores
            MinStorageGB = 50,  // Space for models and data
            MinReliabilityScore = 80, // Exclude low-tier offers (normal, verified, enterprise)
            MaxHourlyRate = 10.0m, // Budget limit -- don't surface offers over $10/hour
            MaxResults = 300,       // Enough to show all compatible GPUs without overwhelming
            SortBy = SearchSortOrder.Price // Default to cheapest options
        };
    }
}
