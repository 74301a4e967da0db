/*
 * Holds the caller's engine items and turns their IsSelected changes into change notifications for
 * SelectedEngines and SelectedCountLabel, which are recomputed on every read. The commands act on
 * every item, since no filter exists here. The handlers are attached in the constructor and are
 * not removed in the code shown.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Selection over the inference engines offered for restore. The commands set IsSelected on the
/// caller's items.
/// </summary>
public partial class RestoreInferenceEnginesDialogViewModel : ObservableObject
{
    private readonly IReadOnlyList<InferenceEngineRestoreDisplayItem> _engines;

    /// <summary>
    /// A new list is built on every read; with 2 of 5 items selected, the label reads "2 selected".
    /// </summary>
    public IReadOnlyList<InferenceEngineRestoreDisplayItem> SelectedEngines => _engines.Where(e => e.IsSelected).ToList();

    public string SelectedCountLabel => $"{SelectedEngines.Count} selected";

    public RestoreInferenceEnginesDialogViewModel(IReadOnlyList<InferenceEngineRestoreDisplayItem> engines)
    {
        _engines = engines;
        foreach (var engine in _engines)
            engine.PropertyChanged += OnEnginePropertyChanged;
    }

    [RelayCommand]
    private void SelectAll()
    {
        // The IsSelected setter raises an event only on a real change, so items that were already
        // selected cause no notification.
        foreach (var e in _engines)
            e.IsSelected = true;
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var e in _engines)
            e.IsSelected = false;
    }

    private void OnEnginePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InferenceEngineRestoreDisplayItem.IsSelected)) return;
        OnPropertyChanged(nameof(SelectedEngines));
        OnPropertyChanged(nameof(SelectedCountLabel));
    }
}
