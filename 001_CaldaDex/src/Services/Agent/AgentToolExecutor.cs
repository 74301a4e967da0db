/*
 * Turns tool calls from a language-model agent into calls on the MCP context tools, the user
 * memory service and the Avalonia main window, and returns every outcome as a string for the agent
 * to read. GetToolDefinitions builds the JSON-schema catalogue that is offered to the model, and
 * ExecuteToolCallAsync routes each call back by function name. Each call is handled the same way:
 * parse the argument JSON, pull out the named properties and pass them to one backing call. The
 * three tools that act on controls first bring the main window back into view, and most exceptions
 * become error strings rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CaldaDex.Models.Agent;
using CaldaDex.Services.Mcp;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Agent;

/// <summary>
/// Maps agent tool-call invocations to the MCP context tools that back them.
/// </summary>
public class AgentToolExecutor
{
    /// <summary>
    /// Backs all window-inspection and window-interaction tools. The executor passes strings
    /// through to it and never parses what it returns.
    /// </summary>
    private readonly McpContextTools _mcpTools;
    /// <summary>
    /// Holds the key/value facts that the save_user_memory and delete_user_memory tools write and
    /// remove.
    /// </summary>
    private readonly IUserMemoryService _userMemoryService;
    /// <summary>
    /// Optional logger. Every use goes through ?. so a missing logger only silences output.
    /// </summary>
    private readonly ILogger<AgentToolExecutor>? _logger;

    // Tools that act on actual application controls — require the main window visible.
    // System tools (show_app, hide_app) and read-only tools are exempt.
    private static readonly HashSet<string> _toolsRequiringMainWindow =
    [
        "invoke_command",
        "set_field_value",
        "execute_sequence"
    ];

    /// <summary>
    /// The logger defaults to null, so callers can build the executor with only the two services.
    /// </summary>
    public AgentToolExecutor(McpContextTools mcpTools, IUserMemoryService userMemoryService, ILogger<AgentToolExecutor>? logger = null)
    {
        _mcpTools = mcpTools;
        _userMemoryService = userMemoryService;
        _logger = logger;
    }

    /// <summary>
    /// All tool definitions exposed to the LLM. Compact surface — use the get_window_type_details
    /// discovery tool to learn the params/state shape of any specific window type on demand.
    /// </summary>
    public List<ToolDefinition> GetToolDefinitions()
    {
        // Builds a new list with fresh JsonObject schemas on every call, so callers may change the
        // result without affecting later calls. Every name here must match a case in the switch in
        // ExecuteToolCallAsync, or the model will get "Unknown tool" back for a tool it was
        // offered.
        return new List<ToolDefinition>
        {
            MakeTool("get_ui_map",
                "Get the compact UI map summary with all window types and their command/field names. Call once at start to see available windows. Use get_window_type_details for full parameter and state details.",
                new JsonObject()),
            MakeTool("get_window_type_details",
                "Get full details for a specific window type including command parameters, state properties, and editable field details. Call this before interacting with a window type you haven't used yet.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["typeId"] = new JsonObject { ["type"] = "string", ["description"] = "The window type ID (e.g., 'page.wallet', 'dialog.account_details')" }
                    },
                    ["required"] = new JsonArray("typeId")
                }),
            MakeTool("list_windows",
                "List currently visible windows with their modal state and command enabled/disabled states.",
                new JsonObject()),
            MakeTool("get_focused_window",
                "Get the currently focused window. Use to avoid a ListWindows round-trip.",
                new JsonObject()),
            MakeTool("get_window_state",
                "Get current state values for a specific window instance.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["instanceId"] = new JsonObject { ["type"] = "string", ["description"] = "The window instance ID" }
                    },
                    ["required"] = new JsonArray("instanceId")
                }),
            MakeTool("set_field_value",
                "Set an editable field value on a window instance.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["instanceId"] = new JsonObject { ["type"] = "string", ["description"] = "The window instance ID" },
                        ["fieldName"] = new JsonObject { ["type"] = "string", ["description"] = "The field name to set" },
                        ["value"] = new JsonObject { ["type"] = "string", ["description"] = "The new value" }
                    },
                    ["required"] = new JsonArray("instanceId", "fieldName", "value")
                }),
            MakeTool("invoke_command",
                "Invoke a command on a window instance. Returns the result.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["instanceId"] = new JsonObject { ["type"] = "string", ["description"] = "The window instance ID" },
                        ["commandName"] = new JsonObject { ["type"] = "string", ["description"] = "The command name to invoke" },
                        ["params"] = new JsonObject
                        {
                            ["type"] = "object",
                            ["description"] = "Command parameters as a JSON object (optional). Keys/values depend on the command — use get_window_type_details to see what each command accepts.",
                            ["additionalProperties"] = true
                        }
                    },
                    ["required"] = new JsonArray("instanceId", "commandName")
                }),
            MakeTool("execute_sequence",
                "Execute a sequence of operations (set_field, invoke_command) with delays. Use '@focused' as instanceId to target the focused window.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["operations"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["description"] = "Ordered list of operations to execute. Each operation is one of set_field or invoke_command.",
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                {
                                    ["op"] = new JsonObject
                                    {
                                        ["type"] = "string",
                                        ["enum"] = new JsonArray("set_field", "invoke_command"),
                                        ["description"] = "Operation type"
                                    },
                                    ["instanceId"] = new JsonObject { ["type"] = "string", ["description"] = "Window instance ID, or '@focused' for the currently focused window" },
                                    ["field"] = new JsonObject { ["type"] = "string", ["description"] = "Field name (required when op='set_field')" },
                                    ["value"] = new JsonObject { ["type"] = "string", ["description"] = "Field value (required when op='set_field')" },
                                    ["command"] = new JsonObject { ["type"] = "string", ["description"] = "Command name (required when op='invoke_command')" },
                                    ["params"] = new JsonObject
                                    {
                                        ["type"] = "object",
                                        ["description"] = "Command parameters (optional, for op='invoke_command'). Object whose properties depend on the command.",
                                        ["additionalProperties"] = true
                                    },
                                    ["description"] = new JsonObject { ["type"] = "string", ["description"] = "Human-readable description of this step (shown in modal feedback mode)" }
                                },
                                ["required"] = new JsonArray("op", "instanceId")
                            }
                        },
                        ["delayMs"] = new JsonObject { ["type"] = "integer", ["description"] = "Delay in milliseconds between operations (default 350)", ["default"] = 350 },
                        ["feedbackMode"] = new JsonObject { ["type"] = "string", ["description"] = "Feedback mode: 'none' (silent, default) or 'modal'", ["default"] = "none" }
                    },
                    ["required"] = new JsonArray("operations")
                }),
            MakeTool("show_app",
                "Show and activate the main application window.",
                new JsonObject()),
            MakeTool("hide_app",
                "Hide the main application window to the system tray.",
                new JsonObject()),
            MakeTool("save_user_memory",
                "Save a fact about the user for future sessions. Use for name, preferences, contacts, typical tasks, etc.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["key"] = new JsonObject { ["type"] = "string", ["description"] = "Short label for the memory (e.g., 'user_name', 'preferred_currency', 'daughter_name')" },
                        ["value"] = new JsonObject { ["type"] = "string", ["description"] = "The value to remember" }
                    },
                    ["required"] = new JsonArray("key", "value")
                }),
            MakeTool("delete_user_memory",
                "Delete a previously saved memory about the user.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["key"] = new JsonObject { ["type"] = "string", ["description"] = "The key of the memory to delete" }
                    },
                    ["required"] = new JsonArray("key")
                }),
            MakeTool("respond_to_user",
                "Send your final reply to the user. Use this whenever you're done with any actions and want to message the user — for greetings, answers, confirmations, follow-up questions, anything visible in chat. Call this exactly once per turn as your last tool call. NEVER emit free-form text outside this tool.",
                new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["message"] = new JsonObject { ["type"] = "string", ["description"] = "The message text to display to the user. Plain text or markdown." }
                    },
                    ["required"] = new JsonArray("message")
                }),
        };
    }

    /// <summary>
    /// Execute a tool call by name with JSON arguments.
    /// </summary>
    public async Task<string> ExecuteToolCallAsync(ToolCallInfo toolCall)
    {
        // A missing name becomes "", which matches no case and falls through to the "Unknown tool:
        // " reply.
        var functionName = toolCall.Function.Name ?? "";
        // Missing arguments become an empty object. Tools that read required properties with
        // GetProperty will then throw, and the catch block below reports that as an error string.
        var argsJson = toolCall.Function.Arguments ?? "{}";

        // Logs the raw argument JSON at debug level, including any value passed to set_field_value
        // or save_user_memory.
        _logger?.LogDebug("Executing tool call: {Function}({Args})", functionName, argsJson);

        // Ensure main window is visible before any tool that acts on the application
        if (_toolsRequiringMainWindow.Contains(functionName))
        {
            // Runs outside the try block, so an exception from the UI dispatch reaches the caller
            // instead of being turned into an error string. The lookup is case-sensitive:
            // "Invoke_Command" skips this step and also misses the switch.
            await EnsureMainWindowVisibleAsync();
        }

        // Malformed JSON, missing required properties (KeyNotFoundException) and wrong value kinds
        // (InvalidOperationException) all end up in the catch below.
        try
        {
            // Argument-free tools call the MCP tools directly. The others go through helpers that
            // parse argsJson first. respond_to_user never reads its message here and only
            // acknowledges the call, so the reply text must be taken from the tool call by whoever
            // shows it.
            return functionName switch
            {
                "get_ui_map" => _mcpTools.GetUIMapSummary(),
                "get_window_type_details" => ExecuteGetWindowTypeDetails(argsJson),
                "list_windows" => _mcpTools.ListWindows(),
                "get_focused_window" => _mcpTools.GetFocusedWindow(),
                "get_window_state" => ExecuteGetWindowState(argsJson),
                "set_field_value" => ExecuteSetFieldValue(argsJson),
                "invoke_command" => await ExecuteInvokeCommandAsync(argsJson),
                "execute_sequence" => await ExecuteSequenceAsync(argsJson),
                "show_app" => await ExecuteShowAppAsync(),
                "hide_app" => await ExecuteHideAppAsync(),
                "save_user_memory" => await ExecuteSaveUserMemoryAsync(argsJson),
                "delete_user_memory" => await ExecuteDeleteUserMemoryAsync(argsJson),
                "respond_to_user" => "{\"success\":true}",
                _ => $"Unknown tool: {functionName}",
            };
        }
        catch (Exception ex)
        {
            // Logs the full exception, but only its message is sent back to the model.
            _logger?.LogError(ex, "Tool call failed: {Function}", functionName);
            // Returned rather than thrown, so the agent sees the failure as the tool result and
            // can retry or change course.
            return $"Error executing {functionName}: {ex.Message}";
        }
    }

    private string ExecuteGetWindowTypeDetails(string argsJson)
    {
        // Each helper parses argsJson again on its own. Text that is not valid JSON throws
        // JsonException here, and the dispatcher catches it.
        var args = JsonSerializer.Deserialize<JsonElement>(argsJson);
        // A JSON null typeId becomes "". A number or other non-string value makes GetString throw.
        var typeId = args.GetProperty("typeId").GetString() ?? "";
        return _mcpTools.GetWindowTypeDetails(typeId);
    }

    private string ExecuteGetWindowState(string argsJson)
    {
        var args = JsonSerializer.Deserialize<JsonElement>(argsJson);
        // Same parsing rules as typeId: a missing property throws, and null becomes "".
        var instanceId = args.GetProperty("instanceId").GetString() ?? "";
        return _mcpTools.GetWindowState(instanceId);
    }

    private string ExecuteSetFieldValue(string argsJson)
    {
        // All three properties are required. The value must be a JSON string, so a caller sending
        // {"value":5} gets an error result instead of "5".
        var args = JsonSerializer.Deserialize<JsonElement>(argsJson);
        var instanceId = args.GetProperty("instanceId").GetString() ?? "";
        var fieldName = args.GetProperty("fieldName").GetString() ?? "";
        var value = args.GetProperty("value").GetString() ?? "";
        return _mcpTools.SetFieldValue(instanceId, fieldName, value);
    }

    private async Task<string> ExecuteInvokeCommandAsync(string argsJson)
    {
        // Reads instanceId and commandName as required strings. The parameters are optional and
        // come from either of two shapes, checked below.
        var args = JsonSerializer.Deserialize<JsonElement>(argsJson);
        var instanceId = args.GetProperty("instanceId").GetString() ?? "";
        var commandName = args.GetProperty("commandName").GetString() ?? "";

        // Prefer the structured "params" object; fall back to legacy "parametersJson"
        // string for backward compat with older prompts.
        string parametersJson;
        // An object under "params" is passed through as its exact JSON text. For example
        // {"params":{"amount":"5"}} gives parametersJson {"amount":"5"}. A "params" value that is
        // a string, array or null is ignored and the next branch is tried.
        if (args.TryGetProperty("params", out var paramsObj) && paramsObj.ValueKind == JsonValueKind.Object)
        {
            parametersJson = paramsObj.GetRawText();
        }
        else if (args.TryGetProperty("parametersJson", out var p) && p.ValueKind == JsonValueKind.String)
        {
            // The older form carries the parameters already serialized as a string, which is
            // passed on without being parsed or checked. A JSON null string becomes "{}".
            parametersJson = p.GetString() ?? "{}";
        }
        else
        {
            // With neither form present, the command gets an empty parameter object rather than
            // null.
            parametersJson = "{}";
        }

        // Unlike the get and set tools, command invocation is awaited, so the executor waits for
        // the command to finish before replying.
        return await _mcpTools.InvokeCommand(instanceId, commandName, parametersJson);
    }

    private async Task<string> ExecuteSequenceAsync(string argsJson)
    {
        var args = JsonSerializer.Deserialize<JsonElement>(argsJson);
        // Uses TryGetProperty, so a missing "operations" key falls back to an empty list instead
        // of throwing the way the other tools do.
        var opsElement = args.TryGetProperty("operations", out var opsEl) ? opsEl : (JsonElement?)null;
        // A present but null operations value yields the raw text "null". Deserialize then returns
        // null, and the ?? [] below also turns that into an empty list.
        var operationsJson = opsElement?.GetRawText() ?? "[]";
        // Matching is case-insensitive, so "OP" or "Op" still binds to the operation's properties.
        // Operations that match no property are kept with those properties unset rather than
        // rejected here.
        var operations = JsonSerializer.Deserialize<List<McpContextTools.SequenceOperation>>(
            operationsJson,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        // Defaults to 350 ms, the same default the schema states. A non-integer such as "fast" or
        // 1.5 makes GetInt32 throw, and the caller catches it.
        var delayMs = args.TryGetProperty("delayMs", out var delayEl) ? delayEl.GetInt32() : 350;
        // Both a missing key and a null value fall back to "none". Other strings are passed
        // through without being checked against the schema enum.
        var feedbackMode = args.TryGetProperty("feedbackMode", out var feedbackEl) ? feedbackEl.GetString() ?? "none" : "none";

        return await _mcpTools.ExecuteSequence(operations, delayMs, feedbackMode);
    }

    // ---- System Tools ----

    /// <summary>
    /// Show the main application window if it is currently hidden (e.g. minimized to tray).
    /// Called before any tool that acts on application controls.
    /// </summary>
    private static async Task EnsureMainWindowVisibleAsync()
    {
        // Window members are read and changed on the Avalonia UI thread, so the whole check runs
        // through the dispatcher, and the tool call waits for it to finish.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Only classic desktop lifetimes have a MainWindow. Under any other lifetime, or
            // before Application.Current exists, this does nothing.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                var mainWindow = lifetime.MainWindow;
                // Acts only when the window is hidden. A window that is visible but minimized
                // stays as it is, and focus is never taken, unlike show_app.
                if (mainWindow != null && !mainWindow.IsVisible)
                {
                    // Show runs first, and the minimized state is then reset to Normal, so a
                    // window hidden while minimized comes back at its normal size.
                    mainWindow.Show();
                    if (mainWindow.WindowState == Avalonia.Controls.WindowState.Minimized)
                        mainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                }
            }
        });
    }

    /// <summary>
    /// Unlike EnsureMainWindowVisibleAsync, this shows and restores even a visible window, then
    /// activates it to bring it to the front.
    /// </summary>
    private static async Task<string> ExecuteShowAppAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                var mainWindow = lifetime.MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.Show();
                    if (mainWindow.WindowState == Avalonia.Controls.WindowState.Minimized)
                        mainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                    mainWindow.Activate();
                }
            }
        });
        // The success text is returned even when no desktop lifetime or main window exists and
        // nothing was shown.
        return "Application window shown.";
    }

    /// <summary>
    /// Only hides the window and leaves the application running. No null check fails here, because
    /// a missing window is skipped through ?..
    /// </summary>
    private static async Task<string> ExecuteHideAppAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.MainWindow?.Hide();
            }
        });
        // As with show_app, the reply does not depend on whether a window was actually found.
        return "Application window hidden to tray.";
    }

    // ---- User Memory Tools ----

    private async Task<string> ExecuteSaveUserMemoryAsync(string argsJson)
    {
        // Key and value are both required strings. A JSON null for either is stored as "", so
        // {"key":null,"value":"x"} saves "x" under the empty key.
        var args = JsonSerializer.Deserialize<JsonElement>(argsJson);
        var key = args.GetProperty("key").GetString() ?? "";
        var value = args.GetProperty("value").GetString() ?? "";
        // Awaits the save before confirming, so a failing SaveAsync becomes an error result
        // instead of a false "Saved memory" reply.
        await _userMemoryService.SaveAsync(key, value);
        // Repeats both key and value back to the model, so it can confirm the saved fact to the
        // user.
        return $"Saved memory: {key} = {value}";
    }

    private async Task<string> ExecuteDeleteUserMemoryAsync(string argsJson)
    {
        // Only "key" is read. Any other properties in the arguments are ignored.
        var args = JsonSerializer.Deserialize<JsonElement>(argsJson);
        var key = args.GetProperty("key").GetString() ?? "";
        await _userMemoryService.DeleteAsync(key);
        // The confirmation is returned whenever DeleteAsync finishes without throwing, whether or
        // not the key existed.
        return $"Deleted memory: {key}";
    }

    /// <summary>
    /// Makes sure every tool has an object schema. Callers can pass new JsonObject() for tools
    /// without arguments, and it is replaced with {"type":"object","properties":{}}.
    /// </summary>
    private static ToolDefinition MakeTool(string name, string description, JsonObject parameters)
    {
        // Only the presence of "type" is checked. A schema with a "type" key but no "properties"
        // is used exactly as given.
        if (!parameters.ContainsKey("type"))
        {
            parameters = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject()
            };
        }

        // Wraps the name, description and schema as a function definition, the form in which the
        // list from GetToolDefinitions is offered to the model.
        return new ToolDefinition
        {
            Function = new FunctionDefinition
            {
                Name = name,
                Description = description,
                Parameters = parameters
            }
        };
    }
}
