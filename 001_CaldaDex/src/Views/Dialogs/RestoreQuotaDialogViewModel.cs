/*
 * Counts selections over caller-owned quota rows and resources and recomputes each count on read.
 * The handlers forward only IsSelected changes, so the bound counts refresh. Changes to Replace
 * are not forwarded, and no count depends on them.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Selection over the quota rows and the cloud resources of a restore, and which quotas the
/// restore replaces.
/// </summary>
public partial class RestoreQuotaDialogViewModel : ObservableObject
{
    private readonly IReadOnlyList<QuotaRestoreDisplayItem> _quotaResources;
    private readonly IReadOnlyList<ResourceRestoreDisplayItem> _resources;

    /// <summary>
    /// Only selected cloud items count here; with two selected new cloud items and one selected
    /// local item, CloudNewCount is 2.
    /// </summary>
    public int CloudNewCount => _resources.Count(r => r.IsSelected && r.IsCloud && r.IsCreateNew);
    public int CloudExistingCount => _resources.Count(r => r.IsSelected && r.IsCloud && !r.IsCreateNew);

    /// <summary>Selected quota rows whose requirement is above the limit.</summary>
    public int SelectedShortfallsCount => _quotaResources.Count(q => q.IsSelected && q.HasShortfall);

    public RestoreQuotaDialogViewModel(
        IReadOnlyList<QuotaRestoreDisplayItem> quotaResources,
        IReadOnlyList<ResourceRestoreDisplayItem> resources)
    {
        _quotaResources = quotaResources;
        _resources = resources;
        foreach (var q in _quotaResources)
            q.PropertyChanged += OnQuotaPropertyChanged;
        foreach (var r in _resources)
            r.PropertyChanged += OnResourcePropertyChanged;
    }

    /// <summary>Selects every cloud resource and every quota row.</summary>
    [RelayCommand]
    private void SelectAllCloudResources()
    {
        // Local resources keep their current selection.
        foreach (var r in _resources.Where(r => r.IsCloud))
            r.IsSelected = true;
        foreach (var q in _quotaResources)
            q.IsSelected = true;
    }

    /// <summary>Marks the selected quota rows for replacement.</summary>
    [RelayCommand]
    private void ReplaceSelected()
    {
        // Replace is only ever set to true here; deselecting a row afterwards does not clear it.
        foreach (var q in _quotaResources.Where(q => q.IsSelected))
            q.Replace = true;
    }

    [RelayCommand]
    private void DeselectShortfalls()
    {
        // Rows without a shortfall keep their selection, and unlimited rows (Limit -1) never have
        // a shortfall.
        foreach (var q in _quotaResources.Where(q => q.HasShortfall))
            q.IsSelected = false;
    }

    [RelayCommand]
    private void SelectShortfallsOnly()
    {
        // A row with Limit 4 and Required 6 becomes selected; a row with Limit -1 becomes
        // deselected.
        foreach (var q in _quotaResources)
            q.IsSelected = q.HasShortfall;
    }

    private void OnQuotaPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsSelected is the only change that matters, since Required and Limit are init-only.
        if (e.PropertyName == nameof(QuotaRestoreDisplayItem.IsSelected))
            OnPropertyChanged(nameof(SelectedShortfallsCount));
    }

    private void OnResourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ResourceRestoreDisplayItem.IsSelected)) return;
        OnPropertyChanged(nameof(CloudNewCount));
        OnPropertyChanged(nameof(CloudExistingCount));
    }
}
