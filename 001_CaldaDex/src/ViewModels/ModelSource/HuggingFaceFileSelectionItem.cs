/*
 * Pairs a file record with an observable selection flag so the UI can tick files in a list,
 * passing the file's name and size straight through.
 */
using CaldaDex.Models.Library;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels.ModelSource;

/// <summary>
/// Wrapper around <see cref="HuggingFaceFile"/> for selection in the UI.
/// </summary>
public partial class HuggingFaceFileSelectionItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public HuggingFaceFile File { get; }

    public string Name => File.Name;
    public string SizeDisplay => File.SizeDisplay;

    public HuggingFaceFileSelectionItem(HuggingFaceFile file, bool isSelected = false)
    {
        File = file;
        // Assigning the field rather than the property skips change notification during
        // construction.
        _isSelected = isSelected;
    }
}
