// Stands in for a language model: an OpenAI-style chat completions endpoint at the path of the
// app's LLM URL (AppSettings.LlmEndpointUrl, CALDADEX_LLM_URL, posted to exactly). It answers with
// one non-streamed chat.completion whose single tool call it picks by keyword rules over the
// conversation: a user message gets the action tool its words ask for (or respond_to_user with a
// plain answer), a tool result gets respond_to_user summing up that result. The agent sends
// stream:false and also reads a JSON body when it asked for a stream, so JSON is always returned.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Answers chat completion requests without a model. Map reads the posted messages and the names of
/// the offered tools, then Choose picks one call by keyword rules: Summarise handles a tool result,
/// Action handles a user's words, and Greeting or Answer handle the rest. The result goes out as a
/// single non-streamed chat.completion. Memory, WindowId and FocusedWindow only reread the
/// conversation sent with each request, so the only thing kept between requests is the id counter.
/// </summary>
public static class ChatHost
{
    private static int _nextId;

    private static readonly JsonSerializerOptions ArgumentsJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Words for the pages navigate_to_page_by_name accepts; the first match wins, so "ml models"
    /// comes before "models".
    /// </summary>
    private static readonly (string Word, string? PageName)[] Pages =
    [
        ("your access", "YourAccess"), ("subscriptions", "YourAccess"),
        ("ml models", "MLModels"), ("models", "MLModels"),
        ("instances", "Instances"), ("servers", "Instances"), ("infrastructure", "Instances"),
        ("clusters", "Clusters"), ("cluster", "Clusters"),
        ("marketplace", "Marketplace"), ("services", "Services"),
        ("wallet", "Wallet"), ("settings", "Settings"),
    ];

    /// <summary>
    /// Window instance ids of the pages, by the words a user calls them.
    /// </summary>
    private static readonly (string Word, string? InstanceId)[] Windows =
    [
        ("wallet", "wallet"), ("settings", "settings"), ("instances", "servers"), ("servers", "servers"),
        ("services", "services"), ("marketplace", "services"), ("main window", "app"), ("app", "app"),
    ];

