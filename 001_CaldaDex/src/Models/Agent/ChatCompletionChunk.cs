using System.Text.Json.Serialization;

namespace CaldaDex.Models.Agent;

/// <summary>
/// One server-sent event of a streamed chat completion.
/// </summary>
public class ChatCompletionChunk
{
    [JsonPropertyName("choices")]
    public List<ChatCompletionChunkChoice> Choices { get; set; } = [];
}

public class ChatCompletionChunkChoice
{
    /// <summary>
    /// The new piece of the message: content text and/or tool-call fragments.
    /// </summary>
    [JsonPropertyName("delta")]
    public ChatMessage Delta { get; set; } = new();

    [JsonPropertyName("finish_reason")]
    public string? FinishReason { get; set; }
}
