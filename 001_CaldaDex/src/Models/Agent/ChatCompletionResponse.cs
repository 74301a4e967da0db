/*
 * Models a complete chat completion reply: its choices, each with the returned message and why
 * generation stopped.
 */
using System.Text.Json.Serialization;

namespace CaldaDex.Models.Agent;

/// <summary>
/// A complete (non-streamed) chat completion.
/// </summary>
public class ChatCompletionResponse
{
    /// <summary>
    /// Stays an empty list, not null, when the JSON has no "choices" key.
    /// </summary>
    [JsonPropertyName("choices")]
    public List<ChatCompletionChoice> Choices { get; set; } = [];
}

public class ChatCompletionChoice
{
    [JsonPropertyName("message")]
    public ChatMessage Message { get; set; } = new();

    [JsonPropertyName("finish_reason")]
    public string? FinishReason { get; set; }
}
