using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// State of the restore progress dialog. Closing before <see cref="RequestClose"/> counts as a cancel.
/// </summary>
public partial class RestoreProgressDialogViewModel : ObservableObject
{
    [ObservableProperty] private bool isExecuting;
    [ObservableProperty] private bool isComplete;
    [ObservableProperty] private bool closeIsCancel = true;
    [ObservableProperty] private RestoreSummary? result;

    /// <summary>Ends the restore with its summary; closing afterwards is no longer a cancel.</summary>
    public void RequestClose(RestoreSummary summary)
    {
        Result = summary;
        IsExecuting = false;
        IsComplete = true;
        CloseIsCancel = false;
    }
}
