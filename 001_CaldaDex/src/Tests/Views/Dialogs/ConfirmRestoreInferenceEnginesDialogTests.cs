/*
 * Checks that ConfirmRestoreInferenceEnginesDialog splits its engines into new, existing and local
 * counts and that HasEngines follows Total.
 */
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Tests.Views.Dialogs;

public class ConfirmRestoreInferenceEnginesDialogTests
{
    [Fact]
    public void Counts_Derived_From_Engines()
    {
        var engines = new[]
        {
            InferenceEngineRestoreDisplayItem.ForCloud("vllm-h100:v0.17", isCreateNew: false),
            InferenceEngineRestoreDisplayItem.ForCloud("vllm-h100:custom", isCreateNew: true),
            InferenceEngineRestoreDisplayItem.ForLocal("ollama"),
        };

        // One existing cloud engine, one create-new engine and the ForLocal "ollama" entry should
        // each land in a different bucket, for a Total of 3.
        var dialog = new ConfirmRestoreInferenceEnginesDialog(engines);

        Assert.Equal(3, dialog.Total);
        Assert.Equal(1, dialog.CloudNew);
        Assert.Equal(1, dialog.CloudExisting);
        Assert.Equal(1, dialog.LocalCount);
    }

    [Fact]
    public void HasEngines_Returns_True_When_Any_Engine_Present()
    {
        var engines = new[] { InferenceEngineRestoreDisplayItem.ForLocal("ollama") };
        var dialog = new ConfirmRestoreInferenceEnginesDialog(engines);

        Assert.True(dialog.HasEngines);
    }

    [Fact]
    public void HasEngines_Returns_False_When_Empty()
    {
        var dialog = new ConfirmRestoreInferenceEnginesDialog(Array.Empty<InferenceEngineRestoreDisplayItem>());

        Assert.False(dialog.HasEngines);
    }
}
