using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CaldaDex.Views.Dialogs;

/// <summary>Mode that determines the verb and warning text shown by <see cref="ConfirmRemoveModelDialog"/>.</summary>
public enum RemoveModelMode
{
    /// <summary>Hugging Face / Civitai remote reference -- index entry only, no files were copied.</summary>
    Remote = 2,
    /// <summary>Local model whose files were copied into the library at import time.</summary>
    LocalCopy = 1,
    /// <summary>Local model added by reference -- source folder is preserved on disk regardless.</summary>
    LocalReference = 0,
}

/// <summary>
/// Confirmation dialog shown before removing a model from the library.
/// </summary>
public partial class ConfirmRemoveModelDialog : Window
{
    /// <summary>Design-time / Rider preview constructor -- remote mode.</summary>
    public ConfirmRemoveModelDialog()
    {
        // The design-time constructor uses empty strings so bindings never see null.
        ModelName = string.Empty;
        SourcePathDisplay = string.Empty;
        SourceSizeDisplay = string.Empty;
        // The preview shows remote mode.
        Mode = RemoveModelMode.Remote;
        InitializeComponent();
        // The window binds to itself, so DataContext must be set after InitializeComponent.
        DataContext = this;
    }

    /// <summary>Primary constructor that takes a mode and the model's source path / size.</summary>
    public ConfirmRemoveModelDialog(
        string modelName,
        RemoveModelMode mode,
        string sourcePathDisplay,
        string sourceSizeDisplay)
    {
        ModelName = modelName;
        Mode = mode;
        // Null path and size become empty strings; the size line in the view is hidden when the
        // size is empty.
        SourcePathDisplay = sourcePathDisplay ?? string.Empty;
        SourceSizeDisplay = sourceSizeDisplay ?? string.Empty;
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>Backward-compatible ctor matching the pre-Mode signature.</summary>
    public ConfirmRemoveModelDialog(string modelName, bool isLocalModel)
        : this(modelName, isLocalModel ? RemoveModelMode.LocalCopy : RemoveModelMode.Remote, string.Empty, string.Empty)
    {
    }

    /// <summary>Name of the model being removed, shown in the confirmation message.</summary>
    public string ModelName { get; }

    /// <summary>The removal mode -- drives the explanatory text shown.</summary>
    public RemoveModelMode Mode { get; }

    /// <summary>Convenience: <c>true</c> when the mode is <see cref="RemoveModelMode.Remote"/>.</summary>
    public bool IsRemote => Mode == RemoveModelMode.Remote;

    /// <summary>Convenience: <c>true</c> when the mode is <see cref="RemoveModelMode.LocalCopy"/>.</summary>
    public bool IsLocalCopy => Mode == RemoveModelMode.LocalCopy;

    /// <summary>Convenience: <c>true</c> when the mode is <see cref="RemoveModelMode.LocalReference"/>.</summary>
    public bool IsLocalReference => Mode == RemoveModelMode.LocalReference;

    /// <summary>Convenience: <c>true</c> for any local model mode.</summary>
    public bool IsLocalModel => Mode == RemoveModelMode.LocalCopy || Mode == RemoveModelMode.LocalReference;

    /// <summary>Path shown for local models: the source folder for a reference, the library directory for a copy.</summary>
    public string SourcePathDisplay { get; }

    /// <summary>Human-readable size of the source path (formatted by the caller).</summary>
    public string SourceSizeDisplay { get; }

    /// <summary>Whether to also delete copied files in the managed library (LocalCopy only).</summary>
    public bool AlsoDeleteFiles { get; set; } = true;

    /// <summary>
    /// The dialog result is false for cancel; callers read it from ShowDialog.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    /// <summary>
    /// True confirms the removal; the AlsoDeleteFiles choice is read separately from the dialog.
    /// </summary>
    private void Remove_Click(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }
}
