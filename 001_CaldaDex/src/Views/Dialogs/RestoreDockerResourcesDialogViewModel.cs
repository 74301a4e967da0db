using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Selection over the Docker resources offered for restore. The commands set IsSelected on the
/// caller's items and work on the items the search leaves visible.
/// </summary>
public partial class RestoreDockerResourcesDialogViewModel : ObservableObject
{
    private readonly IReadOnlyList<ResourceRestoreDisplayItem> _resources;

    [ObservableProperty] private string searchQuery = string.Empty;

    public ObservableCollection<ResourceRestoreDisplayItem> FilteredResources { get; } = new();

    public IReadOnlyList<ResourceRestoreDisplayItem> SelectedResources => _resources.Where(r => r.IsSelected).ToList();

    public string SelectedCountLabel => $"{SelectedResources.Count} selected";

    public RestoreDockerResourcesDialogViewModel(IReadOnlyList<ResourceRestoreDisplayItem> resources)
    {
        _resources = resources;
        foreach (var resource in _resources)
        {
            // A new cloud resource with a known size gets the machine size it needs.
            if (resource.IsCloud && resource.IsCreateNew
                && resource.NumCpus.HasValue && resource.Memory.HasValue
                && resource.Disk.HasValue && resource.Gpus.HasValue)
            {
                resource.FitToken = BuildFitToken(resource);
            }
            resource.PropertyChanged += OnResourcePropertyChanged;
        }
        ApplyFilter();
    }

    partial void OnSearchQueryChanged(string value) => ApplyFilter();

    /// <summary>Selects every visible item except cloud items that are already restored.</summary>
    [RelayCommand]
    private void SelectAll()
    {
        foreach (var r in FilteredResources)
            r.IsSelected = !r.IsCloud || !r.AlreadyRestored;
    }

    /// <summary>Selects the visible cloud items still to restore and clears the local ones.</summary>
    [RelayCommand]
    private void SelectCloudOnly()
    {
        foreach (var r in FilteredResources)
            r.IsSelected = r.IsCloud && !r.AlreadyRestored;
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var r in FilteredResources)
            r.IsSelected = false;
    }

    [RelayCommand]
    private void ClearSearch() => SearchQuery = string.Empty;

    private void ApplyFilter()
    {
        FilteredResources.Clear();
        foreach (var r in _resources)
        {
            if (string.IsNullOrWhiteSpace(SearchQuery)
                || r.Name.Contains(SearchQuery.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                FilteredResources.Add(r);
            }
        }
    }

    private void OnResourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ResourceRestoreDisplayItem.IsSelected)) return;
        OnPropertyChanged(nameof(SelectedResources));
        OnPropertyChanged(nameof(SelectedCountLabel));
    }

    private static string BuildFitToken(ResourceRestoreDisplayItem r)
    {
        var size = $"{r.NumCpus} CPU · {r.Memory:0.#} GB RAM · {r.Disk:0.#} GB disk · {r.Gpus} GPU";
        return string.IsNullOrWhiteSpace(r.Type) ? size : $"{r.Type} · {size}";
    }
}
