/*
 * Keeps a registry of status tasks keyed by Id and mirrors it into the observable ActiveTasks
 * collection for the UI. Track and Untrack change the concurrent dictionary at once on the calling
 * thread. Collection changes and the TaskCreated and TaskClosed events are posted to the Avalonia
 * UI thread, so ActiveTasks can briefly lag the dictionary. A main task, created and tracked in
 * the constructor, carries the messages set by SetStatus. Other tasks untrack themselves about
 * three seconds after reaching Completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CaldaDex.Models;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Mcp;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Status;

public class StatusService : IStatusService, IDisposable
{
    private readonly ILogger<StatusService>? _logger;
    /// <summary>
    /// Duplicate checks go against this dictionary, so a second task with an Id already present is
    /// rejected with a warning rather than replacing the first.
    /// </summary>
    private readonly ConcurrentDictionary<string, StatusTaskBase> _trackedTasks = new();
    private const int AutoResetDelayMs = 5000;
    
    public ObservableCollection<StatusTaskBase> ActiveTasks { get; } = new();
    public SimpleStatusTask MainStatusTask { get; }
    
    public event EventHandler<StatusTaskBase>? TaskCreated;
    public event EventHandler<StatusTaskBase>? TaskClosed;

    public StatusService(ILogger<StatusService>? logger = null)
    {
        _logger = logger;
        
        // Always create main status task
        MainStatusTask = new SimpleStatusTask("main", "Status")
        {
            IsMainTask = true
        };
        Track(MainStatusTask);
    }

    public void Track(StatusTaskBase task)
    {
        if (_trackedTasks.ContainsKey(task.Id))
        {
            _logger?.LogWarning("Task {TaskId} is already being tracked", task.Id);
            return;
        }

        _trackedTasks[task.Id] = task;

        // While an MCP capture is active, each newly tracked task's id and title are also recorded
        // there.
        if (McpTaskCapture.IsCapturing)
        {
            McpTaskCapture.Add(task.Id, task.Title);
        }

        // Subscribe to property changes
        task.PropertyChanged += OnTaskPropertyChanged;

        // Update UI on dispatcher thread
        Dispatcher.UIThread.Post(() =>
        {
            ActiveTasks.Add(task);
            TaskCreated?.Invoke(this, task);
        });

        _logger?.LogDebug("Now tracking task {TaskId}: {Title}", task.Id, task.Title);
    }

    public void Untrack(string taskId)
    {
        if (_trackedTasks.TryRemove(taskId, out var task))
        {
            // Unsubscribe from property changes
            task.PropertyChanged -= OnTaskPropertyChanged;

            // Update UI on dispatcher thread
            Dispatcher.UIThread.Post(() =>
            {
                ActiveTasks.Remove(task);
                TaskClosed?.Invoke(this, task);
            });

            _logger?.LogDebug("Stopped tracking task {TaskId}", taskId);
        }
    }

    private void OnTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not StatusTaskBase task)
            return;

        // Handle state changes
        if (e.PropertyName == nameof(StatusTaskBase.State))
        {
            // Auto-cleanup completed non-main tasks after a delay
            if (task.State == StatusTaskState.Completed && !task.IsMainTask)
            {
                // The continuation runs on a thread-pool thread, and Untrack posts its collection
                // change to the UI thread; if the task was already removed, TryRemove fails and
                // nothing happens.
                Task.Delay(3000).ContinueWith(_ => Untrack(task.Id));
            }
        }
    }

    public void SetStatus(string message, StatusType type = StatusType.Info, bool important = false, bool isBusy = false, bool autoReset = false)
    {
        MainStatusTask.Description = message;
        MainStatusTask.StatusType = type;
        // Description holds only the latest message, while AddMessage also appends it to the
        // task's message history.
        MainStatusTask.AddMessage(message, type);
        MainStatusTask.IsIndeterminate = isBusy;
        
        // IsUrgent is only set here, and neither a later unimportant call nor ClearStatus resets
        // it.
        if (important)
            MainStatusTask.IsUrgent = true;

        // The message is cleared after the delay unless a newer one has replaced it.
        if (autoReset)
        {
            Task.Delay(AutoResetDelayMs).ContinueWith(_ =>
            {
                // The check compares text: setting "Saved" at 0 s and again at 3 s lets the first
                // timer clear it at 5 s.
                if (MainStatusTask.Description == message)
                    ClearStatus();
            });
        }
    }

    public void ClearStatus()
    {
        // IsIndeterminate and the message history are left as they are.
        MainStatusTask.Description = null;
        MainStatusTask.StatusType = StatusType.Info;
    }

    public void Dispose()
    {
        // Unsubscribe from all tasks
        foreach (var task in _trackedTasks.Values)
        {
            task.PropertyChanged -= OnTaskPropertyChanged;
        }
        // ActiveTasks is not emptied here, so it still holds its items after disposal.
        _trackedTasks.Clear();
    }
}
