using System.ComponentModel;
using System.Runtime.CompilerServices;
using CaldaDex.Services.Datacenter;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// One Docker resource offered for restore: a cloud resource (from a cloud tank) or a local one.
/// </summary>
public partial record ResourceRestoreDisplayItem : INotifyPropertyChanged
{
    private bool _isSelected;
    private string? _fitToken;

    public string Name { get; init; } = string.Empty;
    public string ResourceCategory { get; init; } = string.Empty;
    public string TankType { get; init; } = string.Empty;

    /// <summary>True when restoring creates the resource, false when it updates an existing one.</summary>
    public bool IsCreateNew { get; init; }
    public bool AlreadyRestored { get; init; }

    public int? NumCpus { get; init; }
    public double? Memory { get; init; }
    public double? Disk { get; init; }
    public int? Gpus { get; init; }
    public string? Type { get; init; }

    public bool IsCloud => TankType == TankManager.CloudTankType || TankType == TankManager.CloudV2TankType;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Machine size a new cloud resource needs; null when the item carries no size.</summary>
    public string? FitToken
    {
        get => _fitToken;
        set
        {
            if (_fitToken == value) return;
            _fitToken = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public static ResourceRestoreDisplayItem ForCloud(string name, bool isCreateNew, bool alreadyRestored = false)
        => new() { Name = name, TankType = TankManager.CloudTankType, IsCreateNew = isCreateNew, AlreadyRestored = alreadyRestored };

    /// <summary>A local resource is on this machine already, so it counts as restored.</summary>
    public static ResourceRestoreDisplayItem ForLocal(string name)
        => new() { Name = name, AlreadyRestored = true };
}
