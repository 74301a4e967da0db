/*
 * Window that summarizes the inference engines awaiting restore and binds to itself. Engines are
 * sorted by EngineType for display. The counts put already-restored engines under local and split
 * the rest into create-new or existing. EngineListText renders one line per engine.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using CaldaDex.Services.Datacenter;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Views.Dialogs;

public partial class ConfirmRestoreInferenceEnginesDialog : Window
{
    public IEnumerable<InferenceEngineRestoreDisplayItem> Engines { get; }

    public int Total { get; }
    public int CloudNew { get; }
    public int CloudExisting { get; }
    public int LocalCount { get; }

    public bool HasEngines => Total > 0;

    public ConfirmRestoreInferenceEnginesDialog()
    {
        Engines = Array.Empty<InferenceEngineRestoreDisplayItem>();
        Total = 0;
        CloudNew = 0;
        CloudExisting = 0;
        LocalCount = 0;
        InitializeComponent();
    }

    public ConfirmRestoreInferenceEnginesDialog(IReadOnlyList<InferenceEngineRestoreDisplayItem> engines)
    {
        // Sorting produces a new list, while the counts read the original input, whose order does
        // not matter.
        Engines = engines.OrderBy(r => r.EngineType).ToList();
        Total = engines.Count;
        CloudNew = engines.Count(e => !e.AlreadyRestored && e.IsCreateNew);
        CloudExisting = engines.Count(e => !e.AlreadyRestored && !e.IsCreateNew);
        LocalCount = engines.Count(e => e.AlreadyRestored);
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// Because IsLocal is AlreadyRestored, the [local] tag matches LocalCount. For example, a
    /// create-new engine that is not restored prints "  [+new] type: name".
    /// </summary>
    public string EngineListText => string.Join("\n", Engines.Select(e =>
        IsLocal(e)
            ? $"  [local] {e.EngineType}: {e.Name}"
            : $"  [{(e.IsCreateNew ? "+new" : "~updated")}] {e.EngineType}: {e.Name}"));

    private static bool IsLocal(InferenceEngineRestoreDisplayItem e)
        => e.AlreadyRestored;
}

public partial record InferenceEngineRestoreDisplayItem
{
    /// <summary>
    /// Builds a cloud engine entry with only Name and IsCreateNew set.
    /// </summary>
    public static InferenceEngineRestoreDisplayItem ForCloud(string name, bool isCreateNew)
        => new() { Name = name, IsCreateNew = isCreateNew };
}
