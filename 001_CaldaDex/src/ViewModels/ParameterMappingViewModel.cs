using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

/// <summary>
/// View model for an individual service parameter mapping row in the ServiceConfigurationView.
/// </summary>
public partial class ParameterMappingViewModel : ViewModelBase
{
    [ObservableProperty] private string _parameterName = string.Empty;
    [ObservableProperty] private string _jsonPath = string.Empty;
    [ObservableProperty] private bool _isValidPath = true;

    /// <summary>
    /// Observable list of available JSON field names offered as choices.
    /// </summary>
    public ObservableCollection<string> AvailableNames { get; } = [];

    /// <summary>
    /// Synchronizes the dynamically extracted JSON properties with the autocomplete choices.
    /// </summary>
    public void SyncAvailableNames(System.Collections.Generic.List<string> target)
    {
        // Remove entries that are no longer present in the source.
        for (int i = AvailableNames.Count - 1; i >= 0; i--)
        {
            // Comparison ignores case, so a name whose case differs from the source is kept in its
            // old spelling, not replaced.
            if (!target.Contains(AvailableNames[i], System.StringComparer.OrdinalIgnoreCase))
                AvailableNames.RemoveAt(i);
        }
        // Add new entries that were not previously known.
        foreach (var name in target)
        {
            // Adding in place, rather than replacing the list, keeps the autocomplete's current
            // items; duplicates in the target that differ only in case are added once.
            if (!AvailableNames.Contains(name, System.StringComparer.OrdinalIgnoreCase))
                AvailableNames.Add(name);
        }
    }

    public ParameterMappingViewModel() { }

    public ParameterMappingViewModel(string parameterName, string jsonPath)
    {
        ParameterName = parameterName;
        JsonPath = jsonPath;
    }

    /// <summary>
    /// Gives "name=path", with no escaping of an "=" inside either part.
    /// </summary>
    public override string ToString() => $"{ParameterName}={JsonPath}";
}
