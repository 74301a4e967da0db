using CaldaDex.Models.Tasks;
using System.Collections.ObjectModel;

namespace CaldaDex.Services.Status;

/// <summary>
/// Service for tracking application tasks and statuses for inspection
/// by support agents from the Help About screen
/// </summary>
public interface IStatusService
{
    /// <summary>
    /// Collection of currently active tasks across the application
    /// </summary>
    ObservableCollection<StatusTaskBase> ActiveTasks { get; }

    /// <summary>
    /// The main status task
    /// </summary>
    SimpleStatusTask MainStatusTask { get; }
    
    /// <summary>
    /// Event fired when a new task is created
    /// </summary>
    event EventHandler<StatusTaskBase>? TaskCreated;

    /// <summary>
    /// Event fired when a task is closed
    /// </summary>
    event EventHandler<StatusTaskBase>? TaskClosed;

    /// <summary>
    /// Track a task
    /// </summary>
    void Track(StatusTaskBase task);

    /// <summary>
    /// Untrack a task
    /// </summary>
    void Untrack(string taskId);

    /// <summary>
    /// Set main status message; isBusy shows the main task as working, autoReset clears the
    /// message again after a few seconds
    /// </summary>
    void SetStatus(string message, StatusType type = StatusType.Info, bool important = false, bool isBusy = false, bool autoReset = false);

    /// <summary>
    /// Clear main status
    /// </summary>
    void ClearStatus();
}

/// <summary>
/// Type of status message
/// </summary>
public enum StatusType
{
    /// <summary>
    /// Default severity used by SetStatus when no type is passed.
    /// </summary>
    Info,
    /// <summary>
    /// Reports that an operation has completed.
    /// </summary>
    Success,
    /// <summary>
    /// Something needs attention but has not failed.
    /// </summary>
    Warning,
    /// <summary>
    /// An operation has failed.
    /// </summary>
    Error
}