    public static void Map(WebApplication app)
    {
        // Unlike the OpenAI API, which rejects a request without a valid API key, this route reads
        // no Authorization header. It also ignores tool_choice, temperature and the other sampling
        // fields, so a request with tool_choice "none" can still get a tool call.
        app.MapPost("/v1/passthrough", async (HttpRequest request) =>
        {
            // A body that is not JSON makes ParseAsync throw, and ASP.NET Core turns that into a
            // 500. The OpenAI API answers such a request with a 400 error object.
            var body = (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
            // A missing messages array gives an empty list here, and a missing model gives
            // "standin" below. The OpenAI API requires both and returns 400 without them.
            var messages = body["messages"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
            var tools = body["tools"]?.AsArray()
                .Select(t => t?["function"]?["name"]?.GetValue<string>())
                .OfType<string>().ToHashSet() ?? [];

            var (name, arguments) = Choose(messages);
            if (name != "respond_to_user" && !tools.Contains(name))
                (name, arguments) = ("respond_to_user", Reply($"I can't do that here: the {name} tool is not offered."));

            var id = Interlocked.Increment(ref _nextId);
            JsonObject message;
            string finishReason;
            if (tools.Contains(name))
            {
                // Each reply carries exactly one tool call, whereas a real model may return
                // several parallel calls in tool_calls.
                message = new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = null,
                    ["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["id"] = $"call_{id}",
                        ["type"] = "function",
                        ["function"] = new JsonObject { ["name"] = name, ["arguments"] = arguments.ToJsonString(ArgumentsJson) },
                    }),
                };
                finishReason = "tool_calls";
            }
            else
            {
                // No respond_to_user offered either: the reply goes out as plain content.
                message = new JsonObject { ["role"] = "assistant", ["content"] = arguments["message"]?.GetValue<string>() };
                finishReason = "stop";
            }

            // Unlike the OpenAI chat.completion object, this response has no usage block with
            // token counts.
            return Results.Json(new JsonObject
            {
                ["id"] = $"chatcmpl-{id}",
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = body["model"]?.GetValue<string>() ?? "standin",
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = message,
                    ["finish_reason"] = finishReason,
                }),
            });
        });
    }

    private static (string Name, JsonObject Arguments) Choose(List<JsonObject> messages)
    {
        var last = messages.LastOrDefault();
        var role = last?["role"]?.GetValue<string>();
        var content = last?["content"]?.GetValue<string>() ?? "";
        var memory = Memory(messages);

        if (role == "tool")
        {
            var callId = last!["tool_call_id"]?.GetValue<string>();
            var call = messages.SelectMany(m => m["tool_calls"]?.AsArray().OfType<JsonObject>() ?? [])
                .LastOrDefault(c => c["id"]?.GetValue<string>() == callId);
            var toolName = call?["function"]?["name"]?.GetValue<string>() ?? "tool";
            var callArguments = JsonNode.Parse(call?["function"]?["arguments"]?.GetValue<string>() ?? "{}") as JsonObject ?? new JsonObject();
            return ("respond_to_user", Reply(Summarise(toolName, callArguments, content)));
        }

        if (role != "user")
            return ("respond_to_user", Reply("How can I help?"));

        // The app's hidden prompt for a returning user.
        if (content.Contains("opened the app again") && content.Contains("comes from the app"))
            return ("respond_to_user", Reply(Greeting(memory)));

        return Action(content.Trim().TrimEnd('.', '!', '?'), memory, messages)
               ?? ("respond_to_user", Reply(Answer(content, memory)));
    }

    /// <summary>
    /// The action tool the user's words ask for, or null when they ask for none.
    /// </summary>
    private static (string, JsonObject)? Action(string text, List<(string Key, string Value)> memory, List<JsonObject> messages)
    {
        var lower = text.ToLowerInvariant();
        Match m;

        if ((m = Regex.Match(text, @"\bremember\s+(?:that\s+)?(.+)$", RegexOptions.IgnoreCase)).Success)
        {
            var fact = m.Groups[1].Value.Trim();
            var kv = Regex.Match(fact, @"^(?:my\s+)?(.+?)\s+(?:is|are|=)\s+(.+)$", RegexOptions.IgnoreCase);
            var (key, value) = kv.Success ? (MemoryKey(kv.Groups[1].Value), kv.Groups[2].Value.Trim()) : ("note", fact);
            return ("save_user_memory", new JsonObject { ["key"] = key, ["value"] = value });
        }

        if ((m = Regex.Match(text, @"\bforget\s+(?:about\s+|that\s+)?(?:my\s+)?(.+)$", RegexOptions.IgnoreCase)).Success)
        {
            var key = MemoryKey(m.Groups[1].Value);
            // Prefer the key the memory section holds under a name the user's words match.
            var known = memory.Select(e => e.Key).FirstOrDefault(k => k == key || k.Contains(key) || key.Contains(k));
            return ("delete_user_memory", new JsonObject { ["key"] = known ?? key });
        }

        if ((m = Regex.Match(text, @"\b(?:set|change)\s+(?:the\s+|my\s+)?(.+?)\s+(?:to|=)\s+(.+?)(?:\s+(?:on|in)\s+(?:the\s+)?(\S+)(?:\s+(?:window|page|dialog))?)?$", RegexOptions.IgnoreCase)).Success)
        {
            // Settings (theme, feature toggles, view mode) are fields of the settings window.
            var instanceId = m.Groups[3].Success ? WindowId(m.Groups[3].Value.ToLowerInvariant(), messages) ?? m.Groups[3].Value : "settings";
            return ("set_field_value", new JsonObject
            {
                ["instanceId"] = instanceId,
                ["fieldName"] = Snake(m.Groups[1].Value),
                ["value"] = m.Groups[2].Value.Trim().Trim('"', '\''),
            });
        }

        if (Regex.IsMatch(lower, @"\b(list|which|what)\b.*\bwindows\b|\bopen windows\b"))
            return ("list_windows", new JsonObject());

        if ((m = Regex.Match(lower, @"\b(show|hide)\s+(?:the\s+)?(?:main\s+)?(?:app|application|main window)$")).Success)
            return (m.Groups[1].Value + "_app", new JsonObject());

        if (Regex.IsMatch(lower, @"\bscreen\b|\bstate\b|\bshowing\b"))
            return ("get_window_state", new JsonObject { ["instanceId"] = WindowId(lower, messages) ?? FocusedWindow(messages) });

        if ((m = Regex.Match(lower, @"\b(?:open|go to|show(?: me)?|take me to|navigate to|switch to|bring up)\s+(?:the\s+|my\s+)?(.+)$")).Success)
        {
            var page = Pages.FirstOrDefault(p => Regex.IsMatch(lower, $@"\b{p.Word}\b")).PageName;
            // An unknown page goes to the app as typed; the app answers which names it knows.
            page ??= Regex.Replace(m.Groups[1].Value, @"\s+(page|section|tab)$", "");
            return ("invoke_command", new JsonObject
            {
                ["instanceId"] = "app",
                ["commandName"] = "navigate_to_page_by_name",
                ["params"] = new JsonObject { ["pageName"] = page },
            });
        }

        return null;
    }

    /// <summary>
    /// One sentence saying what a tool's result says.
    /// </summary>
    private static string Summarise(string tool, JsonObject callArguments, string result)
    {
        // The agent prefixes a failed result with a notice naming the error.
        var failed = Regex.Match(result, @"^\[TOOL CALL FAILED[^\]]*\].*?Error: (.+?)\. Do NOT", RegexOptions.Singleline);
        if (failed.Success)
            return $"That didn't work: {failed.Groups[1].Value}.";

        if (result.TrimStart().StartsWith('{'))
        {
            try
            {
                var json = JsonNode.Parse(result)?.AsObject();
                if (json?["success"]?.GetValue<bool>() == false)
                    return $"That didn't work: {json["error"]?.GetValue<string>() ?? "no reason given"}.";
                if (json?["success"]?.GetValue<bool>() == true)
                {
                    var command = callArguments["commandName"]?.GetValue<string>();
                    if (command == "navigate_to_page_by_name")
                        return $"The {callArguments["params"]?["pageName"]} page is open now.";
                    var value = json["result"]?.GetValue<string>();
                    return string.IsNullOrEmpty(value) ? $"The {command ?? tool} command ran." : $"The {command ?? tool} command ran: {value}.";
                }
            }
            catch (Exception)
            {
                // Not the JSON of a command result; read it as text below.
            }
        }

        Match m;
        if ((m = Regex.Match(result, @"^(?:Error executing \S+|Error): (.+)$", RegexOptions.Singleline)).Success)
            return $"That didn't work: {m.Groups[1].Value.Trim().TrimEnd('.')}.";
        if ((m = Regex.Match(result, @"^Saved memory: (.+?) = (.*)$", RegexOptions.Singleline)).Success)
            return $"Got it, I'll remember {m.Groups[1].Value.Replace('_', ' ')}: {m.Groups[2].Value.Trim()}.";
        if ((m = Regex.Match(result, @"^Deleted memory: (.+)$")).Success)
            return $"Done, I won't remember {m.Groups[1].Value.Replace('_', ' ')} any more.";
        if ((m = Regex.Match(result, @"^Set (.+?) = '(.*)' on (.+)$")).Success)
            return $"Done: {m.Groups[1].Value} is now '{m.Groups[2].Value}' on {m.Groups[3].Value}.";

        if (tool == "list_windows" && result.StartsWith("# Visible Windows"))
        {
            var windows = Regex.Matches(result, @"^## (\S+)(.*)$", RegexOptions.Multiline);
            var focused = windows.FirstOrDefault(w => w.Groups[2].Value.Contains("[FOCUSED]"))?.Groups[1].Value;
            return $"Open windows: {string.Join(", ", windows.Select(w => w.Groups[1].Value))}" +
                   (focused != null ? $" (focused: {focused})." : ".");
        }

        if ((m = Regex.Match(result, @"^# Focused Window: (\S+).*?^Title: (.*?)\s*$", RegexOptions.Multiline | RegexOptions.Singleline)).Success)
            return $"You're looking at {m.Groups[1].Value} ({m.Groups[2].Value}).";

        if ((m = Regex.Match(result, @"^# State for (\S+)")).Success)
        {
            var facts = Regex.Matches(result, @"^- \*\*(.+?)\*\*: (.*)$", RegexOptions.Multiline)
                .Take(5)
                .Select(f => $"{f.Groups[1].Value} = {Shorten(f.Groups[2].Value.Trim(), 60)}");
            return $"{m.Groups[1].Value} shows {string.Join("; ", facts)}.";
        }

        return $"The {tool} result says: {Shorten(result.Trim().Split('\n')[0].Trim(), 200)}";
    }

    private static string Greeting(List<(string Key, string Value)> memory)
    {
        var name = memory.FirstOrDefault(e => e.Key is "user_name" or "name" or "first_name" or "preferred_name").Value;
        if (name != null)
            return $"Welcome back, {name}! What would you like to do today?";
        var fact = memory.FirstOrDefault(e => e.Key != "memory_summary");
        if (fact.Key != null)
            return $"Welcome back! Last time you told me your {fact.Key.Replace('_', ' ')} is {fact.Value}. What would you like to do today?";
        return "Welcome back! What would you like to do today?";
    }

    /// <summary>
    /// A plain answer for words that ask for no action: a remembered fact when asked for one.
    /// </summary>
    private static string Answer(string text, List<(string Key, string Value)> memory)
    {
        var lower = text.ToLowerInvariant();
        var asked = Regex.Match(lower, @"\bmy\s+([a-z ]+?)(?:\?|$|\s+is\b)");
        if (asked.Success)
        {
            var key = MemoryKey(asked.Groups[1].Value);
            var fact = memory.FirstOrDefault(e => e.Key == key || e.Key.Contains(key));
            if (fact.Key != null)
                return $"You told me your {fact.Key.Replace('_', ' ')} is {fact.Value}.";
        }
        var hello = Regex.IsMatch(lower, @"^(hi|hello|hey)\b") ? "Hello! " : "";
        return hello + "I can open a page (Wallet, Settings, Instances, ...), list the open windows, read what's on the screen, " +
               "set a field (\"set theme to Dark\"), or remember and forget things about you.";
    }

    /// <summary>
    /// The "- key: value" lines of the system prompt's memory section.
    /// </summary>
    private static List<(string Key, string Value)> Memory(List<JsonObject> messages)
    {
        var system = messages.FirstOrDefault(m => m["role"]?.GetValue<string>() == "system")?["content"]?.GetValue<string>() ?? "";
        var start = system.IndexOf("## WHAT YOU REMEMBER ABOUT THIS USER", StringComparison.Ordinal);
        if (start < 0) return [];
        return Regex.Matches(system[start..], @"^- ([^:\r\n]+): (.*?)\r?$", RegexOptions.Multiline)
            .Select(m => (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()))
            .ToList();
    }

    /// <summary>
    /// The window a sentence names: a page word, or an instance id seen in an earlier list_windows
    /// result (with its dots and underscores read as spaces).
    /// </summary>
    private static string? WindowId(string lower, List<JsonObject> messages)
    {
        var seen = messages.Where(m => m["role"]?.GetValue<string>() == "tool")
            .SelectMany(m => Regex.Matches(m["content"]?.GetValue<string>() ?? "", @"^## (\S+)", RegexOptions.Multiline))
            .Select(m => m.Groups[1].Value)
            .Distinct();
        foreach (var id in seen)
        {
            var spoken = id.Replace("dialog.", "").Replace("page.", "").Replace('.', ' ').Replace('_', ' ');
            if (lower.Contains(id) || lower.Contains(spoken))
                return id;
        }
        return Windows.FirstOrDefault(w => Regex.IsMatch(lower, $@"\b{w.Word}\b")).InstanceId;
    }

    /// <summary>
    /// The focused window from the latest list_windows/get_focused_window result, else the page
    /// last navigated to, else the main window.
    /// </summary>
    private static string FocusedWindow(List<JsonObject> messages)
    {
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var content = messages[i]["content"]?.GetValue<string>() ?? "";
            var focused = Regex.Match(content, @"^## (\S+) \[FOCUSED\]|^# Focused Window: (\S+)", RegexOptions.Multiline);
            if (messages[i]["role"]?.GetValue<string>() == "tool" && focused.Success)
                return focused.Groups[1].Success ? focused.Groups[1].Value : focused.Groups[2].Value;
            foreach (var call in messages[i]["tool_calls"]?.AsArray().OfType<JsonObject>().Reverse() ?? [])
            {
                var arguments = call["function"]?["arguments"]?.GetValue<string>() ?? "";
                var page = Regex.Match(arguments, @"""pageName""\s*:\s*""([^""]+)""");
                if (page.Success)
                    return Windows.FirstOrDefault(w => w.Word == page.Groups[1].Value.ToLowerInvariant()).InstanceId ?? "app";
            }
        }
        return "app";
    }

    private static string MemoryKey(string words)
    {
        var key = Snake(Regex.Replace(words, @"^(?:my|the)\s+", "", RegexOptions.IgnoreCase));
        return key == "name" ? "user_name" : key;
    }

    private static string Snake(string words) =>
        Regex.Replace(words.Trim().ToLowerInvariant(), @"[^a-z0-9]+", "_").Trim('_');

    private static string Shorten(string text, int length) =>
        text.Length <= length ? text : text[..length] + "...";

    private static JsonObject Reply(string message) => new() { ["message"] = message };
}
