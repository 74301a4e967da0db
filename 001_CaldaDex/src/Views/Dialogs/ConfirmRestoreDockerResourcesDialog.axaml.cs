/*
 * Window that summarizes the Docker resources awaiting restore before the user confirms. The
 * constructor sorts the items by ResourceCategory, counts them and binds the window to itself;
 * ResourceListText then renders one line per item.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using CaldaDex.Services.Datacenter;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Views.Dialogs;

public partial class ConfirmRestoreDockerResourcesDialog : Window
{
    public IEnumerable<ResourceRestoreDisplayItem> Resources { get; }
    public int Total { get; }
    public int CloudNew { get; }
    public int CloudExisting { get; }
    public int LocalCount { get; }

    public bool HasResources => Total > 0;

    public ConfirmRestoreDockerResourcesDialog()
    {
        Resources = Array.Empty<ResourceRestoreDisplayItem>();
        Total = 0;
        CloudNew = 0;
        CloudExisting = 0;
        LocalCount = 0;
        InitializeComponent();
    }

    public ConfirmRestoreDockerResourcesDialog(IReadOnlyList<ResourceRestoreDisplayItem> resources)
    {
        // The counts read the unsorted input, so sorting affects only display order.
        // AlreadyRestored items go to LocalCount, and the rest split into CloudNew and
        // CloudExisting by IsCreateNew.
        Resources = resources.OrderBy(r => r.ResourceCategory).ToList();
        Total = resources.Count;
        CloudNew = resources.Count(r => !r.AlreadyRestored && r.IsCreateNew);
        CloudExisting = resources.Count(r => !r.AlreadyRestored && !r.IsCreateNew);
        LocalCount = resources.Count(r => r.AlreadyRestored);
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// Cloud lines look like "  [+new] Category: name" or "  [~updated] Category: name", and other
    /// lines use "[local]". The tag is chosen by TankType through IsCloud, not by AlreadyRestored
    /// as the counts are.
    /// </summary>
    public string ResourceListText => string.Join("\n", Resources.Select(r =>
        IsCloud(r)
            ? $"  [{(r.IsCreateNew ? "+new" : "~updated")}] {r.ResourceCategory}: {r.Name}"
            : $"  [local] {r.ResourceCategory}: {r.Name}"));

    private static bool IsCloud(ResourceRestoreDisplayItem r)
        => r.TankType == TankManager.CloudTankType || r.TankType == TankManager.CloudV2TankType;
}

public partial class InferenceEngineDisplayItem
{
    /// <summary>
    /// Factory used by the preview tests; it sets only Name and IsNewResource.
    /// </summary>
    public static InferenceEngineDisplayItem For(string name, bool isNew)
        => new() { Name = name, IsNewResource = isNew };
}
