namespace CaldaDex.Models.Hosting;

/// <summary>
/// Standardized instance status across all hosting providers
/// </summary>
public enum InstanceStatus
{
    /// <summary>
    /// Values are implicit and follow declaration order, so reordering members changes their
    /// numbers.
    /// </summary>
    Creating,
    Running,
    Stopped,
    Failed,
    Terminated,
    Starting,
    Stopping,
    Unknown
}
