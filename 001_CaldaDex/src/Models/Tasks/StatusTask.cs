using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CaldaDex.Services.Status;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// A status task that ends with a result. Awaiting it gives the result, throws the exception it
/// failed with, or throws TaskCanceledException when it was cancelled.
/// </summary>
public class StatusTask<T> : StatusTaskBase
{
    private readonly TaskCompletionSource<T> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Set by Complete before the state changes, so State change handlers can read it.
    /// </summary>
    public T? Result { get; private set; }

    public StatusTask(string title)
        : this(Guid.NewGuid().ToString(), title)
    {
    }

    protected StatusTask(string id, string title)
        : base(id, title)
    {
    }

    public void Start(string? message = null)
    {
        State = StatusTaskState.Running;

        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message);
        }
    }

    public void Complete(T result, string? message = null)
    {
        Result = result;
        State = StatusTaskState.Completed;
        EndTime = DateTime.UtcNow;
        // Only completion forces progress to 100; Fail and Cancel keep the last value.
        ProgressPercentage = 100;
        IsIndeterminate = false;

        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message, StatusType.Success);
        }

        _completion.TrySetResult(result);
    }

    public void Fail(Exception exception, string? message = null)
    {
        State = StatusTaskState.Failed;
        EndTime = DateTime.UtcNow;
        IsIndeterminate = false;

        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message, StatusType.Error);
        }

        _completion.TrySetException(exception);
        // Most tasks are only watched, never awaited: reading Exception marks it observed, so a
        // failure is not reported again as an unobserved task exception.
        _ = _completion.Task.Exception;
    }

    protected void Cancel(string? message = null)
    {
        State = StatusTaskState.Cancelled;
        EndTime = DateTime.UtcNow;
        IsIndeterminate = false;

        if (!string.IsNullOrWhiteSpace(message))
        {
            AddMessage(message, StatusType.Warning);
        }

        _completion.TrySetCanceled();
    }

    public TaskAwaiter<T> GetAwaiter() => _completion.Task.GetAwaiter();
}
