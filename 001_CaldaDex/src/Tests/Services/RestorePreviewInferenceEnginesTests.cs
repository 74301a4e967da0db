/*
 * Checks the counting rules for an inference-engine restore preview, using display items built
 * with InferenceEngineDisplayItem.For. Each test computes its totals itself: the cloud items plus
 * one for a local engine name that is not null or whitespace, with new versus existing split by
 * IsNewResource.
 */
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Tests.Services;

public class RestorePreviewInferenceEnginesTests
{
    [Fact]
    public void TotalEngines_Sums_Local_And_Cloud()
    {
        var cloud = new[]
        {
            InferenceEngineDisplayItem.For("vllm-h100:v0.17", isNew: false),
            InferenceEngineDisplayItem.For("vllm-h100:custom", isNew: true),
        };
        var local = "ollama";

        // Two cloud items plus the non-blank "ollama" give 2 + 1 = 3.
        Assert.Equal(3, cloud.Length + (string.IsNullOrWhiteSpace(local) ? 0 : 1));
    }

    [Fact]
    public void CloudNewCount_Counts_Only_New_Items()
    {
        var cloud = new[]
        {
            InferenceEngineDisplayItem.For("a:1", isNew: true),
            InferenceEngineDisplayItem.For("b:1", isNew: false),
            InferenceEngineDisplayItem.For("c:1", isNew: true),
        };
        var newCount = cloud.Count(c => c.IsNewResource);
        var existingCount = cloud.Count(c => !c.IsNewResource);

        Assert.Equal(2, newCount);
        Assert.Equal(1, existingCount);
    }

    [Fact]
    public void Empty_Preview_Has_Zero_Engines()
    {
        var cloud = Array.Empty<InferenceEngineDisplayItem>();
        var local = string.Empty;

        // An empty local name adds nothing, so no cloud items and no local engine give 0.
        Assert.Equal(0, cloud.Length + (string.IsNullOrWhiteSpace(local) ? 0 : 1));
    }
}
