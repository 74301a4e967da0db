using CaldaDex.Models.Account;

namespace CaldaDex.Models.Templates;

/// <summary>
/// A server image from the template catalogue: what to run, on which network, with which paths,
/// environment and ports, and (for ML templates) how models are deployed into it.
/// </summary>
public class BrileVoTemplate
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// "Machine Learning", "Blockchain" or "Web Services" (the template pages' category filter).
    /// </summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Icon font glyph.
    /// </summary>
    public string Icon { get; set; } = string.Empty;

    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Image reference; its tag starts with the network name ("testnet..." or "mainnet...").
    /// </summary>
    public string DockerImage { get; set; } = string.Empty;

    public NetworkType NetworkType { get; set; } = NetworkType.Testnet;

    /// <summary>
    /// Null for templates that serve no models.
    /// </summary>
    public ModelDeploymentConfiguration? ModelDeploymentConfiguration { get; set; }

    public MinimumSpecs MinimumSpecs { get; set; } = new();

    public BrileVoStandardPaths StandardPaths { get; set; } = new();

    /// <summary>
    /// Extra environment variables set on the container.
    /// </summary>
    public Dictionary<string, string> AdditionalEnvironmentVariables { get; set; } = new();

    /// <summary>
    /// Name of the environment variable that carries the instance's signing key.
    /// </summary>
    public string BrileVoSigningKeyEnvVar { get; set; } = "BRILEVO_SIGNING_KEY";

    public string AspNetCoreEnvironment { get; set; } = "Production";

    public bool UseEmbeddedRpc { get; set; }

    public bool UseEmbeddedRedis { get; set; }

    public DefaultConfiguration DefaultConfiguration { get; set; } = new();

    /// <summary>
    /// Unit of the server's load measure, when it reports one.
    /// </summary>
    public string? LoadUnitName { get; set; }
}

/// <summary>
/// Smallest machine the template runs on.
/// </summary>
public class MinimumSpecs
{
    public int MinGpuMemoryGB { get; set; }
    public int MinRamGB { get; set; }
    public int MinDiskGB { get; set; }

    /// <summary>
    /// GPU models the template runs on ("*" matches any text, e.g. "RTX-*"); empty allows any.
    /// </summary>
    public List<string>? SupportedGpuModels { get; set; }

    /// <summary>
    /// GPU models the template does not run on ("*" matches any text, e.g. "Tesla-*").
    /// </summary>
    public List<string>? ExcludedGpuModels { get; set; }

    public int? MinGpuCount { get; set; }
    public int? MaxGpuCount { get; set; }

    /// <summary>
    /// NVIDIA compute capability bounds in "sm_86" form.
    /// </summary>
    public string? MinComputeCapability { get; set; }
    public string? MaxComputeCapability { get; set; }

    public string? MinCudaDriverVersion { get; set; }
    public double? MinCudaVersion { get; set; }
}

public class DefaultConfiguration
{
    /// <summary>
    /// Container ports to publish; 80 is the server's HTTP API.
    /// </summary>
    public List<int> DefaultPorts { get; set; } = new() { 80 };
}
