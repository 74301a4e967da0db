namespace CaldaDex.Services;

/// <summary>
/// Paths resolved once for the platform the app runs on.
/// </summary>
public class PlatformInfo
{
    public static PlatformInfo Instance { get; } = new();

    private PlatformInfo()
    {
        DatacenterCacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CaldaDex", "Datacenter");
    }

    /// <summary>Default cache directory for datacenter data.</summary>
    public string DatacenterCacheRoot { get; }

    /// <summary>
    /// The user's override when it is not blank, returned as given; otherwise <see cref="DatacenterCacheRoot"/>.
    /// </summary>
    public string EffectiveThemeCacheRoot(string? overrideRoot)
        => string.IsNullOrWhiteSpace(overrideRoot) ? DatacenterCacheRoot : overrideRoot;
}
