/*
 * Drives RestoreDockerResourcesDialogViewModel through its selection commands, search filter and
 * selection label. The asserts check the item instances that were passed in, because the commands
 * set IsSelected on those same objects. Items are built with ResourceRestoreDisplayItem.ForCloud
 * and ForLocal. Where a test needs a preset selection or metadata, it uses a record
 * with-expression, and the resulting copy is what the array holds and what the view model
 * receives.
 */
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Tests.Views.Dialogs;

public class RestoreDockerResourcesDialogTests
{
    [Fact]
    public void SelectAll_Marks_All_Not_Restored_Items()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("a:latest", false),
            ResourceRestoreDisplayItem.ForCloud("b:latest", true),
            ResourceRestoreDisplayItem.ForCloud("c:latest", false, alreadyRestored: true),
            ResourceRestoreDisplayItem.ForLocal("sha256:deadbeef12345678"),
        };

        // The cloud item flagged alreadyRestored is expected to stay unselected, while the other
        // two cloud items and the local item are selected.
        var vm = new RestoreDockerResourcesDialogViewModel(resources);
        vm.SelectAllCommand.Execute(null);

        Assert.True(resources[0].IsSelected);
        Assert.True(resources[1].IsSelected);
        Assert.False(resources[2].IsSelected);
        Assert.True(resources[3].IsSelected);
    }

    [Fact]
    public void SelectCloudOnly_Excludes_Local_Items()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("a:latest", false),
            ResourceRestoreDisplayItem.ForLocal("sha256:deadbeef12345678"),
        };

        var vm = new RestoreDockerResourcesDialogViewModel(resources);
        // Only the cloud item is expected to be selected; the ForLocal item stays off.
        vm.SelectCloudOnlyCommand.Execute(null);

        Assert.True(resources[0].IsSelected);
        Assert.False(resources[1].IsSelected);
    }

    [Fact]
    public void DeselectAll_Clears_All_Selections()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("a:latest", false) with { IsSelected = true },
            ResourceRestoreDisplayItem.ForLocal("sha256:deadbeef12345678") with { IsSelected = true },
        };

        var vm = new RestoreDockerResourcesDialogViewModel(resources);
        vm.DeselectAllCommand.Execute(null);

        Assert.False(resources[0].IsSelected);
        Assert.False(resources[1].IsSelected);
    }

    [Fact]
    public void SelectedResources_ReturnsOnlySelectedItems()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("a:latest", false) with { IsSelected = true },
            ResourceRestoreDisplayItem.ForCloud("b:latest", true) with { IsSelected = false },
            ResourceRestoreDisplayItem.ForLocal("sha256:deadbeef12345678") with { IsSelected = true },
        };

        // SelectedResources is read straight after construction, so the view model is expected to
        // pick up the preset IsSelected flags without running any command.
        var vm = new RestoreDockerResourcesDialogViewModel(resources);

        Assert.Equal(2, vm.SelectedResources.Count);
        Assert.Contains(resources[0], vm.SelectedResources);
        Assert.Contains(resources[2], vm.SelectedResources);
    }

    [Fact]
    public void SelectedCount_UpdatesAfterToggle()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("a:latest", false),
        };
        var vm = new RestoreDockerResourcesDialogViewModel(resources);

        // The label reads the count as "N selected" and must refresh after a command changes
        // IsSelected.
        Assert.Equal("0 selected", vm.SelectedCountLabel);

        vm.SelectAllCommand.Execute(null);

        Assert.Equal("1 selected", vm.SelectedCountLabel);
    }

    [Fact]
    public void FitToken_Computed_For_New_Cloud_Items_With_Metadata()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("my-pod:v1", isCreateNew: true) with
            {
                NumCpus = 4,
                Memory = 16,
                Disk = 50,
                Gpus = 1,
                Type = "GPU",
            },
        };

        // The view model is built only for what its constructor does to the items: a create-new
        // cloud item carrying CPU, memory, disk, GPU and type values should come out with a
        // non-empty FitToken.
        var vm = new RestoreDockerResourcesDialogViewModel(resources);

        Assert.False(string.IsNullOrEmpty(resources[0].FitToken));
    }

    [Fact]
    public void FitToken_Null_For_Items_Without_Metadata()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("my-pod:v1", isCreateNew: true),
        };

        // Without that metadata the same item should keep a null FitToken.
        var vm = new RestoreDockerResourcesDialogViewModel(resources);

        Assert.Null(resources[0].FitToken);
    }

    [Fact]
    public void SearchQuery_Filters_Items_By_Name()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("model-a-fp16:latest", false),
            ResourceRestoreDisplayItem.ForCloud("model-b-int8:latest", false),
            ResourceRestoreDisplayItem.ForLocal("sha256:deadbeef12345678"),
        };
        var vm = new RestoreDockerResourcesDialogViewModel(resources);

        // Setting SearchQuery filters by name. Only "model-a-fp16:latest" contains "fp16", so one
        // item remains and the local item is hidden too.
        vm.SearchQuery = "fp16";

        Assert.Single(vm.FilteredResources);
        Assert.Equal("model-a-fp16:latest", vm.FilteredResources[0].Name);
    }

    [Fact]
    public void ClearSearchCommand_Empties_SearchQuery()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("a:latest", false),
            ResourceRestoreDisplayItem.ForCloud("b:latest", false),
        };
        var vm = new RestoreDockerResourcesDialogViewModel(resources);
        vm.SearchQuery = "a";

        // Clearing should set the query to an empty string and bring back both items.
        vm.ClearSearchCommand.Execute(null);

        Assert.Equal(string.Empty, vm.SearchQuery);
        Assert.Equal(2, vm.FilteredResources.Count);
    }

    [Fact]
    public void ToggleFilter_Selects_Subset_Of_Filtered_Items()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("model-a-fp16:latest", false),
            ResourceRestoreDisplayItem.ForCloud("model-b-int8:latest", false),
        };
        var vm = new RestoreDockerResourcesDialogViewModel(resources);
        // With the filter on, the select-all command should reach only the matching item, leaving
        // the other unselected and the label at one.
        vm.SearchQuery = "fp16";

        // SelectAllCommand applies to the filtered set only.
        vm.SelectAllCommand.Execute(null);

        Assert.True(resources[0].IsSelected);
        Assert.False(resources[1].IsSelected);
        Assert.Equal("1 selected", vm.SelectedCountLabel);
    }
}
