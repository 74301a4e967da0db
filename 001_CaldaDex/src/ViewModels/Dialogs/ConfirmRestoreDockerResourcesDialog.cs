using System.ComponentModel;
using Avalonia.Collections;
using CaldaDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>View model for the restore confirmation dialog, displaying cloud and local resources to be restored to Docker.</summary>
public partial class ConfirmRestoreDockerResourcesDialogViewModel : ObservableObject
{
    /// <summary>Gets the list of resources (cloud and local) to be restored.</summary>
    public DataGridCollectionView Resources { get; }

    /// <summary>Gets the total number of resources to be restored.</summary>
    [ObservableProperty] private int total;

    /// <summary>Gets the number of cloud resources that will be newly created.</summary>
    [ObservableProperty] private int cloudNew;

    /// <summary>Gets the number of cloud resources that already exist in Docker.</summary>
    [ObservableProperty] private int cloudExisting;

    /// <summary>Gets the number of local (on-device) resources to be restored.</summary>
    [ObservableProperty] private int localCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfirmRestoreDockerResourcesDialogViewModel"/> class.
    /// </summary>
    /// <param name="resources">The list of resources to be restored.</param>
    public ConfirmRestoreDockerResourcesDialogViewModel(IReadOnlyList<ResourceRestoreDisplayItem> resources)
    {
        // A null list throws here, before the collection view is built.
        ArgumentNullException.ThrowIfNull(resources);
        Resources = new DataGridCollectionView(resources);

        // Deferring the refresh sorts the view once instead of once per added description.
        using (Resources.DeferRefresh())
        {
            Resources.SortDescriptions.Add(DataGridSortDescription.FromPath(
                nameof(ResourceRestoreDisplayItem.ResourceCategory),
                ListSortDirection.Ascending));
        }

        Total = resources.Count;
        // Already-restored items count as local; the other items split into new and existing by
        // IsCreateNew.
        CloudNew = resources.Count(r => !r.AlreadyRestored && r.IsCreateNew);
        CloudExisting = resources.Count(r => !r.AlreadyRestored && !r.IsCreateNew);
        // So Total always equals CloudNew + CloudExisting + LocalCount.
        LocalCount = resources.Count(r => r.AlreadyRestored);
    }
}

/// <summary>View model for the restore inference engines confirmation dialog.</summary>
public partial class ConfirmRestoreInferenceEnginesDialogViewModel : ObservableObject
{
    /// <summary>Gets the list of engines to be restored (cloud and local).</summary>
    public DataGridCollectionView Engines { get; }

    [ObservableProperty]
    private int total;

    [ObservableProperty]
    private int cloudNew;

    [ObservableProperty]
    private int cloudExisting;

    [ObservableProperty]
    private int localCount;

    /// <summary>Initializes a new instance of the <see cref="ConfirmRestoreInferenceEnginesDialogViewModel"/> class.</summary>
    public ConfirmRestoreInferenceEnginesDialogViewModel(IReadOnlyList<InferenceEngineRestoreDisplayItem> engines)
    {
        ArgumentNullException.ThrowIfNull(engines);
        Engines = new DataGridCollectionView(engines);

        // The sort is applied once, when the deferral ends.
        using (Engines.DeferRefresh())
        {
            Engines.SortDescriptions.Add(DataGridSortDescription.FromPath(
                nameof(InferenceEngineRestoreDisplayItem.EngineType),
                ListSortDirection.Ascending));
        }

        Total = engines.Count;
        // Same split as the resources view model: already restored counts as local, the rest is
        // new or existing.
        CloudNew = engines.Count(e => !e.AlreadyRestored && e.IsCreateNew);
        CloudExisting = engines.Count(e => !e.AlreadyRestored && !e.IsCreateNew);
        LocalCount = engines.Count(e => e.AlreadyRestored);
    }
}
