using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Mcp.Models;
using CommunityToolkit.Mvvm.Input;

namespace CaldaDex.Services.Mcp;

/// <summary>
/// The window types MCP clients can drive, built once by reflection over the IMcpControllable
/// types of the app assembly and their MCP attributes. Names are derived the way
/// McpToolDiscoveryService derives them when it reads state, sets fields and finds commands.
/// </summary>
public static partial class McpWindowTypeRegistry
{
    private static readonly Lazy<IReadOnlyList<McpWindowTypeInfo>> _windowTypes = new(BuildWindowTypes);

    /// <summary>
    /// One entry per McpAreaId (ignoring case); the first type found with an id wins.
    /// </summary>
    public static IReadOnlyList<McpWindowTypeInfo> GetAllWindowTypes() => _windowTypes.Value;

    private static IReadOnlyList<McpWindowTypeInfo> BuildWindowTypes()
    {
        var result = new List<McpWindowTypeInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var type in typeof(McpWindowTypeRegistry).Assembly.GetTypes())
        {
            if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters) continue;
            if (!typeof(IMcpControllable).IsAssignableFrom(type)) continue;

            // Area ids and descriptions are constants returned by the getters, so they are read
            // from an instance whose constructor never ran.
            string typeId, description;
            try
            {
                var area = (IMcpControllable)RuntimeHelpers.GetUninitializedObject(type);
                typeId = area.McpAreaId;
                description = area.McpDescription;
            }
            catch
            {
                continue;
            }

            if (string.IsNullOrEmpty(typeId) || !seen.Add(typeId)) continue;

            result.Add(new McpWindowTypeInfo
            {
                TypeId = typeId,
                Description = description ?? "",
                Category = GetCategory(typeId),
                Commands = DiscoverCommands(type),
                StateProperties = DiscoverStateProperties(type),
                EditableFields = DiscoverEditableFields(type)
            });
        }

        return result;
    }

    /// <summary>
    /// Dialog ids start with "dialog."; the agent's own chat window is the one non-modal auxiliary
    /// window; every other area is a page.
    /// </summary>
    private static McpWindowCategory GetCategory(string typeId)
    {
        if (typeId.StartsWith("dialog.", StringComparison.OrdinalIgnoreCase)) return McpWindowCategory.Dialog;
        if (typeId == "agent_chat") return McpWindowCategory.StatusWindow;
        return McpWindowCategory.Page;
    }

    /// <summary>
    /// Same selection and naming as McpToolDiscoveryService.FindCommand: [McpTool] methods, or
    /// methods with both [RelayCommand] and [Description].
    /// </summary>
    private static List<McpCommandInfo> DiscoverCommands(Type type)
    {
        var commands = new List<McpCommandInfo>();
        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            var mcpToolAttr = method.GetCustomAttribute<McpToolAttribute>();
            var relayAttr = method.GetCustomAttribute<RelayCommandAttribute>();
            var descAttr = method.GetCustomAttribute<DescriptionAttribute>();
            if (mcpToolAttr == null && (relayAttr == null || descAttr == null)) continue;

            commands.Add(new McpCommandInfo
            {
                Name = mcpToolAttr != null
                    ? mcpToolAttr.Name
                    : ToSnakeCase(method.Name.Replace("Async", "").Replace("Command", "")),
                Description = mcpToolAttr?.Description ?? descAttr?.Description ?? "",
                NavigatesTo = mcpToolAttr?.NavigatesTo,
                Parameters = method.GetParameters().Select(p => new McpParameterInfo
                {
                    Name = p.Name ?? "",
                    Type = GetTypeName(p.ParameterType),
                    Required = !p.HasDefaultValue,
                    Description = p.GetCustomAttribute<McpParamAttribute>()?.Description ?? ""
                }).ToList()
            });
        }
        return commands;
    }

    /// <summary>
    /// Same as McpToolDiscoveryService's state discovery: public properties, then non-public
    /// [ObservableProperty] fields read through their generated property.
    /// </summary>
    private static List<McpStatePropertyInfo> DiscoverStateProperties(Type type)
    {
        var states = new List<McpStatePropertyInfo>();
        foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            var attr = prop.GetCustomAttribute<McpStateAttribute>();
            if (attr == null) continue;
            states.Add(new McpStatePropertyInfo
            {
                Name = attr.Name ?? ToSnakeCase(prop.Name),
                Type = GetTypeName(prop.PropertyType),
                Description = attr.Description ?? ""
            });
        }

        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            var attr = field.GetCustomAttribute<McpStateAttribute>();
            if (attr == null) continue;
            var propName = char.ToUpper(field.Name[1]) + field.Name[2..];
            var prop = type.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) continue;
            states.Add(new McpStatePropertyInfo
            {
                Name = attr.Name ?? ToSnakeCase(propName),
                Type = GetTypeName(prop.PropertyType),
                Description = attr.Description ?? ""
            });
        }
        return states;
    }

    /// <summary>
    /// Same as McpToolDiscoveryService.SetFieldValue: non-public fields, then public properties.
    /// </summary>
    private static List<McpEditableFieldInfo> DiscoverEditableFields(Type type)
    {
        var fields = new List<McpEditableFieldInfo>();
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            var attr = field.GetCustomAttribute<McpEditableAttribute>();
            if (attr == null) continue;
            fields.Add(new McpEditableFieldInfo
            {
                Name = attr.Name ?? ToSnakeCase(field.Name.TrimStart('_')),
                Type = GetTypeName(field.FieldType),
                Description = attr.Description ?? "",
                AllowedValues = attr.AllowedValues,
                ValidationPattern = attr.ValidationPattern
            });
        }

        foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            var attr = prop.GetCustomAttribute<McpEditableAttribute>();
            if (attr == null) continue;
            fields.Add(new McpEditableFieldInfo
            {
                Name = attr.Name ?? ToSnakeCase(prop.Name),
                Type = GetTypeName(prop.PropertyType),
                Description = attr.Description ?? "",
                AllowedValues = attr.AllowedValues,
                ValidationPattern = attr.ValidationPattern
            });
        }
        return fields;
    }

    /// <summary>
    /// C# spelling of a type for MCP clients, e.g. "string", "decimal?", "List&lt;AccountItem&gt;".
    /// </summary>
    private static string GetTypeName(Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null) return GetTypeName(underlying) + "?";

        if (type == typeof(string)) return "string";
        if (type == typeof(bool)) return "bool";
        if (type == typeof(int)) return "int";
        if (type == typeof(long)) return "long";
        if (type == typeof(float)) return "float";
        if (type == typeof(double)) return "double";
        if (type == typeof(decimal)) return "decimal";
        if (type == typeof(object)) return "object";

        if (!type.IsGenericType) return type.Name;
        var tick = type.Name.IndexOf('`');
        var name = tick < 0 ? type.Name : type.Name[..tick];
        return $"{name}<{string.Join(", ", type.GetGenericArguments().Select(GetTypeName))}>";
    }

    private static string ToSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        return SnakeCaseRegex().Replace(input, "_$1").ToLowerInvariant().TrimStart('_');
    }

    [GeneratedRegex(@"([A-Z])")]
    private static partial Regex SnakeCaseRegex();
}
