namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Outcome of a restore, handed to <see cref="RestoreProgressDialogViewModel.RequestClose"/>.
/// </summary>
public class RestoreSummary
{
    /// <summary>Number of quotas the restore updated.</summary>
    public int QuotaUpdated { get; init; }
}
