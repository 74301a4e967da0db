/*
 * Checks the engine-selection view model used when restoring inference engines. It covers the
 * select-all and deselect-all commands, the SelectedEngines list and the "N selected" label,
 * asserting on the same item instances the view model receives.
 */
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Tests.Views.Dialogs;

public class RestoreInferenceEnginesDialogTests
{
    [Fact]
    public void SelectAll_Marks_All_Items()
    {
        var engines = new[]
        {
            InferenceEngineRestoreDisplayItem.ForCloud("vllm-h100:v0.17", false),
            InferenceEngineRestoreDisplayItem.ForCloud("vllm-h100:custom", true),
            InferenceEngineRestoreDisplayItem.ForLocal("ollama"),
        };

        var vm = new RestoreInferenceEnginesDialogViewModel(engines);
        // Every engine, both cloud entries and the local one, is expected to end up selected.
        vm.SelectAllCommand.Execute(null);

        Assert.True(engines[0].IsSelected);
        Assert.True(engines[1].IsSelected);
        Assert.True(engines[2].IsSelected);
    }

    [Fact]
    public void DeselectAll_Clears_All_Selections()
    {
        var engines = new[]
        {
            InferenceEngineRestoreDisplayItem.ForCloud("vllm:v1", false) with { IsSelected = true },
            InferenceEngineRestoreDisplayItem.ForLocal("ollama") with { IsSelected = true },
        };

        var vm = new RestoreInferenceEnginesDialogViewModel(engines);
        vm.DeselectAllCommand.Execute(null);

        Assert.False(engines[0].IsSelected);
        Assert.False(engines[1].IsSelected);
    }

    [Fact]
    public void SelectedEngines_ReturnsOnlySelectedItems()
    {
        var engines = new[]
        {
            InferenceEngineRestoreDisplayItem.ForCloud("vllm:v1", false) with { IsSelected = true },
            InferenceEngineRestoreDisplayItem.ForCloud("vllm:custom", true) with { IsSelected = false },
            InferenceEngineRestoreDisplayItem.ForLocal("ollama") with { IsSelected = true },
        };

        // The with-expression copies already carry IsSelected, so SelectedEngines should report
        // the two preset items without running a command.
        var vm = new RestoreInferenceEnginesDialogViewModel(engines);

        Assert.Equal(2, vm.SelectedEngines.Count);
        Assert.Contains(engines[0], vm.SelectedEngines);
        Assert.Contains(engines[2], vm.SelectedEngines);
    }

    [Fact]
    public void SelectedCount_UpdatesAfterToggle()
    {
        var engines = new[]
        {
            InferenceEngineRestoreDisplayItem.ForCloud("vllm:v1", false),
        };
        var vm = new RestoreInferenceEnginesDialogViewModel(engines);

        // The label starts at zero and must refresh once select-all marks the single engine.
        Assert.Equal("0 selected", vm.SelectedCountLabel);

        vm.SelectAllCommand.Execute(null);

        Assert.Equal("1 selected", vm.SelectedCountLabel);
    }
}
