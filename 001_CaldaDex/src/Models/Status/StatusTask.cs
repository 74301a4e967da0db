/*
 * Tracks one long-running operation for the status area as an observable object, where each
 * annotated field becomes a generated property that raises change notifications. A task starts
 * Running with indeterminate progress at 0. UpdateProgress switches it to determinate progress,
 * and Complete, Fail or Cancel set a final state and EndTime. Any message passed to those calls
 * goes through AddMessage, which appends it to Messages on the UI thread and copies its text and
 * type into Description and StatusType.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldaDex.Services.Status;

namespace CaldaDex.Models.Status;

/// <summary>
/// Represents a status task that appears in the status area
/// </summary>
public partial class StatusTask : ObservableObject
{
    [ObservableProperty]
    private string _id;

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _description;

    [ObservableProperty]
    private StatusTaskType _taskType;

    [ObservableProperty]
    private StatusTaskState _state;

    [ObservableProperty]
    private StatusType _statusType;

    [ObservableProperty]
    private double _progressPercentage;

    [ObservableProperty]
    private bool _isIndeterminate;

    [ObservableProperty]
    private bool _isMinimized;

    [ObservableProperty]
    private DateTime _startTime;

    [ObservableProperty]
    private DateTime? _endTime;

    public ObservableCollection<StatusMessage> Messages { get; }
    
    /// <summary>
    /// Recomputed on each read, newest message first; the CollectionChanged handler wired in the
    /// constructor raises a change for it so bound views refresh.
    /// </summary>
    public System.Collections.Generic.IEnumerable<StatusMessage> MessagesReversed => Messages.Reverse();

    /// <summary>
    /// While EndTime is null the span keeps growing against the current UTC clock. Once EndTime is
    /// set it is fixed: a start of 10:00:00 and an end of 10:00:42 give 42 seconds.
    /// </summary>
    public TimeSpan ElapsedTime => (EndTime ?? DateTime.UtcNow) - StartTime;

    /// <summary>
    /// Main tasks are the only kind that cannot be closed.
    /// </summary>
    public bool CanClose => TaskType != StatusTaskType.Main;

    public string Icon
    {
        get
        {
            return State switch
            {
                StatusTaskState.Running => "\uf110", // spinner
                StatusTaskState.Completed => "\uf00c", // check
                StatusTaskState.Failed => "\uf00d", // times
                StatusTaskState.Cancelled => "\uf05e", // ban
                _ => "\uf013" // cog
            };
        }
    }

    public string StateColor
    {
        get
        {
            return State switch
            {
                StatusTaskState.Running => "#3B82F6", // Blue
                StatusTaskState.Completed => "#10B981", // Green
                StatusTaskState.Failed => "#EF4444", // Red
                StatusTaskState.Cancelled => "#6B7280", // Gray
                _ => "#6B7280"
            };
        }
    }

    /// <summary>
    /// Fields are assigned directly, so no change notifications fire during construction.
    /// </summary>
    public StatusTask(string id, string title, StatusTaskType taskType)
    {
        _id = id;
        _title = title;
        _description = string.Empty;
        _taskType = taskType;
        _state = StatusTaskState.Running;
        _statusType = StatusType.Info;
        _progressPercentage = 0;
        _isIndeterminate = true;
        _isMinimized = false;
        _startTime = DateTime.UtcNow;
        Messages = [];
        Messages.CollectionChanged += (s, e) => OnPropertyChanged(nameof(MessagesReversed));
    }

    public void AddMessage(string message, StatusType type = StatusType.Info)
    {
        var statusMessage = new StatusMessage
        {
            Timestamp = DateTime.UtcNow,
            Message = message,
            Type = type
        };

        // Collection and property changes are made on the UI thread. When called from another
        // thread, Invoke blocks the caller until the update has run.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Messages.Add(statusMessage);
            Description = message;
            StatusType = type;
        }
        else
        {
            Dispatcher.UIThread.Invoke(() =>
            {
                Messages.Add(statusMessage);
                Description = message;
                StatusType = type;
            });
        }
    }

    public void UpdateProgress(double percentage, string? message = null)
    {
        // Out-of-range values are clamped, so 120 becomes 100 and -5 becomes 0.
        ProgressPercentage = Math.Clamp(percentage, 0, 100);
        IsIndeterminate = false;
        
        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message);
        }
    }

    public void Complete(string? message = null)
    {
        State = StatusTaskState.Completed;
        EndTime = DateTime.UtcNow;
        ProgressPercentage = 100;
        IsIndeterminate = false;

        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message, StatusType.Success);
        }
    }

    public void Fail(string? message = null)
    {
        // Unlike Complete, Fail and Cancel leave ProgressPercentage at whatever value it last had.
        State = StatusTaskState.Failed;
        EndTime = DateTime.UtcNow;
        IsIndeterminate = false;

        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message, StatusType.Error);
        }
    }

    public void Cancel(string? message = null)
    {
        State = StatusTaskState.Cancelled;
        EndTime = DateTime.UtcNow;
        IsIndeterminate = false;

        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message, StatusType.Warning);
        }
    }
}
