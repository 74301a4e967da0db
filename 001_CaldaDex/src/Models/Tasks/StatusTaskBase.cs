using System;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldaDex.Models.Status;
using CaldaDex.Services.Status;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// A task shown in the status area: its state, progress and message history, and the requests the
/// status windows send to it. Subclasses decide what pause, resume and abort do.
/// </summary>
public abstract partial class StatusTaskBase : ObservableObject
{
    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Icon))]
    [NotifyPropertyChangedFor(nameof(CanClose))]
    private StatusTaskState _state;

    [ObservableProperty]
    private StatusType _statusType;

    [ObservableProperty]
    private double _progressPercentage;

    [ObservableProperty]
    private bool _isIndeterminate;

    [ObservableProperty]
    private bool _isUrgent;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private bool _supportsAbort;

    [ObservableProperty]
    private bool _supportsPause;

    [ObservableProperty]
    private DateTime _startTime;

    [ObservableProperty]
    private DateTime? _endTime;

    [ObservableProperty]
    private StatusTaskBase? _parentTask;

    public string Id { get; }

    /// <summary>
    /// The one application-wide status task; it starts collapsed in the status bar.
    /// </summary>
    public bool IsMainTask { get; init; }

    public ObservableCollection<StatusMessage> Messages { get; }

    /// <summary>
    /// Tasks created while this task was the current one (see TaskContext), or linked on restore.
    /// </summary>
    public ObservableCollection<StatusTaskBase> ChildTasks { get; }

    /// <summary>
    /// Counts against the current UTC time while the task runs, and freezes once EndTime is set.
    /// </summary>
    public TimeSpan ElapsedTime => (EndTime ?? DateTime.UtcNow) - StartTime;

    /// <summary>
    /// Only a finished task can be closed.
    /// </summary>
    public bool CanClose => State is StatusTaskState.Completed or StatusTaskState.Failed or StatusTaskState.Cancelled;

    public string Icon
    {
        get
        {
            return State switch
            {
                StatusTaskState.Running => "\uf110", // spinner
                StatusTaskState.Paused => "\uf04c", // pause
                StatusTaskState.Completed => "\uf00c", // check
                StatusTaskState.Failed => "\uf00d", // times
                StatusTaskState.Cancelled => "\uf05e", // ban
                _ => "\uf013" // cog
            };
        }
    }

    protected StatusTaskBase(string id, string title)
    {
        Id = id;
        _title = title;
        _state = StatusTaskState.Pending;
        _statusType = StatusType.Info;
        // Progress stays indeterminate until the first UpdateProgress or an end state.
        _isIndeterminate = true;
        _startTime = DateTime.UtcNow;
        Messages = [];
        ChildTasks = [];

        // A task created while another task runs (TaskContext.SetCurrent) becomes its child.
        var parent = TaskContext.Current;
        if (parent != null)
        {
            _parentTask = parent;
            OnUIThread(() => parent.ChildTasks.Add(this));
        }
    }

    partial void OnStateChanged(StatusTaskState value)
    {
        // IsPaused follows the state, so a task restored as Paused resumes through ResumeTask.
        IsPaused = value == StatusTaskState.Paused;
    }

    public void AddMessage(string message, StatusType type = StatusType.Info)
    {
        var statusMessage = new StatusMessage
        {
            Timestamp = DateTime.UtcNow,
            Message = message,
            Type = type
        };

        // Messages is bound to the UI, so it is only changed on the UI thread. The latest message
        // also becomes the task's description and status type.
        OnUIThread(() =>
        {
            Messages.Add(statusMessage);
            Description = message;
            StatusType = type;
        });
    }

    public void UpdateProgress(double percentage, string? message = null)
    {
        // Out-of-range values are pinned, e.g. 150 gives 100 and -5 gives 0.
        ProgressPercentage = Math.Clamp(percentage, 0, 100);
        IsIndeterminate = false;

        // Null or whitespace text updates progress without logging anything.
        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message);
        }
    }

    /// <summary>
    /// Asks the task to stop for good. A task that does not support abort ignores it.
    /// </summary>
    public virtual void RequestAbort()
    {
    }

    /// <summary>
    /// Asks the task to pause. A task that does not support pause ignores it.
    /// </summary>
    public virtual void RequestPause()
    {
    }

    /// <summary>
    /// Asks a paused task to carry on. A task that does not support pause ignores it.
    /// </summary>
    public virtual void RequestResume()
    {
    }

    /// <summary>
    /// Runs the action at once on the UI thread, or blocks until the UI thread has run it.
    /// </summary>
    private static void OnUIThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Invoke(action);
        }
    }
}
