namespace CaldaDex.Models.Hosting;

/// <summary>
/// Represents a port mapping from container to host
/// </summary>
public class PortMapping
{
    /// <summary>
    /// Host ports are kept as strings, as they arrive from the ports dictionary.
    /// </summary>
    public string HostIp { get; set; } = string.Empty;
    public string HostPort { get; set; } = string.Empty;
}
