namespace CaldaDex.Models.Tasks;

/// <summary>
/// Generic deployment phases that can be used by any deployment task
/// </summary>
public enum DeploymentPhase
{
    /// <summary>
    /// WaitingForInstance is zero and therefore the default phase for new tasks.
    /// </summary>
    WaitingForInstance,
    CreatingDirectory,
    TransferringFiles,
    CreatingMetadata,
    Completed,
    Failed
}
