namespace CaldaDex.Services.Mcp.Attributes;

/// <summary>
/// Marks a property or field whose value is reported in a window's MCP state.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class McpStateAttribute : Attribute
{
    public McpStateAttribute(string? name = null, string? description = null)
    {
        Name = name;
        Description = description;
    }

    public string? Name { get; }
    public string? Description { get; set; }

    /// <summary>Collections are reported with only their items' IncludeInSummary members.</summary>
    public bool SummaryOnly { get; set; }

    /// <summary>Reported when the owning item is part of a summarised collection.</summary>
    public bool IncludeInSummary { get; set; }
}

/// <summary>
/// Marks a property or field that MCP clients may set through set_field_value.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class McpEditableAttribute : Attribute
{
    public McpEditableAttribute(string? name = null, string? description = null)
    {
        Name = name;
        Description = description;
    }

    public string? Name { get; }
    public string? Description { get; set; }
    public string[]? AllowedValues { get; set; }
    public string? ValidationPattern { get; set; }
}

/// <summary>
/// Marks a method that MCP clients may invoke through invoke_command.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class McpToolAttribute : Attribute
{
    public McpToolAttribute(string name, string description, bool readOnly = true)
    {
        Name = name;
        Description = description;
        ReadOnly = readOnly;
    }

    public string Name { get; }
    public string Description { get; }
    public bool ReadOnly { get; }

    /// <summary>The window type id this command opens, if any.</summary>
    public string? NavigatesTo { get; set; }
}

/// <summary>
/// Describes a parameter of an <see cref="McpToolAttribute"/> method.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class McpParamAttribute : Attribute
{
    public McpParamAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
