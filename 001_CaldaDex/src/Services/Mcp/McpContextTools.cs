/*
 * Exposes the running desktop UI to a Model Context Protocol client as text-returning tools:
 * window-type maps, live window lists and state, field edits, command invocation and multi-step
 * sequences. Static window-type data comes from the discovery service's UI map and is rendered as
 * Markdown, while live data comes from its window queries at call time. InvokeCommand finds a
 * command method by window instance and name, checks the bound ICommand, binds JSON parameters by
 * reflection, runs the method on the UI thread and returns a JSON envelope with success, result
 * and captured tasks. ExecuteSequence chains set-field and invoke steps through the same paths and
 * stops at the first failing step. State values pass through FormatValue, which serializes
 * collections to JSON with UI-styling keys stripped, or reduces items to their McpState summary
 * properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Mcp.Models;
using Avalonia.Threading;
using ModelContextProtocol.Server;

namespace CaldaDex.Services.Mcp;

/// <summary>
/// Tool container for the MCP server; it holds no per-call state beyond two injected services, and
/// every tool method queries the discovery service afresh instead of caching its results.
/// </summary>
[McpServerToolType]
public class McpContextTools
{
    /// <summary>
    /// Source of the UI map, live windows, window state, field writes and command lookup for every
    /// tool in this class.
    /// </summary>
    private readonly McpToolDiscoveryService _discoveryService;
    /// <summary>
    /// Used only by ExecuteSequence in modal feedback mode, where it shows a step dialog and is
    /// awaited before each operation runs.
    /// </summary>
    private readonly IStepFeedbackService _stepFeedbackService;

    public McpContextTools(McpToolDiscoveryService discoveryService, IStepFeedbackService stepFeedbackService)
    {
        _discoveryService = discoveryService;
        _stepFeedbackService = stepFeedbackService;
    }

    /// <summary>
    /// Condensed navigation map optimized for LLM context. Organized by reachability.
    /// </summary>
    public string GetUIMapSummary()
    {
        // Builds a condensed guide in three passes: a reverse index of navigation links, then
        // pages split by whether anything links to them, then dialogs with their openers.
        var uiMap = _discoveryService.GetUIMap();

        // Build reverse lookup: dialogTypeId -> list of (parentTypeId, commandName) that navigate to it
        var openedFrom = new Dictionary<string, List<(string parentTypeId, string commandName)>>(StringComparer.OrdinalIgnoreCase);

        // Each command that has a NavigatesTo target adds a (window type, command name) pair under
        // that target's id. Keys compare case-insensitively, so "EditDialog" and "editdialog"
        // share one list.
        foreach (var wt in uiMap.WindowTypes)
        {
            foreach (var cmd in wt.Commands)
            {
                if (cmd.NavigatesTo == null) continue;

                // The list is created the first time a target is seen so later commands pointing
                // at the same target append to it; duplicate pairs are kept.
                if (!openedFrom.ContainsKey(cmd.NavigatesTo))
                    openedFrom[cmd.NavigatesTo] = new List<(string, string)>();

                openedFrom[cmd.NavigatesTo].Add((wt.TypeId, cmd.Name));
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine("# UI Navigation Guide");
        sb.AppendLine("You MUST navigate to a page before using its commands. Dialogs only exist after a command opens them.");
        sb.AppendLine("Use get_window_type_details(typeId) for full parameter details, state properties, and field info.");
        sb.AppendLine();

        // Entry point
        var entry = uiMap.WindowTypes.FirstOrDefault(w => w.TypeId == uiMap.EntryPointTypeId);
        // If the entry point id matches no window type, the app section is left out and the
        // remaining sections still render.
        if (entry != null)
        {
            sb.AppendLine($"## app (always available)");
            sb.AppendLine($"{entry.Description}");
            AppendCommands(sb, entry);
            sb.AppendLine();
        }

        // Pages — top-level (reachable from app) vs sub-pages (reachable only from another page)
        var pages = uiMap.WindowTypes
            .Where(w => w.Category == McpWindowCategory.Page && w.TypeId != uiMap.EntryPointTypeId)
            .OrderBy(w => w.TypeId)
            .ToList();

        // A page is top-level only when no command anywhere, including the entry point's own
        // commands, navigates to it; any incoming NavigatesTo link places it in the sub-page list
        // instead.
        var topLevelPages = pages.Where(p => !openedFrom.ContainsKey(p.TypeId)).ToList();
        var subPages = pages.Where(p => openedFrom.ContainsKey(p.TypeId)).ToList();

        sb.AppendLine("## Top-Level Pages");
        sb.AppendLine("Navigate to any of these: invoke_command(\"app\", \"navigate_to_page_by_name\", {\"pageName\": \"<Name>\"})");
        sb.AppendLine("Page names: Services, Wallet, Instances, MLModels, Settings");
        sb.AppendLine();

        foreach (var page in topLevelPages)
        {
            sb.Append($"**{page.TypeId}** — {page.Description}");
            sb.AppendLine();
            AppendCommands(sb, page);
            AppendEditables(sb, page);
            sb.AppendLine();
        }

        // The whole sub-page section, header included, is omitted when every page is top-level.
        if (subPages.Count > 0)
        {
            sb.AppendLine("## Sub-Pages (NOT directly navigable)");
            sb.AppendLine("These pages are ONLY reachable by following a command chain from a top-level page. You CANNOT use navigate_to_page_by_name to reach them.");
            sb.AppendLine();

            foreach (var page in subPages)
            {
                sb.Append($"**{page.TypeId}** — {page.Description}");
                sb.AppendLine();

                // Lists every parent → command link recorded for this page, in the order window
                // types and their commands were visited while building the index.
                if (openedFrom.TryGetValue(page.TypeId, out var sources) && sources.Count > 0)
                {
                    var sourceStrs = sources.Select(s => $"{s.parentTypeId} → {s.commandName}");
                    sb.AppendLine($"  Reached from: {string.Join(", ", sourceStrs)}");
                }

                AppendCommands(sb, page);
                AppendEditables(sb, page);
                sb.AppendLine();
            }
        }

        // Dialogs
        var dialogs = uiMap.WindowTypes
            .Where(w => w.Category == McpWindowCategory.Dialog)
            .OrderBy(w => w.TypeId)
            .ToList();

        // The dialog header is written even when no dialogs exist; a dialog with no incoming link
        // gets no "Opened from" line.
        sb.AppendLine("## Dialogs");
        sb.AppendLine("Dialogs are modal windows opened by commands. They must be open before you can interact with them.");
        sb.AppendLine();

        foreach (var dialog in dialogs)
        {
            sb.Append($"**{dialog.TypeId}** — {dialog.Description}");
            sb.AppendLine();

            if (openedFrom.TryGetValue(dialog.TypeId, out var dialogSources) && dialogSources.Count > 0)
            {
                var sourceStrs = dialogSources.Select(s => $"{s.parentTypeId} → {s.commandName}");
                sb.AppendLine($"  Opened from: {string.Join(", ", sourceStrs)}");
            }

            AppendCommands(sb, dialog);
            AppendEditables(sb, dialog);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Renders one comma-separated line per window type. For example a command "save" with required
    /// parameters "name" and "path" that navigates to "ConfirmDialog" becomes "save(name, path) →
    /// ConfirmDialog"; optional parameters are left out.
    /// </summary>
    private static void AppendCommands(StringBuilder sb, McpWindowTypeInfo wt)
    {
        if (wt.Commands.Count == 0) return;

        var cmdParts = wt.Commands.Select(cmd =>
        {
            var requiredParams = cmd.Parameters.Where(p => p.Required).Select(p => p.Name);
            // With no required parameters the parentheses are dropped entirely, so "refresh" stays
            // bare rather than becoming "refresh()".
            var paramHint = requiredParams.Any() ? $"({string.Join(", ", requiredParams)})" : "";
            var navHint = cmd.NavigatesTo != null ? $" → {cmd.NavigatesTo}" : "";
            return $"{cmd.Name}{paramHint}{navHint}";
        });

        sb.AppendLine($"  Commands: {string.Join(", ", cmdParts)}");
    }

    /// <summary>
    /// Lists only field names; types, allowed values and patterns appear in GetWindowTypeDetails.
    /// </summary>
    private static void AppendEditables(StringBuilder sb, McpWindowTypeInfo wt)
    {
        if (wt.EditableFields.Count == 0) return;

        var names = wt.EditableFields.Select(f => f.Name);
        sb.AppendLine($"  Editable: {string.Join(", ", names)}");
    }

    /// <summary>
    /// Full details for a specific window type: all commands with parameter details, state properties, editable fields.
    /// </summary>
    public string GetWindowTypeDetails(string typeId)
    {
        // Renders one window type in the same Markdown layout that GetUIMap uses for each entry.
        var uiMap = _discoveryService.GetUIMap();
        // Matches the id case-insensitively and takes the first match.
        var wt = uiMap.WindowTypes
            .FirstOrDefault(w => w.TypeId.Equals(typeId, StringComparison.OrdinalIgnoreCase));

        // An unknown id returns a plain message naming every known type id, not a JSON error, so
        // the caller can retry with a listed id.
        if (wt == null)
        {
            var available = string.Join(", ", uiMap.WindowTypes.Select(w => w.TypeId));
            return $"Window type '{typeId}' not found. Available types: {available}";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"# {wt.TypeId}");
        sb.AppendLine($"*{wt.Description}*");
        sb.AppendLine();

        if (wt.Commands.Count > 0)
        {
            sb.AppendLine("**Commands:**");
            foreach (var cmd in wt.Commands)
            {
                var navHint = cmd.NavigatesTo != null ? $" -> {cmd.NavigatesTo}" : "";
                sb.AppendLine($"- `{cmd.Name}`{navHint}: {cmd.Description}");
                foreach (var p in cmd.Parameters)
                {
                    var req = p.Required ? "(required)" : "(optional)";
                    sb.AppendLine($"  - {p.Name} ({p.Type}) {req}: {p.Description}");
                }
            }
            sb.AppendLine();
        }

        if (wt.StateProperties.Count > 0)
        {
            sb.AppendLine("**State:**");
            foreach (var s in wt.StateProperties)
            {
                sb.AppendLine($"- `{s.Name}` ({s.Type}): {s.Description}");
            }
            sb.AppendLine();
        }

        if (wt.EditableFields.Count > 0)
        {
            sb.AppendLine("**Editable Fields:**");
            foreach (var f in wt.EditableFields)
            {
                // Constraint precedence: a non-empty AllowedValues wins over ValidationPattern.
                // With allowed ["low","high"] and a pattern both set, only "[allowed: low, high]"
                // is shown; a null or empty array falls through to the pattern, and with neither
                // nothing is appended.
                var constraints = f.AllowedValues?.Length > 0
                    ? $" [allowed: {string.Join(", ", f.AllowedValues)}]"
                    : f.ValidationPattern != null
                        ? $" [pattern: {f.ValidationPattern}]"
                        : "";
                sb.AppendLine($"- `{f.Name}` ({f.Type}){constraints}: {f.Description}");
            }
            sb.AppendLine();
        }

        return sb.ToString();
    }

    [McpServerTool]
    [Description("Get the complete UI map with all window types. Call this ONCE at start to understand available windows, their commands (with NavigatesTo hints for navigation), state properties, and editable fields. Use this to plan multi-step workflows.")]
    public string GetUIMap()
    {
        // Emits every window type with full command, parameter, state and field details, grouped
        // by category after an entry-point line.
        var uiMap = _discoveryService.GetUIMap();
        var sb = new StringBuilder();

        sb.AppendLine("# BrileVo UI Map");
        sb.AppendLine();
        sb.AppendLine($"Entry point: {uiMap.EntryPointTypeId}");
        sb.AppendLine();

        // Group by category
        var byCategory = uiMap.WindowTypes
            .GroupBy(w => w.Category)
            .OrderBy(g => g.Key);

        // Groups come out in ascending order of the category enum's underlying value; within a
        // group, window types keep the map's original order because GroupBy preserves it.
        foreach (var categoryGroup in byCategory)
        {
            // The heading uses the enum member name, so the Dialog category yields "## Dialog
            // Windows".
            sb.AppendLine($"## {categoryGroup.Key} Windows");
            sb.AppendLine();

            foreach (var wt in categoryGroup)
            {
                sb.AppendLine($"### {wt.TypeId}");
                sb.AppendLine($"*{wt.Description}*");
                sb.AppendLine();

                // Commands
                if (wt.Commands.Count > 0)
                {
                    sb.AppendLine("**Commands:**");
                    foreach (var cmd in wt.Commands)
                    {
                        var navHint = cmd.NavigatesTo != null ? $" -> {cmd.NavigatesTo}" : "";
                        sb.AppendLine($"- `{cmd.Name}`{navHint}: {cmd.Description}");
                        foreach (var p in cmd.Parameters)
                        {
                            var req = p.Required ? "(required)" : "(optional)";
                            sb.AppendLine($"  - {p.Name} ({p.Type}) {req}: {p.Description}");
                        }
                    }
                    sb.AppendLine();
                }

                // State properties
                if (wt.StateProperties.Count > 0)
                {
                    sb.AppendLine("**State:**");
                    foreach (var s in wt.StateProperties)
                    {
                        sb.AppendLine($"- `{s.Name}` ({s.Type}): {s.Description}");
                    }
                    sb.AppendLine();
                }

                // Editable fields
                if (wt.EditableFields.Count > 0)
                {
                    sb.AppendLine("**Editable Fields:**");
                    foreach (var f in wt.EditableFields)
                    {
                        var constraints = f.AllowedValues?.Length > 0
                            ? $" [allowed: {string.Join(", ", f.AllowedValues)}]"
                            : f.ValidationPattern != null
                                ? $" [pattern: {f.ValidationPattern}]"
                                : "";
                        sb.AppendLine($"- `{f.Name}` ({f.Type}){constraints}: {f.Description}");
                    }
                    sb.AppendLine();
                }
            }
        }

        return sb.ToString();
    }

    [McpServerTool]
    [Description("Get the currently focused window. Use this to avoid a ListWindows round-trip when you need to interact with whatever window just opened (e.g., after a command that opens a dialog).")]
    public string GetFocusedWindow()
    {
        // A null result from the discovery service produces a plain message rather than an empty
        // report.
        var window = _discoveryService.GetFocusedWindow();
        if (window == null) return "No focused window found.";

        var sb = new StringBuilder();
        var modalMark = window.IsModal ? " [MODAL]" : "";
        // The task marker appears only when the window carries a tracked task id.
        var taskMark = window.TrackedTaskId != null ? $" [Task: {window.TrackedTaskId}]" : "";
        sb.AppendLine($"# Focused Window: {window.InstanceId}{modalMark}{taskMark}");
        sb.AppendLine($"Type: {window.TypeId}");
        sb.AppendLine($"Title: {window.Title}");

        // CommandStates maps command name to an enabled flag; only entries set to false are
        // listed, so a command not listed is either enabled or not tracked.
        var disabledCommands = window.CommandStates
            .Where(kv => !kv.Value)
            .Select(kv => kv.Key)
            .ToList();
        if (disabledCommands.Count > 0)
        {
            sb.AppendLine($"Disabled commands: {string.Join(", ", disabledCommands)}");
        }

        return sb.ToString();
    }

    [McpServerTool]
    [Description("List currently visible windows with their modal state and command enabled/disabled states.")]
    public string ListWindows()
    {
        // Same per-window layout as GetFocusedWindow, plus a focus marker, repeated for each
        // visible window.
        var windows = _discoveryService.ListWindows();

        if (windows.Count == 0)
        {
            return "No windows currently visible.";
        }

        var sb = new StringBuilder();
        sb.AppendLine("# Visible Windows");
        sb.AppendLine();

        foreach (var window in windows)
        {
            // Markers are concatenated in fixed order, e.g. "## main-1 [FOCUSED] [MODAL]".
            var focusMark = window.IsFocused ? " [FOCUSED]" : "";
            var modalMark = window.IsModal ? " [MODAL]" : "";
            var taskMark = window.TrackedTaskId != null ? $" [Task: {window.TrackedTaskId}]" : "";
            sb.AppendLine($"## {window.InstanceId}{focusMark}{modalMark}{taskMark}");
            sb.AppendLine($"Type: {window.TypeId}");
            sb.AppendLine($"Title: {window.Title}");

            var disabledCommands = window.CommandStates
                .Where(kv => !kv.Value)
                .Select(kv => kv.Key)
                .ToList();

            if (disabledCommands.Count > 0)
            {
                sb.AppendLine($"Disabled commands: {string.Join(", ", disabledCommands)}");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    [McpServerTool]
    [Description("Get current state values for a specific window instance.")]
    public string GetWindowState([Description("The window instance ID")] string instanceId)
    {
        // An empty result covers both an unknown instance id and a window that exposes no state;
        // both produce the same hint pointing to list_windows.
        var stateValues = _discoveryService.GetWindowState(instanceId);

        if (stateValues.Count == 0)
        {
            return $"No state found for window '{instanceId}'. Use list_windows to see visible windows.";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"# State for {instanceId}");
        sb.AppendLine();

        // Each entry carries a value and a SummaryOnly flag; the flag goes to FormatValue to
        // choose the compact per-item rendering for collections.
        foreach (var (name, state) in stateValues)
        {
            sb.AppendLine($"- **{name}**: {FormatValue(state.Value, state.SummaryOnly)}");
        }

        return sb.ToString();
    }

    [McpServerTool]
    [Description("Set an editable field value on a window instance.")]
    public string SetFieldValue(
        [Description("The window instance ID")] string instanceId,
        [Description("The field name to set")] string fieldName,
        [Description("The new value")] string value)
    {
        // Returns plain text, not JSON: on success the raw value string is echoed, on failure the
        // discovery service's error message.
        var success = _discoveryService.SetFieldValue(instanceId, fieldName, value, out var error);

        if (success)
        {
            return $"Set {fieldName} = '{value}' on {instanceId}";
        }
        else
        {
            return $"Error: {error}";
        }
    }

    /// <summary>
    /// Returns a JSON envelope: success false with an error string, or success true with the
    /// result's text and the captured tasks.
    /// </summary>
    [McpServerTool]
    [Description("Invoke a command on a window instance. Returns the result of the command.")]
    public async Task<string> InvokeCommand(
        [Description("The window instance ID")] string instanceId,
        [Description("The command name to invoke")] string commandName,
        [Description("JSON object of parameters, or empty {} if none")] string parametersJson = "{}")
    {
        // Handle set_field_value command specially
        if (string.Equals(commandName, "set_field_value", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(commandName, "setFieldValue", StringComparison.OrdinalIgnoreCase))
        {
            // Both spellings match case-insensitively. Parameters are scanned for "field" or
            // "fieldName" and for "value", so {"field":"count","value":5} becomes
            // SetFieldValue(id, "count", "5").
            try
            {
                // Blank JSON is parsed as "{}", which yields no properties and so falls through to
                // the normal lookup.
                using var paramsDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(parametersJson) ? "{}" : parametersJson);
                string? fieldName = null;
                JsonElement? fieldValue = null;

                // When both "field" and "fieldName" appear, whichever comes later in the object
                // wins.
                foreach (var prop in paramsDoc.RootElement.EnumerateObject())
                {
                    if (prop.Name.Equals("field", StringComparison.OrdinalIgnoreCase) ||
                        prop.Name.Equals("fieldName", StringComparison.OrdinalIgnoreCase))
                        fieldName = prop.Value.GetString();
                    else if (prop.Name.Equals("value", StringComparison.OrdinalIgnoreCase))
                        fieldValue = prop.Value;
                }

                // If either the field name or the value is missing, control continues to the
                // ordinary command lookup using the same command name.
                if (fieldName != null && fieldValue != null)
                {
                    string valueStr;
                    // Non-string JSON values keep their raw text, so true becomes "true", 3.5
                    // becomes "3.5" and a JSON null becomes the four-letter text "null".
                    if (fieldValue.Value.ValueKind != JsonValueKind.String)
                        valueStr = fieldValue.Value.GetRawText();
                    else
                        valueStr = fieldValue.Value.GetString() ?? "";

                    return SetFieldValue(instanceId, fieldName, valueStr);
                }
            }
            catch (JsonException)
            {
                // Fall through to normal command lookup
            }
        }

        // FindCommand returns the object that owns the command and its method; a null owner is
        // reported as a missing window, a null method as a missing command.
        var (owner, method) = _discoveryService.FindCommand(instanceId, commandName);

        if (owner == null)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Window '{instanceId}' not found" });
        }

        if (method == null)
        {
            return JsonSerializer.Serialize(new { success = false, error = $"Command '{commandName}' not found on window '{instanceId}'" });
        }

        // Reflection, binding and invocation all sit inside this try; any exception becomes
        // success false. For method.Invoke failures the inner exception is the command's own, so
        // its message is reported instead of the reflection wrapper's.
        try
        {
            // Check the bound ICommand before invoking
            var commandPropName = method.Name.Replace("Async", "") + "Command";
            // Property name is derived from the method name, e.g. "SaveAsync" → "SaveCommand",
            // "Refresh" → "RefreshCommand". If no such property exists or it is not an ICommand,
            // the check is skipped and invocation proceeds.
            var commandProp = owner.GetType().GetProperty(commandPropName);
            var commandObj = commandProp?.GetValue(owner);

            // CanExecute is asked with a null parameter, so a command whose enablement depends on
            // its argument is judged as if called with null.
            if (commandObj is System.Windows.Input.ICommand icmd && !icmd.CanExecute(null))
            {
                return JsonSerializer.Serialize(new
                {
                    success = false,
                    error = $"Command '{commandName}' cannot be executed in the current state."
                });
            }

            // Deserialize parameters
            Dictionary<string, JsonElement>? parameters = null;
            // Blank or exact "{}" input leaves parameters null, so only default values can fill
            // arguments; other empty forms such as "{ }" deserialize to an empty dictionary with
            // the same effect.
            if (!string.IsNullOrWhiteSpace(parametersJson) && parametersJson != "{}")
            {
                parameters = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(parametersJson);
            }

            // Build method arguments from JSON parameters
            var methodParams = method.GetParameters();
            var args = new object?[methodParams.Length];
            // Arguments are bound by exact, case-sensitive parameter name. For Rename(string
            // newName, bool overwrite = false) and {"newName":"a"} the arguments are ["a", false];
            // without newName the method returns an error before anything is invoked, and extra
            // JSON keys are ignored.
            for (int i = 0; i < methodParams.Length; i++)
            {
                var param = methodParams[i];
                // ParameterInfo.Name is nullable; the positional fallback ("param0", "param1", …)
                // lets JSON still address such parameters.
                var paramName = param.Name ?? $"param{i}";

                if (parameters != null && parameters.TryGetValue(paramName, out var jsonValue))
                {
                    args[i] = ConvertJsonElement(jsonValue, param.ParameterType);
                }
                else if (param.HasDefaultValue)
                {
                    args[i] = param.DefaultValue;
                }
                else
                {
                    return JsonSerializer.Serialize(new { success = false, error = $"Missing required parameter: {paramName}" });
                }
            }

            // Status tasks the command starts are captured and returned with its result. The
            // dispatcher carries this flow's capture onto the UI thread.
            McpTaskCapture.Begin();

            // Invoke on UI thread; for navigating commands, wait briefly for the target window
            var mcpToolAttr = method.GetCustomAttribute<Attributes.McpToolAttribute>();
            // A NavigatesTo value on the method's McpTool attribute selects the navigation path
            // below; without it the command runs and its result is awaited.
            var navigatesTo = mcpToolAttr?.NavigatesTo;

            // Navigation path: the invocation is queued on the UI thread without awaiting it, so
            // the method's return value is discarded. The loop then polls up to 20 times at 50 ms,
            // about one second, for an instance of the target type, and both outcomes report
            // success with a null result.
            if (!string.IsNullOrEmpty(navigatesTo))
            {
                // Fire-and-forget: just invoke the command, don't wait for the dialog
                _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                    () => method.Invoke(owner, args));

                // Brief wait for the target window instance to appear
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    // ConfigureAwait(false) lets the polling resume on a pool thread instead of a
                    // captured context; each check is then marshaled to the UI thread explicitly.
                    await Task.Delay(50).ConfigureAwait(false);
                    var found = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                        () => _discoveryService.FindWindowInstance(navigatesTo) != null);
                    // Any existing instance of the target type counts as found, including one that
                    // was already open before the command ran.
                    if (found) return JsonSerializer.Serialize(new { success = true, result = (string?)null, tasks = McpTaskCapture.End() });
                }

                // Window didn't appear within timeout, but command was fired — report success anyway
                return JsonSerializer.Serialize(new { success = true, result = (string?)null, tasks = McpTaskCapture.End() });
            }

            object? result;
            // When already on the UI thread the method is invoked inline instead of being
            // dispatched back to the same thread.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                result = method.Invoke(owner, args);
            }
            else
            {
                // InvokeAsync with a delegate returning object? hands back the method's return
                // value; for async command methods that is the Task, which starts on the UI thread
                // and is awaited below.
                result = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                    () => method.Invoke(owner, args));
            }

            // Handle async methods
            if (result is Task task)
            {
                // Awaiting rethrows a faulted task's exception directly, which the catch below
                // reports through its own message.
                await task;
                var resultType = task.GetType();
                // The declared type: an async Task method's runtime task is a Task<VoidTaskResult>.
                if (method.ReturnType.IsGenericType)
                {
                    // The value is read by reflection, e.g. a declared Task<int> completing with
                    // 42 yields "42" after ToString below.
                    var resultProperty = resultType.GetProperty("Result");
                    result = resultProperty?.GetValue(task);
                }
                else
                {
                    // A non-generic declared Task reports null even though its runtime type
                    // exposes a Result property.
                    result = null;
                }
            }

            // The result is flattened with ToString, so a complex object appears as its ToString
            // text, and a null result serializes as null.
            return JsonSerializer.Serialize(new { success = true, result = result?.ToString(), tasks = McpTaskCapture.End() });
        }
        catch (Exception ex)
        {
            // Uses the inner exception's message when present, otherwise the caught exception's
            // own message.
            return JsonSerializer.Serialize(new { success = false, error = ex.InnerException?.Message ?? ex.Message });
        }
    }

    /// <summary>
    /// Runs the operations in order and returns a JSON object with a per-step results array; the
    /// first failure returns immediately with the steps done so far, and those steps are not
    /// undone.
    /// </summary>
    [McpServerTool]
    [Description("Execute a sequence of operations (set_field, invoke_command) with delays. Use '@focused' as instanceId to target whatever window is focused. Avoids multiple agent round-trips for deterministic flows like 'open dialog -> change field -> save'.")]
    public async Task<string> ExecuteSequence(
        [Description("Array of operations to execute in order. Each operation: op='set_field' requires instanceId+field+value; op='invoke_command' requires instanceId+command (params optional). Use '@focused' as instanceId to target the focused window.")]
        List<SequenceOperation> operations,
        [Description("Delay in milliseconds between operations (default 350)")]
        int delayMs = 350,
        [Description("Feedback mode: 'none' (silent, default) or 'modal' (show step dialog, user clicks OK to proceed)")]
        string feedbackMode = "none")
    {
        // A null or empty list fails before any window is touched.
        if (operations == null || operations.Count == 0)
        {
            return JsonSerializer.Serialize(new { success = false, error = "No operations provided" });
        }

        var results = new List<object>();
        // Any mode other than "modal", compared case-insensitively, runs silently.
        var isModalMode = feedbackMode.Equals("modal", StringComparison.OrdinalIgnoreCase);
        var totalSteps = operations.Count;
        var currentStep = 0;

        foreach (var op in operations)
        {
            currentStep++;
            // "@focused" is resolved per step, so it follows focus changes made by earlier steps,
            // e.g. a dialog opened in step 1 is the target of step 2.
            var instanceId = op.InstanceId;

            // Resolve @focused to actual window instance
            if (instanceId == "@focused")
            {
                var focused = _discoveryService.GetFocusedWindow();
                // With nothing focused the sequence aborts at this step and returns the results of
                // the steps already run.
                if (focused == null)
                {
                    results.Add(new { op = op.Op, success = false, error = "No focused window found" });
                    return JsonSerializer.Serialize(new { success = false, steps = results, error = "Sequence aborted: no focused window" });
                }
                instanceId = focused.InstanceId;
            }

            // Show modal step dialog before executing (for visual feedback)
            if (isModalMode)
            {
                // An explicit Description wins over the generated text; the feedback dialog is
                // awaited before the operation executes.
                var description = op.Description ?? GenerateStepDescription(op);
                await _stepFeedbackService.ShowStepAsync(description, currentStep, totalSteps);
            }

            // Operation names compare case-sensitively, so "Set_Field" falls through to the
            // unknown-operation branch.
            if (op.Op == "set_field")
            {
                // Only the field name is required here; a null Value is passed on to the discovery
                // service as-is.
                if (string.IsNullOrEmpty(op.Field))
                {
                    results.Add(new { op = op.Op, success = false, error = "Missing 'field' for set_field operation" });
                    return JsonSerializer.Serialize(new { success = false, steps = results, error = "Sequence aborted" });
                }

                // Calls the discovery service directly instead of the SetFieldValue tool so the
                // step record carries success and error as separate fields.
                var success = _discoveryService.SetFieldValue(instanceId, op.Field, op.Value, out var error);
                results.Add(new { op = op.Op, instanceId, field = op.Field, success, error });

                if (!success)
                {
                    return JsonSerializer.Serialize(new { success = false, steps = results, error = $"Sequence aborted at set_field: {error}" });
                }
            }
            else if (op.Op == "invoke_command")
            {
                if (string.IsNullOrEmpty(op.Command))
                {
                    results.Add(new { op = op.Op, success = false, error = "Missing 'command' for invoke_command operation" });
                    return JsonSerializer.Serialize(new { success = false, steps = results, error = "Sequence aborted" });
                }

                // Params is serialized back into a JSON string because InvokeCommand takes text;
                // null params become "{}".
                var paramsJson = op.Params != null ? JsonSerializer.Serialize(op.Params) : "{}";
                var result = await InvokeCommand(instanceId, op.Command, paramsJson);

                // Reads success from the returned envelope, treating a missing property as
                // failure. The whole envelope is stored as a string, so it appears escaped inside
                // the outer JSON.
                var resultObj = JsonSerializer.Deserialize<JsonElement>(result);
                var cmdSuccess = resultObj.TryGetProperty("success", out var s) && s.GetBoolean();
                results.Add(new { op = op.Op, instanceId, command = op.Command, success = cmdSuccess, result });

                if (!cmdSuccess)
                {
                    return JsonSerializer.Serialize(new { success = false, steps = results, error = "Sequence aborted at invoke_command" });
                }
            }
            else
            {
                results.Add(new { op = op.Op, success = false, error = $"Unknown operation type: {op.Op}" });
                return JsonSerializer.Serialize(new { success = false, steps = results, error = "Sequence aborted" });
            }

            // The delay follows every completed step, the last included: three steps at 350 ms add
            // about 1050 ms; zero or a negative value skips it.
            if (delayMs > 0)
            {
                await Task.Delay(delayMs);
            }
        }

        // Reached only when every operation succeeded.
        return JsonSerializer.Serialize(new { success = true, steps = results });
    }

    /// <summary>
    /// Generate a human-readable description for a sequence operation step
    /// </summary>
    private static string GenerateStepDescription(SequenceOperation op)
    {
        // For example set_field "max_tokens" with value "64" gives Setting Max Tokens to "64"...;
        // an unrecognised op simply echoes its own name.
        return op.Op switch
        {
            "set_field" => $"Setting {FormatFieldName(op.Field)} to \"{op.Value}\"...",
            "invoke_command" => $"Executing {FormatCommandName(op.Command)}...",
            _ => $"Performing {op.Op}..."
        };
    }

    /// <summary>
    /// Convert field name to human-readable format (e.g., "tags" -> "Tags", "iterations" -> "Iterations")
    /// </summary>
    private static string FormatFieldName(string? fieldName)
    {
        // Splits on underscores and capitalises each piece while lowering the rest, so
        // "batch_SIZE" → "Batch Size". Empty pieces stay empty, so "a__b" → "A  B" with two
        // spaces; null or empty gives "field".
        if (string.IsNullOrEmpty(fieldName)) return "field";
        // Convert snake_case to Title Case
        return string.Join(" ", fieldName.Split('_').Select(w =>
            string.IsNullOrEmpty(w) ? w : char.ToUpper(w[0]) + w[1..].ToLower()));
    }

    /// <summary>
    /// Convert command name to human-readable format (e.g., "sync_models" -> "Sync Models")
    /// </summary>
    private static string FormatCommandName(string? commandName)
    {
        // Same transform as FormatFieldName: "sync_models" → "Sync Models", while camelCase has no
        // underscores to split on, so "syncModels" → "Syncmodels".
        if (string.IsNullOrEmpty(commandName)) return "command";
        // Convert snake_case to Title Case
        return string.Join(" ", commandName.Split('_').Select(w =>
            string.IsNullOrEmpty(w) ? w : char.ToUpper(w[0]) + w[1..].ToLower()));
    }

    /// <summary>
    /// Represents a single operation in a command sequence
    /// </summary>
    public class SequenceOperation
    {
        /// <summary>
        /// Op defaults to an empty string, so an operation without one reaches the
        /// unknown-operation branch.
        /// </summary>
        [Description("Operation type: 'set_field' to set a field value, or 'invoke_command' to invoke a command")]
        public string Op { get; set; } = "";

        [Description("Window instance ID, or '@focused' for the currently focused window")]
        public string InstanceId { get; set; } = "";

        [Description("Field name (required for op='set_field')")]
        public string? Field { get; set; }

        [Description("Field value (required for op='set_field')")]
        public string? Value { get; set; }

        [Description("Command name (required for op='invoke_command')")]
        public string? Command { get; set; }

        /// <summary>
        /// Values are kept as JsonElement so numbers, booleans and nested objects keep their JSON
        /// form when re-serialized for InvokeCommand.
        /// </summary>
        [Description("Command parameters as a JSON object (optional, for op='invoke_command')")]
        public Dictionary<string, JsonElement>? Params { get; set; }

        [Description("Human-readable description of this step (shown in modal feedback mode)")]
        public string? Description { get; set; }
    }

    /// <summary>
    /// Common primitives are read directly from the element, and a mismatch throws (a JSON string
    /// for an int, 3.5 for an int); InvokeCommand's catch reports it as a failed call. Other types,
    /// including int?, deserialize from the raw text, e.g. List&lt;string&gt; from ["a","b"].
    /// </summary>
    private static object? ConvertJsonElement(JsonElement element, Type targetType)
    {
        if (targetType == typeof(string)) return element.GetString();
        if (targetType == typeof(int)) return element.GetInt32();
        if (targetType == typeof(long)) return element.GetInt64();
        if (targetType == typeof(double)) return element.GetDouble();
        if (targetType == typeof(decimal)) return element.GetDecimal();
        if (targetType == typeof(bool)) return element.GetBoolean();
        if (targetType == typeof(System.Guid)) return element.GetGuid();
        return JsonSerializer.Deserialize(element.GetRawText(), targetType);
    }

    /// <summary>
    /// UI-rendering keys that MCP consumers have no value for. Stripping them
    /// keeps responses focused on data the model can act on.
    /// </summary>
    private static readonly string[] _uiStylingExact = { "Icon", "BackgroundColor", "Background" };
    /// <summary>
    /// A suffix matches only when the key is longer than it, so "StatusColor" and "SaveCommand" are
    /// stripped while a bare "Color" key survives.
    /// </summary>
    private static readonly string[] _uiStylingSuffixes = { "Opacity", "Foreground", "Display", "Color", "Command" };
    /// <summary>
    /// Same length rule as the suffixes: "TruncatedName" and "FormattedSize" are stripped, a bare
    /// "Formatted" is not.
    /// </summary>
    private static readonly string[] _uiStylingPrefixes = { "Truncated", "Formatted" };

    /// <summary>
    /// Format a value for display, handling lists/collections specially
    /// </summary>
    private static string FormatValue(object? value, bool summaryOnly = false)
    {
        // Checks run in order: null, then string before IEnumerable because string is enumerable,
        // then bool lowercased to "true"/"false", then decimal with two fixed decimals in the
        // current culture, e.g. 3.14159m → "3.14", 2m → "2.00".
        if (value == null)
            return "null";

        if (value is string s)
            return $"\"{s}\"";

        if (value is bool b0)
            return b0.ToString().ToLowerInvariant();

        if (value is decimal decVal)
            return decVal.ToString("F2");

        // Handle collections - serialize as JSON for proper LLM interpretation
        if (value is System.Collections.IEnumerable enumerable && value is not string)
        {
            // A serialization exception, for example from an object cycle, drops to the fallback
            // that only counts items.
            try
            {
                // When summaryOnly is true, extract only [McpState(IncludeInSummary: true)] properties
                if (summaryOnly)
                {
                    // Summary mode skips the full serializer and the styling-key pass, emitting
                    // only the selected properties of each item.
                    return SerializeCollectionSummary(enumerable);
                }

                // Serialize with default options and strip UI-rendering
                // keys on the parsed tree.
                var rawJson = JsonSerializer.Serialize(value, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });
                // Dictionaries are IEnumerable too, so they come out as JSON objects and have
                // styling keys removed in the same way.
                return TrimUiStylingFields(rawJson);
            }
            catch
            {
                // Fallback: just show count
                int count = 0;
                foreach (var _ in enumerable) count++;
                return $"[{count} items]";
            }
        }

        // Everything else uses ToString, e.g. an int 5 → "5" and an enum value → its member name.
        return value.ToString() ?? "null";
    }

    /// <summary>
    /// Re-parse the JSON and remove UI-rendering keys (have no value for MCP
    /// clients). Uses JsonObject so unknown shapes pass through unchanged.
    /// </summary>
    private static string TrimUiStylingFields(string json)
    {
        // Any parse failure returns the input unchanged; on success the tree is re-serialized with
        // indentation.
        try
        {
            var node = JsonNode.Parse(json);
            // JsonNode.Parse returns null for a top-level JSON null literal, which is passed back
            // as-is.
            if (node == null) return json;
            StripUiKeys(node);
            return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "icon" is kept while "Icon" is removed, and
    /// "IsEnabledDisplay" is removed through the suffix rule.
    /// </summary>
    private static bool IsUiStylingKey(string name)
    {
        if (Array.IndexOf(_uiStylingExact, name) >= 0) return true;
        foreach (var suffix in _uiStylingSuffixes)
            if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.Ordinal)) return true;
        foreach (var prefix in _uiStylingPrefixes)
            if (name.Length > prefix.Length && name.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Walks the tree recursively. Keys are collected first and removed after the loop, because
    /// changing a JsonObject while enumerating it throws; subtrees under removed keys are not
    /// visited, and primitive values are left untouched.
    /// </summary>
    private static void StripUiKeys(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            var toRemove = new List<string>();
            foreach (var kv in obj)
            {
                if (IsUiStylingKey(kv.Key))
                    toRemove.Add(kv.Key);
                else if (kv.Value != null)
                    StripUiKeys(kv.Value);
            }
            foreach (var key in toRemove)
                obj.Remove(key);
        }
        else if (node is JsonArray arr)
        {
            // Arrays are not filtered themselves; each object element is cleaned in place.
            foreach (var item in arr)
                if (item != null) StripUiKeys(item);
        }
    }

    /// <summary>
    /// Serialize collection with only [McpState(IncludeInSummary: true)] properties of items
    /// </summary>
    private static string SerializeCollectionSummary(System.Collections.IEnumerable enumerable)
    {
        // Builds one dictionary per item from McpState summary properties, falling back to id and
        // name, so the output is a JSON array of small objects.
        var items = new List<Dictionary<string, object?>>();

        foreach (var item in enumerable)
        {
            // Null items are skipped, so the array can be shorter than the collection.
            if (item == null) continue;

            var itemType = item.GetType();
            var summary = new Dictionary<string, object?>();

            // Extract properties with [McpState(IncludeInSummary: true)]
            foreach (var prop in itemType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Only attributes with IncludeInSummary set contribute; public properties are read
                // through their getters.
                var stateAttr = prop.GetCustomAttribute<McpStateAttribute>();
                if (stateAttr != null && stateAttr.IncludeInSummary)
                {
                    // An explicit attribute Name overrides the key; otherwise the property name is
                    // snake-cased, e.g. "DisplayName" → "display_name".
                    var name = stateAttr.Name ?? ToSnakeCase(prop.Name);
                    try
                    {
                        // A getter that throws leaves a null entry instead of failing the whole
                        // summary.
                        summary[name] = prop.GetValue(item);
                    }
                    catch
                    {
                        summary[name] = null;
                    }
                }
            }

            // Also check non-public backing fields (e.g. [ObservableProperty] fields)
            foreach (var field in itemType.GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                var stateAttr = field.GetCustomAttribute<McpStateAttribute>();
                if (stateAttr != null && stateAttr.IncludeInSummary)
                {
                    // For [ObservableProperty] fields (e.g., "_name"), read the generated property ("Name")
                    var propName = char.ToUpper(field.Name[1]) + field.Name.Substring(2);
                    var prop = itemType.GetProperty(propName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (prop != null)
                    {
                        // Keys from this loop overwrite keys with the same name already set by the
                        // property loop.
                        var name = stateAttr.Name ?? ToSnakeCase(propName);
                        try
                        {
                            summary[name] = prop.GetValue(item);
                        }
                        catch
                        {
                            summary[name] = null;
                        }
                    }
                }
            }

            // If no summary fields found, use basic Id/Name fallback
            if (summary.Count == 0)
            {
                // Fallback when no summary attributes match: Id (or ID) and Name become "id" and
                // "name". A type with neither gets {"_type": "ClassName"} so every non-null item
                // still produces an entry.
                var idProp = itemType.GetProperty("Id") ?? itemType.GetProperty("ID");
                var nameProp = itemType.GetProperty("Name");

                if (idProp != null)
                    summary["id"] = idProp.GetValue(item);
                if (nameProp != null)
                    summary["name"] = nameProp.GetValue(item);

                if (summary.Count == 0)
                    summary["_type"] = itemType.Name;
            }

            // Items are appended in enumeration order, one dictionary each.
            items.Add(summary);
        }

        return JsonSerializer.Serialize(items, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
    }

    /// <summary>
    /// Convert PascalCase to snake_case
    /// </summary>
    private static string ToSnakeCase(string input)
    {
        // Inserts an underscore before every uppercase letter, lowercases, then trims leading
        // underscores: "IsEnabled" → "is_enabled", while consecutive capitals split letter by
        // letter, so "MLModel" → "m_l_model".
        if (string.IsNullOrEmpty(input))
            return input;

        var result = System.Text.RegularExpressions.Regex.Replace(input, "([A-Z])", "_$1").ToLowerInvariant();
        return result.TrimStart('_');
    }
}
