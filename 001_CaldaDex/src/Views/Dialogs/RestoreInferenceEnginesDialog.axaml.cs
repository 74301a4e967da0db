/*
 * Window listing the inference engines for a restore, with select-all and deselect-all buttons.
 * The handlers set IsSelected on each engine in the list the constructor received, so the caller
 * sees the selection on its own items once the window closes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using CaldaDex.Services.Datacenter;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Views.Dialogs;

public partial class RestoreInferenceEnginesDialog : Window
{
    public IEnumerable<InferenceEngineRestoreDisplayItem> Engines { get; }

    public bool HasEngines => Engines.Any();

    public RestoreInferenceEnginesDialog()
    {
        Engines = Array.Empty<InferenceEngineRestoreDisplayItem>();
        InitializeComponent();
    }

    public RestoreInferenceEnginesDialog(IReadOnlyList<InferenceEngineRestoreDisplayItem> engines)
    {
        Engines = engines;
        InitializeComponent();
        DataContext = this;
    }

    private void SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var engine in Engines)
            engine.IsSelected = true;
    }

    private void DeselectAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var engine in Engines)
            engine.IsSelected = false;
    }
}
