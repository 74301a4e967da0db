using CaldaDex.Models.Hosting;

namespace CaldaDex.Services.Hosts;

/// <summary>
/// Event data for IHostingService.InstancesChanged: which instance changed and how.
/// </summary>
public class InstancesChangedEventArgs : EventArgs
{
    /// <summary>
    /// Gets the type of change that occurred (Added, Removed or Updated).
    /// </summary>
    public InstanceChangeType ChangeType { get; }

    /// <summary>
    /// Gets the instance that was changed.
    /// </summary>
    public Instance Instance { get; }

    public InstancesChangedEventArgs(InstanceChangeType changeType, Instance instance)
    {
        ChangeType = changeType;
        Instance = instance;
    }
}
