/*
 * Verifies that ConfirmRemoveModelDialog turns its RemoveModelMode into the flag properties the
 * dialog binds to, and that the older bool constructor maps onto a mode. Each mode should set
 * exactly one of IsRemote, IsLocalCopy and IsLocalReference, and IsLocalModel should hold for both
 * local modes.
 */
using CaldaDex.Views.Dialogs;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Tests.Views.Dialogs;

public class ConfirmRemoveModelDialogTests
{
    [Theory]
    [InlineData(RemoveModelMode.Remote, true, false, false)]
    [InlineData(RemoveModelMode.LocalCopy, false, true, false)]
    [InlineData(RemoveModelMode.LocalReference, false, false, true)]
    public void Mode_ComputedProperties_MatchMode(
        RemoveModelMode mode, bool remote, bool copy, bool reference)
    {
        var dialog = new ConfirmRemoveModelDialog("TestModel", mode, "/path", "100 MB");

        Assert.Equal(remote, dialog.IsRemote);
        Assert.Equal(copy, dialog.IsLocalCopy);
        Assert.Equal(reference, dialog.IsLocalReference);
    }

    [Theory]
    [InlineData(RemoveModelMode.Remote, false)]
    [InlineData(RemoveModelMode.LocalCopy, true)]
    [InlineData(RemoveModelMode.LocalReference, true)]
    public void IsLocalModel_ReturnsTrue_WhenModeIsLocal(RemoveModelMode mode, bool expected)
    {
        var dialog = new ConfirmRemoveModelDialog("TestModel", mode, "/path", "100 MB");

        Assert.Equal(expected, dialog.IsLocalModel);
    }

    [Fact]
    public void ModelName_IsExposed()
    {
        var dialog = new ConfirmRemoveModelDialog(
            "mistral-7b.Q4_K_M", RemoveModelMode.Remote, "/x", "1 GB");

        Assert.Equal("mistral-7b.Q4_K_M", dialog.ModelName);
    }

    [Fact]
    public void BoolConstructor_MapsToExpectedMode()
    {
        // true maps to LocalCopy and false to Remote, so the local dialog reports IsLocalModel and
        // the remote one reports IsRemote.
        var localDialog = new ConfirmRemoveModelDialog("LocalModel", isLocalModel: true);
        var remoteDialog = new ConfirmRemoveModelDialog("RemoteModel", isLocalModel: false);

        Assert.True(localDialog.IsLocalModel);
        Assert.True(remoteDialog.IsRemote);
    }
}
