using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// One inference engine offered for restore: a cloud engine or the local one.
/// </summary>
public partial record InferenceEngineRestoreDisplayItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public string Name { get; init; } = string.Empty;
    public string EngineType { get; init; } = string.Empty;

    /// <summary>True when restoring creates the engine, false when it updates an existing one.</summary>
    public bool IsCreateNew { get; init; }
    public bool AlreadyRestored { get; init; }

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

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>The local engine is on this machine already, so it counts as restored.</summary>
    public static InferenceEngineRestoreDisplayItem ForLocal(string name)
        => new() { Name = name, AlreadyRestored = true };
}
