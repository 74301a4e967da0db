namespace CaldaDex.Models.Status;

/// <summary>
/// Status of a model transfer operation
/// </summary>
public enum TransferStatus
{
    /// <summary>
    /// Pending is zero, so a new, unset transfer reads as Pending.
    /// </summary>
    Pending,
    InProgress,
    Paused,
    Completed,
    Failed,
    Aborted
}
