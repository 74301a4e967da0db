using ServerClients.Models;

namespace CaldaDex.Models.Account;

/// <summary>
/// A paid route quote, not yet exchanged for an access token: what the server asked for, the
/// payment that answered it and when the bought access ends.
/// </summary>
public class PurchaseResult
{
    public string ServerUrl { get; set; } = string.Empty;

    public SignedEntityOfRouteQuote RouteQuote { get; set; } = null!;

    /// <summary>
    /// The buyer's account id (G...), the quote's client account.
    /// </summary>
    public string BuyerAccount { get; set; } = string.Empty;

    /// <summary>
    /// The server's purchase instruction, sent back to it to collect the token.
    /// </summary>
    public PurchaseInstruction Instruction { get; set; } = null!;

    public string TransactionHash { get; set; } = string.Empty;

    public DateTime ExpiresAt { get; set; }
}
