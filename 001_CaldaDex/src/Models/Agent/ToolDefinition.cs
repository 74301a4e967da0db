using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CaldaDex.Models.Agent;

/// <summary>
/// A function tool offered to the model in a chat completion request.
/// </summary>
public class ToolDefinition
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "function";

    [JsonPropertyName("function")]
    public FunctionDefinition Function { get; set; } = new();
}

public class FunctionDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// JSON schema of the arguments object.
    /// </summary>
    [JsonPropertyName("parameters")]
    public JsonObject Parameters { get; set; } = new();
}
