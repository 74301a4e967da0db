namespace CaldaDex.Models.Library;

/// <summary>
/// Runtime deployment status of a bundled model, tracked by BrileVoLibraryService.
/// </summary>
public enum ModelDeploymentStatus
{
    /// <summary>No container is running, or its state has not been checked yet.</summary>
    Unknown,

    /// <summary>A container is being created.</summary>
    Deploying,

    /// <summary>Container(s) are running and reachable.</summary>
    Running,

    /// <summary>Container(s) exist but are stopped.</summary>
    Stopped,

    /// <summary>Deployment failed.</summary>
    Failed,

    /// <summary>All containers destroyed by user action.</summary>
    Terminated
}
