/*
 * Exercises RestoreQuotaDialogViewModel's selection commands and its counts over quota rows and
 * cloud resources. Shortfall counting is the subtle part: a row is a shortfall when Required
 * exceeds a Limit that is not -1, and only selected rows are counted.
 */
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Tests.Views.Dialogs;

public class RestoreQuotaDialogTests
{
    [Fact]
    public void ReplaceSelected_Sets_Replace_On_Selected_Items()
    {
        var quota = new[]
        {
            QuotaRestoreDisplayItem.For(QuotaResourceKind.Cpu, required: 4),
            QuotaRestoreDisplayItem.For(QuotaResourceKind.Pod, required: 1),
        };
        var restore = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("llama3.2:latest", isCreateNew: false),
        };

        var vm = new RestoreQuotaDialogViewModel(quota, restore);
        vm.SelectAllCloudResourcesCommand.Execute(null);
        // Select-all runs first so that ReplaceSelected has selected quota rows to act on; both
        // rows are then expected to get Replace.
        vm.ReplaceSelectedCommand.Execute(null);

        Assert.True(quota[0].Replace);
        Assert.True(quota[1].Replace);
    }

    [Fact]
    public void CloudNewCount_Counts_Only_New_Selected()
    {
        var quota = new[]
        {
            QuotaRestoreDisplayItem.For(QuotaResourceKind.Cpu, required: 4),
        };
        var restore = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("new-model:v1", isCreateNew: true),
            ResourceRestoreDisplayItem.ForCloud("existing:v1", isCreateNew: false),
        };

        var vm = new RestoreQuotaDialogViewModel(quota, restore);
        // Of the two selected resources, one is create-new and one is existing, giving 1 and 1.
        vm.SelectAllCloudResourcesCommand.Execute(null);

        Assert.Equal(1, vm.CloudNewCount);
        Assert.Equal(1, vm.CloudExistingCount);
    }

    [Fact]
    public void SelectedShortfallsCount_Counts_Only_Selected_With_Shortfall()
    {
        var quota = new[]
        {
            // Shortfall: Required=4 > Limit=2 (available)
            new QuotaRestoreDisplayItem { Kind = QuotaResourceKind.Cpu, Label = "CPUs", Required = 4, Limit = 2, Current = 1 },
            // No shortfall: Required <= available
            new QuotaRestoreDisplayItem { Kind = QuotaResourceKind.Memory, Label = "RAM", Required = 2, Limit = 8, Current = 0 },
            // Shortfall: Required=2 > Limit=1
            new QuotaRestoreDisplayItem { Kind = QuotaResourceKind.Gpu, Label = "GPU", Required = 2, Limit = 1, Current = 0 },
            // No shortfall but unlimited (-1)
            new QuotaRestoreDisplayItem { Kind = QuotaResourceKind.Pod, Label = "Pods", Required = 1, Limit = -1, Current = 0 },
        };

        // CPU (4 over 2) and GPU (2 over 1) are the shortfalls, while RAM fits and Pods has no
        // limit. The expected count is therefore 2 whenever both shortfall rows are selected and 0
        // when neither is.
        var vm = new RestoreQuotaDialogViewModel(quota, Array.Empty<ResourceRestoreDisplayItem>());

        // No selections initially
        Assert.Equal(0, vm.SelectedShortfallsCount);

        // Select all
        vm.SelectAllCloudResourcesCommand.Execute(null);
        Assert.Equal(2, vm.SelectedShortfallsCount);

        // Select only the no-shortfall items
        vm.DeselectShortfallsCommand.Execute(null);
        Assert.Equal(0, vm.SelectedShortfallsCount);

        // Select only shortfalls
        vm.SelectShortfallsOnlyCommand.Execute(null);
        Assert.Equal(2, vm.SelectedShortfallsCount);
    }

    [Fact]
    public void SelectedShortfallsCount_Returns_Zero_When_Empty()
    {
        var vm = new RestoreQuotaDialogViewModel(
            Array.Empty<QuotaRestoreDisplayItem>(),
            Array.Empty<ResourceRestoreDisplayItem>());

        // With no quota rows there is nothing to count, so the result is 0.
        Assert.Equal(0, vm.SelectedShortfallsCount);
    }
}
