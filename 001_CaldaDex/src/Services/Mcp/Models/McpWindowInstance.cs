namespace CaldaDex.Services.Mcp.Models;

/// <summary>
/// An open instance of an MCP window type, as reported by list_windows and get_focused_window.
/// </summary>
public class McpWindowInstance
{
    public string InstanceId { get; init; } = "";
    public string TypeId { get; init; } = "";
    public string Title { get; init; } = "";
    public bool IsModal { get; init; }
    public bool IsFocused { get; init; }
    /// <summary>The status task the window tracks, if it exposes a TrackedTaskId.</summary>
    public string? TrackedTaskId { get; init; }
    /// <summary>Command name to whether the command can execute now.</summary>
    public Dictionary<string, bool> CommandStates { get; init; } = [];
}
