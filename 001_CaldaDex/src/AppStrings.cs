namespace CaldaDex;

/// <summary>
/// Fixed texts of the Concierge chat.
/// </summary>
public static class AppStrings
{
    /// <summary>
    /// First-run greeting shown in the chat and injected into the agent's history.
    /// </summary>
    public const string ConciergeWelcomeMessage = """
        Hello! I'm your personal Concierge for BrileVo.

        I can help you manage your wallet, make payments, and handle currency conversions. I can help you discover and buy access to services, and for those who want to, I can even help you to make and publish your own online services or content.

        I'd love to get to know you. What's your name, and what brings you to BrileVo? Based on what you tell me now, I will enable or disable features and style the app to your tastes. If you just want to jump right in, we will start with the basic Wallet in simple mode, and our first step will be to create our first account.
        """;

    /// <summary>
    /// Sent as a hidden prompt (never shown as a user message) when a returning user opens the app.
    /// </summary>
    public const string ConciergeReturningGreetingPrompt = """
        The user has just opened the app again. This message comes from the app, not from the user.
        Greet them warmly in one or two sentences, by name if you remember it, and ask what they would like to do today.
        Take no other action: reply only with one respond_to_user call.
        """;
}
