using System.Collections.Generic;
using System.Threading;

namespace CaldaDex.Services.Mcp;

/// <summary>
/// A reference to a child task launched from an MCP entry point.
/// </summary>
public record McpTaskReference(string TaskId, string Description);

/// <summary>
/// Captures child task references triggered during an MCP tool call chain.
/// Uses <see cref="AsyncLocal{T}"/> so captures don't leak between concurrent MCP calls.
/// </summary>
/// <example>
/// <code>
/// McpTaskCapture.Begin();
/// viewModel.RefreshCommand.Execute(null);
/// var captured = McpTaskCapture.End(); // [McpTaskReference { TaskId = "123", Description = "Tab: Refresh" }]
/// </code>
/// </example>
public static class McpTaskCapture
{
    /// <summary>
    /// Each async flow sees its own list; child flows started after Begin share the same list
    /// instance.
    /// </summary>
    private static readonly AsyncLocal<List<McpTaskReference>?> _captured = new();

    /// <summary>
    /// Begins capturing task references. Must be called before the operation that triggers child tasks.
    /// </summary>
    public static void Begin()
    {
        // Replaces any existing buffer, so nested Begin calls discard earlier captures.
        _captured.Value = new List<McpTaskReference>();
    }

    /// <summary>
    /// Returns true if we're currently capturing task references.
    /// </summary>
    public static bool IsCapturing => _captured.Value != null;

    /// <summary>
    /// Adds a task reference to the current capture buffer. No-op if not capturing.
    /// </summary>
    public static void Add(string taskId, string description)
    {
        // Silently dropped when Begin has not been called in this flow.
        _captured.Value?.Add(new McpTaskReference(taskId, description));
    }

    /// <summary>
    /// Ends capturing and returns all collected task references.
    /// </summary>
    public static List<McpTaskReference> End()
    {
        // Returns an empty list rather than null when capture was never started.
        var result = _captured.Value ?? new List<McpTaskReference>();
        // Resets only this flow's value; flows copied before this call keep the old list.
        _captured.Value = null;
        return result;
    }
}
