using CaldaDex.Services;

namespace CaldaDex.Tests.Services;

/// <summary>
/// Tests for the pure computation logic in <see cref="PlatformInfo"/>.
/// These tests exercise resolved-value semantics -- i.e. that <c>DatacenterCacheRoot</c>
/// returns the canonical platform path after construction, and that
/// <see cref="PlatformInfo.EffectiveThemeCacheRoot"/> honours a user override.
/// </summary>
public class PlatformInfoTests
{
    /// <summary>
    /// After construction on any platform, <see cref="PlatformInfo.DatacenterCacheRoot"/>
    /// is non-empty and contains the canonical directory name segment.
    /// </summary>
    [Fact]
    public void DatacenterCacheRoot_IsNotEmpty()
    {
        // Uses the shared singleton rather than a fresh instance, so every test here reads the
        // same resolved paths.
        var info = PlatformInfo.Instance;

        Assert.False(string.IsNullOrWhiteSpace(info.DatacenterCacheRoot));
        // Only the directory name segment is checked, so the test holds on every platform whatever
        // the full path looks like.
        Assert.Contains("Datacenter", info.DatacenterCacheRoot);
    }

    /// <summary>
    /// When no override is supplied, <see cref="PlatformInfo.EffectiveThemeCacheRoot"/>
    /// returns exactly <see cref="PlatformInfo.DatacenterCacheRoot"/>.
    /// </summary>
    [Fact]
    public void EffectiveThemeCacheRoot_Null_ReturnsDefault()
    {
        var info = PlatformInfo.Instance;

        // A null override must fall back to the default root.
        var effective = info.EffectiveThemeCacheRoot(null);

        Assert.Equal(info.DatacenterCacheRoot, effective);
    }

    /// <summary>
    /// When a whitespace-only override is supplied, the default is still returned.
    /// </summary>
    [Fact]
    public void EffectiveThemeCacheRoot_WhitespaceOverride_ReturnsDefault()
    {
        var info = PlatformInfo.Instance;

        // Whitespace-only input counts as no override, not as a path.
        var effective = info.EffectiveThemeCacheRoot("   ");

        Assert.Equal(info.DatacenterCacheRoot, effective);
    }

    /// <summary>
    /// When a non-empty override is supplied, it is returned verbatim.
    /// </summary>
    [Fact]
    public void EffectiveThemeCacheRoot_CustomOverride_ReturnsOverride()
    {
        var info = PlatformInfo.Instance;
        const string customPath = "/custom/path";

        // A non-blank override is compared for exact equality, so it must come back without
        // trimming or normalisation.
        var effective = info.EffectiveThemeCacheRoot(customPath);

        Assert.Equal(customPath, effective);
    }
}
