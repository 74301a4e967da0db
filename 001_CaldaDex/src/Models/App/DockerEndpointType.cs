namespace CaldaDex.Models.App;

/// <summary>
/// Where the Docker engine is reached.
/// </summary>
public enum DockerEndpointType
{
    /// <summary>
    /// Docker engine on this machine.
    /// </summary>
    Local,

    /// <summary>
    /// Docker engine on another machine.
    /// </summary>
    Remote
}
