/*
 * Holds one display group of instances, with its counts, hourly cost, summary strings and an
 * expand toggle. The counts and cost are assigned by the caller, not computed from Instances.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.ViewModels;

public partial class InstanceGroupViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExpandIcon))]
    private bool _isExpanded = true;

    public string GroupName { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public int TotalInstances { get; set; }
    public int RunningInstances { get; set; }
    public decimal TotalHourlyCost { get; set; }
    public ObservableCollection<InstanceViewModel> Instances { get; set; } = new();

    /// <summary>
    /// For example, 3 running of 5 gives "3/5 running".
    /// </summary>
    public string StatusSummary => $"{RunningInstances}/{TotalInstances} running";
    /// <summary>
    /// F2 rounds to two decimals, so 1.234 shows as "$1.23/hour".
    /// </summary>
    public string CostSummary => $"${TotalHourlyCost:F2}/hour";

    public string ExpandIcon => IsExpanded ? "\uF078" : "\uF054"; // ChevronDown / ChevronRight

    [RelayCommand]
    private void ToggleExpanded()
    {
        IsExpanded = !IsExpanded;
    }
}
