namespace CaldaDex.Services.Status;

/// <summary>
/// Internal tracker to associate StatusTasks with their completion sources
/// </summary>
internal class TaskCompletionTracker
{
    public StatusService Service { get; }
    public CaldaDex.Models.Status.StatusTask Task { get; }
    public DateTime StartTime { get; }
    
    public TaskCompletionTracker(StatusService service, CaldaDex.Models.Status.StatusTask task)
    {
        Service = service;
        Task = task;
        // StartTime is taken in UTC when the tracker is built, so elapsed time can be measured
        // against DateTime.UtcNow without local clock shifts.
        StartTime = DateTime.UtcNow;
    }
}
