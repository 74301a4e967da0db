namespace CaldaDex.Models.Tasks;

/// <summary>
/// Terminal + lifecycle states of a model operation task (ModelImportTask).
/// Mirrors FileTransferStatus
/// but scoped to model storage so later summarization/UI code can pattern-match
/// on a model-specific type.
/// </summary>
public enum ModelImportStatus
{
    /// <summary>
    /// Pending is zero and so is the default. Values follow declaration order, so do not insert
    /// members mid-list.
    /// </summary>
    Pending,
    InProgress,

    /// <summary>User paused the operation (only Import uses this today).</summary>
    Paused,

    /// <summary>
    /// Completed, Failed and Cancelled are the terminal states the summary describes.
    /// </summary>
    Completed,
    Failed,
    Cancelled
}
