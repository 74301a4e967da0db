/*
 * Exercises RestorePreview's derived counts and resource ordering, building each preview through
 * MakePreview and the New and Existing item helpers. The cases pin down three rules. Cloud items
 * flagged AlreadyRestored drop out of both the counts and the ordered sequence. A local Ollama
 * engine adds one to the total. Its position in OrderedResources flips with emitInReverseOrder.
 */
using CaldaDex.Services.Datacenter;

namespace CaldaDex.Tests.Services;

public class RestorePreviewTests
{
    [Fact]
    public void HasResources_Returns_True_When_Resources_Exist()
    {
        // A local Ollama engine alone, with no cloud items, is expected to make HasResources true.
        var preview = MakePreview(hasLocalOllama: true);
        Assert.True(preview.HasResources);
    }

    [Fact]
    public void HasResources_Returns_False_When_Empty()
    {
        var preview = MakePreview();
        Assert.False(preview.HasResources);
    }

    [Fact]
    public void CloudNewCount_Excludes_AlreadyRestored()
    {
        // Three new items, one of them already restored, leave 3 - 1 = 2.
        var preview = MakePreview(
            hasLocalOllama: false,
            New("model-a:latest"),
            New("model-b:latest"),
            New("model-c:latest", alreadyRestored: true));

        Assert.Equal(2, preview.CloudNewCount);
    }

    [Fact]
    public void CloudExistingCount_Excludes_AlreadyRestored()
    {
        var preview = MakePreview(
            hasLocalOllama: false,
            Existing("model-x:latest"),
            Existing("model-y:latest", alreadyRestored: true));

        Assert.Equal(1, preview.CloudExistingCount);
    }

    [Fact]
    public void TotalResources_With_LocalOllama_Counts_It()
    {
        // One existing cloud item plus the local engine gives 1 + 1 = 2.
        var preview = MakePreview(hasLocalOllama: true, Existing("m:latest"));
        Assert.Equal(2, preview.TotalResources);
    }

    [Fact]
    public void TotalResources_Without_LocalOllama_Counts_Only_Cloud()
    {
        var preview = MakePreview(hasLocalOllama: false, New("m:latest"));
        Assert.Equal(1, preview.TotalResources);
    }

    [Fact]
    public void TotalResources_Excludes_AlreadyRestored_Cloud_Items()
    {
        // The only cloud item is already restored, so just the local engine counts: 0 + 1 = 1.
        var preview = MakePreview(hasLocalOllama: true, Existing("m:latest", alreadyRestored: true));
        Assert.Equal(1, preview.TotalResources);
    }

    [Fact]
    public void EmitInReverseOrder_LocalOllama_Emits_First_When_FIRST_IN_PROCESSING_ORDER()
    {
        var preview = MakePreview(hasLocalOllama: true, Existing("m:latest"));
        // With reverse emission the local engine is expected at index 0; the forward case below
        // expects it at the last index instead.
        var ordered = preview.OrderedResources(emitInReverseOrder: true).ToList();

        Assert.Equal(InferenceResource.LocalEngine, ordered[0]);
    }

    [Fact]
    public void EmitInForwardOrder_LocalOllama_Emits_After_Processing_Order()
    {
        var preview = MakePreview(hasLocalOllama: true, Existing("m:latest"));
        var ordered = preview.OrderedResources(emitInReverseOrder: false).ToList();

        Assert.Equal(InferenceResource.LocalEngine, ordered[^1]);
    }

    [Fact]
    public void OrderedResources_Skips_AlreadyRestored_Cloud_Items()
    {
        var preview = MakePreview(
            hasLocalOllama: false,
            Existing("a:latest"),
            Existing("b:latest", alreadyRestored: true),
            Existing("c:latest"));

        // b is skipped as already restored, leaving a and c; with hasLocalOllama false no
        // LocalEngine entry is added either.
        var ordered = preview.OrderedResources(emitInReverseOrder: false).ToList();

        Assert.Equal(2, ordered.Count);
        Assert.DoesNotContain(InferenceResource.LocalEngine, ordered);
    }

    /// <summary>
    /// A named hasLocalOllama followed by positional items lets callers pass any number of cloud
    /// items; passing none gives an empty array.
    /// </summary>
    private static RestorePreview MakePreview(
        bool hasLocalOllama = false,
        params RestorePreviewResourceItem[] cloud) =>
        new()
        {
            HasLocalOllama = hasLocalOllama,
            CloudResources = cloud,
        };

    private static RestorePreviewResourceItem New(string name, bool alreadyRestored = false) =>
        new() { Name = name, IsNewResource = true, AlreadyRestored = alreadyRestored };

    private static RestorePreviewResourceItem Existing(string name, bool alreadyRestored = false) =>
        new() { Name = name, IsNewResource = false, AlreadyRestored = alreadyRestored };
}
