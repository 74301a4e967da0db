namespace CaldaDex.Models.Tasks;

/// <summary>
/// Lifecycle state of a long-running background task. Uniform across all task types (file transfer,
/// deployment, provisioning...) so the UI can show one consistent dialog.
/// </summary>
public enum StatusTaskState
{
    /// <summary>
    /// Pending is zero, so an unset state reads as Pending. Keep the order stable because the
    /// numeric values depend on it.
    /// </summary>
    Pending,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled
}
