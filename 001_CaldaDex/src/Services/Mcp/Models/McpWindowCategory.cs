namespace CaldaDex.Services.Mcp.Models;

/// <summary>
/// Classification for MCP-controllable areas (IMcpControllable).
/// Pages are full surfaces (including PageType navigation roots). Dialogs are modal overlays.
/// StatusWindows are non-modal auxiliary windows such as the MCP status window.
/// </summary>
public enum McpWindowCategory
{
    /// <summary>
    /// A full surface, including the PageType navigation roots.
    /// </summary>
    Page,
    /// <summary>
    /// A modal overlay.
    /// </summary>
    Dialog,
    /// <summary>
    /// A non-modal auxiliary window.
    /// </summary>
    StatusWindow,
}
