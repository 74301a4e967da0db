/*
 * Window listing the Docker resources for a restore, bound to itself. HasCloudResources is
 * evaluated on each read and is true when any item's TankType matches one of TankManager's two
 * cloud tank types.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using CaldaDex.Services.Datacenter;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Views.Dialogs;

public partial class RestoreDockerResourcesDialog : Window
{
    public IEnumerable<ResourceRestoreDisplayItem> Resources { get; }

    public bool HasCloudResources => Resources.Any(r =>
        r.TankType == TankManager.CloudTankType || r.TankType == TankManager.CloudV2TankType);

    public RestoreDockerResourcesDialog()
    {
        Resources = Array.Empty<ResourceRestoreDisplayItem>();
        InitializeComponent();
    }

    public RestoreDockerResourcesDialog(IReadOnlyList<ResourceRestoreDisplayItem> resources)
    {
        // The list is stored as given, so the window shows and binds the caller's own items.
        Resources = resources;
        InitializeComponent();
        DataContext = this;
    }
}
