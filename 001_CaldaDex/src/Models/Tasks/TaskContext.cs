using System;
using System.Threading;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// The task the current async flow is working for. Tasks created while it is set become its
/// children.
/// </summary>
public static class TaskContext
{
    private static readonly AsyncLocal<StatusTaskBase?> CurrentTask = new();

    public static StatusTaskBase? Current => CurrentTask.Value;

    /// <summary>
    /// Makes the task current until the returned scope is disposed, which restores the previous one.
    /// </summary>
    public static IDisposable SetCurrent(StatusTaskBase task)
    {
        var scope = new Scope(CurrentTask.Value);
        CurrentTask.Value = task;
        return scope;
    }

    private sealed class Scope(StatusTaskBase? previous) : IDisposable
    {
        public void Dispose() => CurrentTask.Value = previous;
    }
}
