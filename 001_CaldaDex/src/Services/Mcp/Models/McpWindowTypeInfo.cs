namespace CaldaDex.Services.Mcp.Models;

/// <summary>
/// Static description of one IMcpControllable area: its commands, reported state and editable
/// fields, as declared by the MCP attributes on its view model.
/// </summary>
public class McpWindowTypeInfo
{
    /// <summary>The area's McpAreaId.</summary>
    public string TypeId { get; init; } = "";
    public string Description { get; init; } = "";
    public McpWindowCategory Category { get; init; }
    public List<McpCommandInfo> Commands { get; init; } = [];
    public List<McpStatePropertyInfo> StateProperties { get; init; } = [];
    public List<McpEditableFieldInfo> EditableFields { get; init; } = [];
}

/// <summary>
/// A command MCP clients can invoke through invoke_command.
/// </summary>
public class McpCommandInfo
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>The window type id the command opens, if any.</summary>
    public string? NavigatesTo { get; init; }
    public List<McpParameterInfo> Parameters { get; init; } = [];
}

/// <summary>
/// A parameter of an MCP command.
/// </summary>
public class McpParameterInfo
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool Required { get; init; }
    public string Description { get; init; } = "";
}

/// <summary>
/// A value reported in the window's state.
/// </summary>
public class McpStatePropertyInfo
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Description { get; init; } = "";
}

/// <summary>
/// A field MCP clients can set through set_field_value.
/// </summary>
public class McpEditableFieldInfo
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Description { get; init; } = "";
    public string[]? AllowedValues { get; init; }
    public string? ValidationPattern { get; init; }
}
