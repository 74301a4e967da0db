namespace CaldaDex.Models.Account;

/// <summary>
/// A transaction as stored in the per-network transaction cache file.
/// </summary>
public class CachedTransaction
{
    public string TransactionId { get; set; } = string.Empty;
    public long Ledger { get; set; }
    public DateTime Timestamp { get; set; }
    public string FromPublicKey { get; set; } = string.Empty;
    public string ToPublicKey { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "XLM";
    public string Direction { get; set; } = string.Empty;
    /// <summary>
    /// TransactionStatus name.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    /// <summary>
    /// The wallet account the transaction was found for.
    /// </summary>
    public string AccountPublicKey { get; set; } = string.Empty;
}
