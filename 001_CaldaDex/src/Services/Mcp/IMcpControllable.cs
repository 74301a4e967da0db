namespace CaldaDex.Services.Mcp;

/// <summary>
/// Marker interface for AvaloniaUI ViewModels that can be controlled via MCP.
/// Enables UI automation, state inspection, and control from an MCP server.
/// </summary>
public interface IMcpControllable
{
    /// <summary>
    /// Unique identifier for this area. Use forward slashes for hierarchy paths.
    /// Example: "navigation/services", "wallet/accounts/create", "servers/details"
    /// Standard equality semantics apply - callers must use identical strings.
    /// </summary>
    string McpAreaId { get; }

    /// <summary>
    /// Human-readable description of this area's purpose and available operations.
    /// Prefer to keep single line descriptions.
    /// </summary>
    string McpDescription { get; }

    /// <summary>
    /// Optional parent area ID for explicit hierarchy when McpAreaId path does not match the Controls tree.
    /// Example: child IDs under a logical page root: "{pageRoot}/settings/mcp_server" with parent "{pageRoot}".
    /// Leave null/empty for sibling-of-Controls-tree paths, e.g.
    /// top-level "{pageRoot}" with optional "window" above it, or modal MCP IDs such as "{appId}/wizards/network-monitor" (no "window" segment).
    /// </summary>
    string? McpParentAreaId { get; }
}
