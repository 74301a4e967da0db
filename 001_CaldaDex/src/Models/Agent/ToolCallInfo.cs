using System.Text.Json.Serialization;

namespace CaldaDex.Models.Agent;

/// <summary>
/// A tool call requested by the model. In a streamed chunk each fragment carries the call's
/// index and a piece of it (id and name first, then pieces of the arguments).
/// </summary>
public class ToolCallInfo
{
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "function";

    [JsonPropertyName("function")]
    public ToolCallFunction Function { get; set; } = new();
}

public class ToolCallFunction
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// The arguments as a JSON string, e.g. "{\"message\":\"Hi\"}".
    /// </summary>
    [JsonPropertyName("arguments")]
    public string? Arguments { get; set; }
}
