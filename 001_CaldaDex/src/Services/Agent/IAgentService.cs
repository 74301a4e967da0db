using System.Threading;

namespace CaldaDex.Services.Agent;

/// <summary>
/// Service for AI agent conversations.
/// </summary>
public interface IAgentService
{
    /// <summary>
    /// Sends a message to the agent and streams the response.
    /// This is the primary method for interacting with the agent.
    /// </summary>
    /// <param name="userMessage">The user's message</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>Async stream of response chunks</returns>
    IAsyncEnumerable<string> SendMessageAsync(string userMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels any in-progress agent request.
    /// </summary>
    void CancelCurrentRequest();

    /// <summary>
    /// Clears the conversation history.
    /// </summary>
    void ClearHistory();

    /// <summary>
    /// Gets whether the agent is currently processing a request.
    /// </summary>
    bool IsProcessing { get; }

    /// <summary>
    /// Injects an assistant message into the conversation history without triggering an LLM call.
    /// Used by scripted flows that need the conversation context to include scripted messages.
    /// </summary>
    /// <param name="content">The assistant message content to inject into history</param>
    void InjectAssistantMessage(string content);

    /// <summary>
    /// Sets the cleaner onboarding system prompt that replaces the full master prompt when active.
    /// </summary>
    void SetOnboardingMode(bool isOnboarding);
}
