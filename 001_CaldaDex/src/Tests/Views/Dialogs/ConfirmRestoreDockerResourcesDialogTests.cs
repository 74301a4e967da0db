/*
 * Checks that ConfirmRestoreDockerResourcesDialog derives its counts from the items given to its
 * constructor and that HasResources follows Total.
 */
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Tests.Views.Dialogs;

public class ConfirmRestoreDockerResourcesDialogTests
{
    [Fact]
    public void Counts_Derived_From_Resources()
    {
        var resources = new[]
        {
            ResourceRestoreDisplayItem.ForCloud("registry.example/sample-base:latest", isCreateNew: false),
            ResourceRestoreDisplayItem.ForCloud("my-pod:latest", isCreateNew: true),
            ResourceRestoreDisplayItem.ForLocal("sha256:abcdef012345"),
        };

        // Expected split: the existing cloud item counts as CloudExisting, the create-new one as
        // CloudNew and the ForLocal item as LocalCount, for a Total of 3.
        var dialog = new ConfirmRestoreDockerResourcesDialog(resources);

        Assert.Equal(3, dialog.Total);
        Assert.Equal(1, dialog.CloudNew);
        Assert.Equal(1, dialog.CloudExisting);
        Assert.Equal(1, dialog.LocalCount);
    }

    [Fact]
    public void HasResources_Returns_True_When_Any_Resource_Present()
    {
        var resources = new[] { ResourceRestoreDisplayItem.ForLocal("sha256:abc") };
        var dialog = new ConfirmRestoreDockerResourcesDialog(resources);

        Assert.True(dialog.HasResources);
    }

    [Fact]
    public void HasResources_Returns_False_When_Empty()
    {
        var dialog = new ConfirmRestoreDockerResourcesDialog(
            Array.Empty<ResourceRestoreDisplayItem>());

        Assert.False(dialog.HasResources);
    }
}
