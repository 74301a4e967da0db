namespace CaldaDex.Models.Tasks;

/// <summary>
/// Represents the current status of a file transfer operation.
/// </summary>
public enum FileTransferStatus
{
    /// <summary>
    /// Transfer is pending and has not started yet.
    /// </summary>
    Pending,
    
    /// <summary>
    /// Transfer is currently in progress.
    /// </summary>
    InProgress,

    /// <summary>
    /// Transfer is paused and can be resumed.
    /// </summary>
    Paused,
    
    /// <summary>
    /// Transfer completed successfully.
    /// </summary>
    Completed,
    
    /// <summary>
    /// Transfer failed with an error.
    /// </summary>
    Failed,
    
    /// <summary>
    /// Transfer was cancelled by user.
    /// </summary>
    Cancelled
}
