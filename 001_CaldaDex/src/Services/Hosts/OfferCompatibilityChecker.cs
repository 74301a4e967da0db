using System.Text.RegularExpressions;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Templates;

namespace CaldaDex.Services.Hosts;

/// <summary>
/// Checks an offer against a template's minimum specs. Hardware figures an offer reports as 0
/// (private VMs and Docker hosts don't report them) are unknown and not held against it.
/// An offer is recommended when it is compatible and has at least half again the template's
/// minimum GPU memory and RAM.
/// </summary>
public static class OfferCompatibilityChecker
{
    private const double RecommendedHeadroom = 1.5;

    /// <summary>
    /// Returns null when no template is selected.
    /// </summary>
    public static CompatibilityResult? Check(Offer offer, BrileVoTemplate? template)
    {
        if (template == null)
            return null;

        var specs = template.MinimumSpecs;
        if (specs == null)
            return new CompatibilityResult { IsCompatible = true, Reason = "No minimum requirements" };

        var problems = new List<string>();

        if (offer.GpuMemoryGB > 0 && offer.GpuMemoryGB < specs.MinGpuMemoryGB)
            problems.Add($"needs {specs.MinGpuMemoryGB}GB VRAM (has {offer.GpuMemoryGB}GB)");

        if (offer.MemoryGB > 0 && offer.MemoryGB < specs.MinRamGB)
            problems.Add($"needs {specs.MinRamGB}GB RAM (has {offer.MemoryGB}GB)");

        if (offer.StorageGB > 0 && offer.StorageGB < specs.MinDiskGB)
            problems.Add($"needs {specs.MinDiskGB}GB disk (has {offer.StorageGB}GB)");

        if (KnownGpu(offer))
        {
            if (specs.ExcludedGpuModels?.Any(pattern => MatchesGpu(offer.GpuModel, pattern)) == true)
                problems.Add($"{offer.GpuModel} is not supported");
            else if (specs.SupportedGpuModels?.Count > 0 && !specs.SupportedGpuModels.Any(pattern => MatchesGpu(offer.GpuModel, pattern)))
                problems.Add($"{offer.GpuModel} is not in the supported GPU list");

            if (specs.MinGpuCount.HasValue && offer.NumGpus < specs.MinGpuCount.Value)
                problems.Add($"needs at least {specs.MinGpuCount} GPU(s) (has {offer.NumGpus})");
            if (specs.MaxGpuCount.HasValue && offer.NumGpus > specs.MaxGpuCount.Value)
                problems.Add($"supports at most {specs.MaxGpuCount} GPU(s) (has {offer.NumGpus})");
        }

        if (offer.ComputeCapability > 0)
        {
            var minCap = ParseSmCapability(specs.MinComputeCapability);
            var maxCap = ParseSmCapability(specs.MaxComputeCapability);
            if (minCap.HasValue && offer.ComputeCapability < minCap.Value)
                problems.Add($"needs compute capability {specs.MinComputeCapability} or newer");
            if (maxCap.HasValue && offer.ComputeCapability > maxCap.Value)
                problems.Add($"needs compute capability {specs.MaxComputeCapability} or older");
        }

        if (offer.CudaMaxGood > 0 && specs.MinCudaVersion.HasValue && offer.CudaMaxGood < specs.MinCudaVersion.Value)
            problems.Add($"needs CUDA {specs.MinCudaVersion} (has {offer.CudaMaxGood})");

        if (problems.Count > 0)
        {
            return new CompatibilityResult
            {
                IsCompatible = false,
                Reason = "Incompatible: " + string.Join("; ", problems)
            };
        }

        var recommended = offer.GpuMemoryGB >= specs.MinGpuMemoryGB * RecommendedHeadroom
            && offer.MemoryGB >= specs.MinRamGB * RecommendedHeadroom
            && (specs.MinGpuMemoryGB > 0 ? offer.GpuMemoryGB > 0 : true)
            && offer.MemoryGB > 0;

        return new CompatibilityResult
        {
            IsCompatible = true,
            IsRecommended = recommended,
            Reason = recommended
                ? $"Recommended for {template.Name}: comfortably above the minimum requirements"
                : $"Meets the minimum requirements of {template.Name}"
        };
    }

    private static bool KnownGpu(Offer offer) =>
        !string.IsNullOrWhiteSpace(offer.GpuModel)
        && !offer.GpuModel.Equals("N/A", StringComparison.OrdinalIgnoreCase)
        && !offer.GpuModel.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive match where '*' stands for any text and ' ', '-' and '_' are the same
    /// separator, so "Tesla-*" matches "Tesla V100" and "RTX_4090" matches "RTX 4090".
    /// </summary>
    private static bool MatchesGpu(string gpuModel, string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return false;

        static string Normalize(string s) => Regex.Replace(s.Trim(), "[ _-]+", " ");
        var regex = "^" + string.Join(".*", Normalize(pattern).Split('*').Select(Regex.Escape)) + "$";
        return Regex.IsMatch(Normalize(gpuModel), regex, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// "sm_86" (or "86") gives 860, the offer's compute capability format; anything else is null.
    /// </summary>
    private static int? ParseSmCapability(string? smCap)
    {
        if (string.IsNullOrWhiteSpace(smCap))
            return null;
        var trimmed = smCap.Trim();
        if (trimmed.StartsWith("sm_", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[3..];
        return int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var raw)
            ? raw * 10
            : null;
    }
}
