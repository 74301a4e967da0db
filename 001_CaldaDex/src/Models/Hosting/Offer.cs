using CaldaDex.Services.Hosts;

namespace CaldaDex.Models.Hosting;

/// <summary>
/// Represents an available offer from a hosting provider
/// </summary>
public class Offer
{
    /// <summary>
    /// The hosting provider for this offer
    /// </summary>
    public IHostingProvider Provider { get; set; }
    
    /// <summary>
    /// Provider-specific Offer identifier
    /// </summary>
    public string Id { get; set; } = string.Empty;
    
    /// <summary>
    /// GPU model name and specifications
    /// </summary>
    public string GpuModel { get; set; } = string.Empty;
    public int GpuMemoryGB { get; set; }
    /// <summary>
    /// Defaults to one GPU; Specifications switches to the per-GPU layout only above 1.
    /// </summary>
    public int NumGpus { get; set; } = 1;
    /// <summary>
    /// Total VRAM across all GPUs; the single-GPU layout shows this figure rather than GpuMemoryGB.
    /// </summary>
    public int GpuTotalRamGB { get; set; }
    
    /// <summary>
    /// System specifications
    /// </summary>
    public int MemoryGB { get; set; }
    public int VCpuCount { get; set; }
    public int StorageGB { get; set; }
    
    /// <summary>
    /// Pricing information
    /// </summary>
    public decimal HourlyRate { get; set; }
    
    /// <summary>
    /// Geographic location
    /// </summary>
    public string Location { get; set; } = string.Empty;
    
    /// <summary>
    /// Quality and reliability metrics
    /// </summary>
    public float ReliabilityScore { get; set; }
    
    /// <summary>
    /// GPU Compute capability 
    /// ```
    /// if device_type == Device::NVIDIA and device.compute_capability() != -1:
    ///     cc_major = device.compute_major()
    ///     cc_minor = device.compute_minor()
    ///     cuda_version = device.cuda_version.toInt()
    ///     device_string = fmt::format("{}:{} (capability: {}.{}) - {}", i, get_device_type_string(device_type), cc_major, cc_minor, device.name()) 
    /// ```
    /// </summary>
    public int ComputeCapability { get; set; }
    /// <summary>
    /// CUDA version
    /// ```
    /// if device_type == Device::NVIDIA and device.compute_capability() != -1:
    ///     cc_major = device.compute_major()
    ///     cc_minor = device.compute_minor()
    ///     cuda_version = device.cuda_version.toInt()
    ///     device_string = fmt::format("{}:{} (capability: {}.{}) - {}", i, get_device_type_string(device_type), cc_major, cc_minor, device.name()) 
    /// ```
    /// </summary>
    public double CudaMaxGood { get; set; }
    
    /// <summary>
    /// GPU Driver version
    /// </summary>
    public string DriverVersion { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether this is compatible with our requirements
    /// </summary>
    public bool IsCompatible { get; set; } = true;
    
    /// <summary>
    /// Provider-specific metadata for this offer
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = [];

    /// <summary>
    /// Raw provider-specific fields as strings, used for display and debugging.
    /// </summary>
    public Dictionary<string, string> RawDetails { get; set; } = new();

    /// <summary>
    /// Computed properties for display
    /// </summary>
    public string Specifications => NumGpus > 1 
        ? $"{NumGpus}x {GpuMemoryGB}GB ({GpuTotalRamGB}GB total) • {MemoryGB}GB RAM • {VCpuCount} vCPU"
        : $"{GpuTotalRamGB}GB VRAM • {MemoryGB}GB RAM • {VCpuCount} vCPU";
    /// <summary>
    /// Formatted with two decimals, e.g. 0.456 gives "$0.46/hour".
    /// </summary>
    public string HourlyRateDisplay => $"${HourlyRate:F2}/hour";
    /// <summary>
    /// Assumes a 30-day month running all day: 0.50 per hour gives "$360/month".
    /// </summary>
    public string MonthlyRateDisplay => $"${HourlyRate * 24 * 30:F0}/month";
}
