using System.Text.Json.Serialization;

namespace CaldaDex.Models.Agent;

/// <summary>
/// One message of an OpenAI-style chat completion conversation. Also used as the "delta" of a
/// streamed chunk, which carries the same fields in pieces.
/// </summary>
public class ChatMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";

    [JsonPropertyName("content")]
    public string? Content { get; set; }

    [JsonPropertyName("tool_calls")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ToolCallInfo>? ToolCalls { get; set; }

    [JsonPropertyName("tool_call_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ToolCallId { get; set; }

    public static ChatMessage System(string content) => new() { Role = "system", Content = content };

    public static ChatMessage User(string content) => new() { Role = "user", Content = content };

    public static ChatMessage Assistant(string content) => new() { Role = "assistant", Content = content };

    /// <summary>
    /// An assistant turn that only requests tool calls; its content is null.
    /// </summary>
    public static ChatMessage AssistantWithToolCalls(List<ToolCallInfo> toolCalls) =>
        new() { Role = "assistant", Content = null, ToolCalls = toolCalls };

    /// <summary>
    /// The result of the tool call with the given id.
    /// </summary>
    public static ChatMessage Tool(string? toolCallId, string content) =>
        new() { Role = "tool", Content = content, ToolCallId = toolCallId };
}
