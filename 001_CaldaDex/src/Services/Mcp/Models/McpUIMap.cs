namespace CaldaDex.Services.Mcp.Models;

/// <summary>
/// Every MCP-controllable window type of the app, with the type MCP clients start from.
/// </summary>
public class McpUIMap
{
    public List<McpWindowTypeInfo> WindowTypes { get; init; } = [];
    public string EntryPointTypeId { get; init; } = "";
}
