namespace CaldaDex.Models.Account;

/// <summary>
/// Outcome of a submitted transaction, or one operation read back from the ledger for an account.
/// </summary>
public class TransactionResult
{
    /// <summary>
    /// Transaction hash.
    /// </summary>
    public string TransactionId { get; set; } = string.Empty;

    public TransactionStatus Status { get; set; } = TransactionStatus.Pending;

    public string FromPublicKey { get; set; } = string.Empty;

    public string ToPublicKey { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    /// <summary>
    /// Fee in XLM.
    /// </summary>
    public decimal Fee { get; set; }

    public string Memo { get; set; } = string.Empty;

    /// <summary>
    /// When the ledger processed the transaction, if known.
    /// </summary>
    public DateTime? ProcessedAt { get; set; }

    /// <summary>
    /// When this result was created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Extra values such as "Ledger" (long), "Currency", "Direction", "OperationType",
    /// "AccountPublicKey", "FromAccountName", "ToAccountName", "IsInternalTransfer" (bool).
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}
