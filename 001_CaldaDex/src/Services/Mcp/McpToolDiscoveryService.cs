/*
 * Lets an MCP client see and drive the app's windows through reflection over attributes on their
 * view models. Every public lookup starts from one of three sources: the navigation service's
 * current page (or an IMcpControllable held in one of its properties), the desktop main window's
 * DataContext, and the DataContext of each other open window. Instances are matched by their
 * McpAreaId, ignoring case. Discovery, state reads and field writes that touch windows are moved
 * onto the Avalonia UI thread with a blocking Invoke. Command and field names come from attribute
 * names or from member names turned into snake_case.
 */
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Mcp.Models;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Mcp;

/// <summary>
/// Service that discovers MCP-controllable windows, their state, commands and editable fields via declarative attributes.
/// </summary>
public partial class McpToolDiscoveryService(
    INavigationService navigationService,
    ILogger<McpToolDiscoveryService>? logger = null)
{
    private readonly INavigationService _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
    private readonly ILogger<McpToolDiscoveryService>? _logger = logger;

    /// <summary>
    /// Built once from the registry when the type is first used. ToDictionary throws on duplicate
    /// keys, so registered TypeIds must be unique when case is ignored.
    /// </summary>
    private static readonly Dictionary<string, McpWindowTypeInfo> _windowTypeLookup =
        McpWindowTypeRegistry.GetAllWindowTypes().ToDictionary(w => w.TypeId, StringComparer.OrdinalIgnoreCase);

    public McpUIMap GetUIMap()
    {
        // Returns every registered window type, not just open ones, in a new list on each call,
        // and names "app" as the entry point.
        return new McpUIMap
        {
            WindowTypes = [.. McpWindowTypeRegistry.GetAllWindowTypes()],
            EntryPointTypeId = "app"
        };
    }

    public McpWindowInstance? GetFocusedWindow()
    {
        // Re-enters itself on the UI thread and blocks until it returns, because window lists and
        // DataContexts are read below. The same guard is used in ListWindows, GetWindowState,
        // SetFieldValue and FindWindowInstance.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(GetFocusedWindow);

        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return null;

        // Secondary windows win over the main page. The first visible one in desktop.Windows order
        // whose DataContext is controllable is reported as focused whether or not it is active.
        // Windows with area id "agent_chat" are passed over.
        foreach (var window in desktop.Windows)
        {
            if (window == desktop.MainWindow) continue;
            if (!window.IsVisible) continue;
            if (window.DataContext is IMcpControllable controllable)
            {
                if (controllable.McpAreaId == "agent_chat") continue;
                return CreateWindowInstance(controllable, isFocused: true, window);
            }
        }

        // With no such window, the current navigation page is used, either directly or through a
        // controllable property it exposes.
        var backingControllable = _navigationService.CurrentPage as IMcpControllable
                                  ?? FindBackingControllable(_navigationService.CurrentPage);
        if (backingControllable != null)
            return CreateWindowInstance(backingControllable, isFocused: true);

        return null;
    }

    public IReadOnlyList<McpWindowInstance> ListWindows()
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(ListWindows);

        var result = new List<McpWindowInstance>();

        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return result;

        // Results are built in a fixed order: main window, then current page, then every other
        // window. Unlike GetFocusedWindow, hidden windows are not filtered out here.
        if (desktop.MainWindow?.DataContext is IMcpControllable mainController)
        {
            var mainInstance = CreateWindowInstance(mainController, isFocused: desktop.MainWindow.IsActive);
            if (mainInstance != null) result.Add(mainInstance);
        }

        var viewModelControllable = _navigationService.CurrentPage as IMcpControllable
                                     ?? FindBackingControllable(_navigationService.CurrentPage);
        if (viewModelControllable != null)
        {
            // The current page sits inside the main window, so it takes its focus flag from the
            // main window's IsActive.
            var vmInstance = CreateWindowInstance(viewModelControllable, isFocused: desktop.MainWindow?.IsActive ?? false);
            if (vmInstance != null) result.Add(vmInstance);
        }

        foreach (var window in desktop.Windows)
        {
            if (window == desktop.MainWindow) continue;
            if (window.DataContext is IMcpControllable controllable)
            {
                if (controllable.McpAreaId == "agent_chat") continue;
                var instance = CreateWindowInstance(controllable, isFocused: window.IsActive, window);
                if (instance != null) result.Add(instance);
            }
        }

        return result;
    }

    public IReadOnlyDictionary<string, McpStateValue> GetWindowState(string instanceId)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => GetWindowState(instanceId));

        var result = new Dictionary<string, McpStateValue>();
        var controllable = FindWindowInstance(instanceId);

        if (controllable == null)
        {
            _logger?.LogWarning("Window instance not found: {InstanceId}", instanceId);
            return result;
        }

        // Each property is read on its own. A getter that throws is logged and recorded as null,
        // so one failing property does not lose the rest of the state. If two members map to the
        // same name, the later one overwrites the earlier.
        foreach (var (name, prop, summaryOnly) in DiscoverStateProperties(controllable))
        {
            try
            {
                var value = prop.GetValue(controllable);
                result[name] = new McpStateValue { Value = value, SummaryOnly = summaryOnly };
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to read state property {Name}", name);
                result[name] = new McpStateValue { Value = null, SummaryOnly = false };
            }
        }

        return result;
    }

    public (IMcpControllable? Controllable, MethodInfo? Method) FindCommand(string instanceId, string commandName)
    {
        // FindWindowInstance moves itself onto the UI thread. The method lookup afterwards only
        // uses reflection on the type.
        var controllable = FindWindowInstance(instanceId);
        if (controllable == null) return (null, null);

        return (controllable, FindCommandMethod(controllable.GetType(), commandName));
    }

    /// <summary>
    /// A method qualifies if it has McpToolAttribute, or has both RelayCommandAttribute and
    /// DescriptionAttribute. The first name match in GetMethods order is returned.
    /// </summary>
    private static MethodInfo? FindCommandMethod(Type type, string commandName)
    {
        var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        foreach (var method in methods)
        {
            var mcpToolAttr = method.GetCustomAttribute<McpToolAttribute>();
            var relayAttr = method.GetCustomAttribute<RelayCommandAttribute>();
            var descAttr = method.GetCustomAttribute<DescriptionAttribute>();
            if (mcpToolAttr == null && (relayAttr == null || descAttr == null)) continue;

            // Without an explicit name, "Async" and "Command" are removed wherever they appear in
            // the method name before snake-casing. For example, "ExportReportAsync" becomes
            // "ExportReport" and then "export_report".
            var name = mcpToolAttr != null
                ? mcpToolAttr.Name
                : ToSnakeCase(method.Name.Replace("Async", "").Replace("Command", ""));
            if (name.Equals(commandName, StringComparison.OrdinalIgnoreCase))
                return method;
        }

        return null;
    }

    public bool SetFieldValue(string instanceId, string fieldName, object? value, out string? error)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // An out parameter cannot be captured by the lambda, so the inner call writes to this
            // local and its value is copied out after Invoke returns.
            var innerError = default(string);
            var result = Dispatcher.UIThread.Invoke(() => SetFieldValue(instanceId, fieldName, value, out innerError));
            error = innerError;
            return result;
        }

        error = null;
        var controllable = FindWindowInstance(instanceId);
        if (controllable == null)
        {
            error = $"Window instance not found: {instanceId}";
            return false;
        }

        var type = controllable.GetType();

        // Non-public fields are checked before public properties, and the first member whose name
        // matches decides the result, whether it succeeds or fails.
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            var editableAttr = field.GetCustomAttribute<McpEditableAttribute>();
            if (editableAttr == null) continue;

            // When no name is given, the leading underscores are dropped before snake-casing. For
            // example, "_selectedMode" becomes "selected_mode".
            var editableName = editableAttr.Name ?? ToSnakeCase(field.Name.TrimStart('_'));
            if (!editableName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)) continue;

            // Maps the field to its generated property by upper-casing the character after a
            // one-character prefix. For example, "_selectedMode" becomes "SelectedMode". Writes go
            // through the property, so its change notification runs.
            var propName = char.ToUpper(field.Name[1]) + field.Name[2..];
            var property = type.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanWrite)
            {
                error = $"Field '{fieldName}' is read-only";
                return false;
            }

            try
            {
                // Conversion runs before the allowed-values check. A value that cannot be
                // converted is therefore reported as "Failed to set field" even when it is also
                // not an allowed value.
                var converted = ConvertValue(value, property.PropertyType);
                // AllowedValues is only enforced when the caller sends a string. A non-string
                // value skips this check.
                if (editableAttr.AllowedValues is { Length: > 0 } && value is string strValue)
                {
                    if (!editableAttr.AllowedValues.Any(v => v.Equals(strValue, StringComparison.OrdinalIgnoreCase)))
                    {
                        error = $"Value must be one of: {string.Join(", ", editableAttr.AllowedValues)}";
                        return false;
                    }
                }
                property.SetValue(controllable, converted);
                return true;
            }
            catch (Exception ex)
            {
                error = $"Failed to set field: {ex.Message}";
                return false;
            }
        }

        // The same flow as the field loop, except the attribute sits on the public property itself
        // and the property name is used directly for snake-casing.
        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            var editableAttr = property.GetCustomAttribute<McpEditableAttribute>();
            if (editableAttr == null) continue;

            var editableName = editableAttr.Name ?? ToSnakeCase(property.Name);
            if (!editableName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)) continue;

            if (!property.CanWrite)
            {
                error = $"Field '{fieldName}' is read-only";
                return false;
            }

            try
            {
                var converted = ConvertValue(value, property.PropertyType);
                if (editableAttr.AllowedValues is { Length: > 0 } && value is string strValue)
                {
                    if (!editableAttr.AllowedValues.Any(v => v.Equals(strValue, StringComparison.OrdinalIgnoreCase)))
                    {
                        error = $"Value must be one of: {string.Join(", ", editableAttr.AllowedValues)}";
                        return false;
                    }
                }
                property.SetValue(controllable, converted);
                return true;
            }
            catch (Exception ex)
            {
                error = $"Failed to set field: {ex.Message}";
                return false;
            }
        }

        error = $"Field '{fieldName}' not found on window '{instanceId}'";
        return false;
    }

    public IMcpControllable? FindWindowInstance(string instanceId)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => FindWindowInstance(instanceId));

        // The current page is checked first, so it wins over any window that shares its area id.
        var vm = _navigationService.CurrentPage as IMcpControllable
                 ?? FindBackingControllable(_navigationService.CurrentPage);
        if (vm != null && vm.McpAreaId.Equals(instanceId, StringComparison.OrdinalIgnoreCase))
            return vm;

        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return null;

        // The main window stays out of desktop.Windows until first shown (the Concierge opens first).
        if (desktop.MainWindow?.DataContext is IMcpControllable main && main.McpAreaId.Equals(instanceId, StringComparison.OrdinalIgnoreCase))
            return main;

        // This loop does not skip the main window or "agent_chat" windows, so any open window can
        // be addressed by its id.
        foreach (var window in desktop.Windows)
        {
            if (window.DataContext is IMcpControllable controllable && controllable.McpAreaId.Equals(instanceId, StringComparison.OrdinalIgnoreCase))
                return controllable;
        }

        return null;
    }

    /// <summary>
    /// Returns the value of the first public instance property, in reflection order, whose declared
    /// type is assignable to IMcpControllable. The search stops there even if that value is null.
    /// </summary>
    private static IMcpControllable? FindBackingControllable(object? viewModel)
    {
        if (viewModel == null) return null;
        foreach (var prop in viewModel.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (typeof(IMcpControllable).IsAssignableFrom(prop.PropertyType))
                return prop.GetValue(viewModel) as IMcpControllable;
        }
        return null;
    }

    private McpWindowInstance? CreateWindowInstance(IMcpControllable controllable, bool isFocused, Window? window = null)
    {
        var typeId = controllable.McpAreaId;
        // An area id missing from the registry yields no instance, and callers drop the null.
        if (!_windowTypeLookup.TryGetValue(typeId, out var windowType))
        {
            _logger?.LogWarning("Window type not found in registry: {TypeId}", typeId);
            return null;
        }

        var commandStates = new Dictionary<string, bool>();
        foreach (var command in windowType.Commands)
        {
            // The command property is named from the command's method, as invoke_command names it
            // before its CanExecute check, e.g. "SaveAsync" -> "SaveCommand". If the property is
            // missing or is not an ICommand, the command is reported as executable.
            var method = FindCommandMethod(controllable.GetType(), command.Name);
            // A command whose method is not found gets no property lookup and is reported as
            // executable.
            var commandProperty = method == null ? null : controllable.GetType().GetProperty(method.Name.Replace("Async", "") + "Command");
            var commandValue = commandProperty?.GetValue(controllable) as System.Windows.Input.ICommand;
            if (commandValue != null)
                commandStates[command.Name] = commandValue.CanExecute(null);
            else
                commandStates[command.Name] = true;
        }

        string? trackedTaskId = null;
        // Optional, matched by name on any controllable. A value that is not a string is read as
        // null.
        var taskIdProperty = controllable.GetType().GetProperty("TrackedTaskId");
        if (taskIdProperty != null)
        {
            trackedTaskId = taskIdProperty.GetValue(controllable) as string;
        }

        // InstanceId is the type id itself, so only one instance per window type can be addressed.
        return new McpWindowInstance
        {
            InstanceId = typeId,
            TypeId = typeId,
            Title = controllable.McpDescription,
            IsModal = window?.IsDialog ?? false,
            IsFocused = isFocused,
            TrackedTaskId = trackedTaskId,
            CommandStates = commandStates
        };
    }

    /// <summary>
    /// Lazily yields public properties that carry McpStateAttribute, then non-public fields that
    /// carry it, each field mapped to its property by the same naming rule as SetFieldValue. Fields
    /// with no matching public property are skipped without notice.
    /// </summary>
    private IEnumerable<(string Name, PropertyInfo Prop, bool SummaryOnly)> DiscoverStateProperties(IMcpControllable controllable)
    {
        var type = controllable.GetType();

        foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            var mcpStateAttr = prop.GetCustomAttribute<McpStateAttribute>();
            if (mcpStateAttr != null)
                yield return (mcpStateAttr.Name ?? ToSnakeCase(prop.Name), prop, mcpStateAttr.SummaryOnly);
        }

        foreach (var fieldInfo in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            var mcpStateAttr = fieldInfo.GetCustomAttribute<McpStateAttribute>();
            if (mcpStateAttr == null) continue;

            // The name is snake-cased from the property name here, not the field name. For
            // example, "_itemCount" maps to "ItemCount" and then to "item_count".
            var propName = char.ToUpper(fieldInfo.Name[1]) + fieldInfo.Name[2..];
            var prop = type.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
            if (prop != null)
                yield return (mcpStateAttr.Name ?? ToSnakeCase(propName), prop, mcpStateAttr.SummaryOnly);
        }
    }

    /// <summary>
    /// Values that are already assignable pass through unchanged. Strings are parsed for the listed
    /// types, using the current culture for numbers; enums are parsed ignoring case. Anything else
    /// goes to Convert.ChangeType, which throws for values that are not IConvertible, and
    /// SetFieldValue turns that into an error message.
    /// </summary>
    private static object? ConvertValue(object? value, Type targetType)
    {
        if (value == null) return null;
        if (targetType.IsAssignableFrom(value.GetType())) return value;

        if (value is string strValue)
        {
            if (targetType == typeof(int)) return int.Parse(strValue);
            if (targetType == typeof(long)) return long.Parse(strValue);
            if (targetType == typeof(double)) return double.Parse(strValue);
            if (targetType == typeof(decimal)) return decimal.Parse(strValue);
            if (targetType == typeof(bool)) return bool.Parse(strValue);
            if (targetType == typeof(Guid)) return Guid.Parse(strValue);
            if (targetType.IsEnum) return Enum.Parse(targetType, strValue, ignoreCase: true);
        }

        return Convert.ChangeType(value, targetType);
    }

    private static string ToSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // Puts an underscore before each capital letter and lowercases the result. For example,
        // "SaveReport" becomes "_save_report" and then "save_report" after the trim. Consecutive
        // capitals are each split: "URL" becomes "u_r_l".
        var result = SnakeCaseRegex().Replace(input, "_$1").ToLowerInvariant();
        return result.TrimStart('_');
    }

    [GeneratedRegex(@"([A-Z])")]
    private static partial Regex SnakeCaseRegex();

    /// <summary>
    /// Pairs a state value with the SummaryOnly flag from its McpStateAttribute. Properties that
    /// failed to read carry null with the flag cleared.
    /// </summary>
    public class McpStateValue
    {
        public object? Value { get; set; }
        public bool SummaryOnly { get; set; }
    }
}
