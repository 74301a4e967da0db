/*
 * Checks the lifecycle flags of RestoreProgressDialogViewModel. Before RequestClose it is neither
 * complete nor executing, closing counts as cancel and there is no result. RequestClose stores the
 * given summary as Result, marks the dialog complete and stops treating close as cancel.
 */
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Tests.Views.Dialogs;

public class RestoreProgressDialogTests
{
    [Fact]
    public void Initial_State_Is_Not_Complete()
    {
        var vm = new RestoreProgressDialogViewModel();

        Assert.False(vm.IsComplete);
        Assert.False(vm.IsExecuting);
        Assert.True(vm.CloseIsCancel);
        Assert.Null(vm.Result);
    }

    [Fact]
    public void RequestClose_Sets_Result_And_IsComplete()
    {
        var vm = new RestoreProgressDialogViewModel();
        var summary = new RestoreSummary { QuotaUpdated = 3 };

        vm.RequestClose(summary);

        Assert.True(vm.IsComplete);
        Assert.False(vm.CloseIsCancel);
        Assert.Same(summary, vm.Result);
    }
}
