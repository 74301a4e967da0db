/*
 * Holds what an executed swap reported: the currencies, amounts, achieved rate, fee, account,
 * ledger and processing time. Status starts as Pending.
 */
namespace CaldaDex.Models.Account;

/// <summary>
/// Outcome of an executed swap.
/// </summary>
public class SwapResult
{
    public string TransactionId { get; set; } = string.Empty;
    public TransactionStatus Status { get; set; } = TransactionStatus.Pending;
    public Currency SourceCurrency { get; set; }
    public Currency DestinationCurrency { get; set; }
    public decimal SourceAmount { get; set; }
    public decimal DestinationAmount { get; set; }
    public decimal ActualExchangeRate { get; set; }
    /// <summary>
    /// Fee in XLM.
    /// </summary>
    public decimal Fee { get; set; }
    public string AccountPublicKey { get; set; } = string.Empty;
    public DateTime? ProcessedAt { get; set; }
    public long LedgerSequence { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Builds a Failed result that carries only the message. The amounts, currencies, TransactionId
    /// and LedgerSequence keep their default values.
    /// </summary>
    public static SwapResult Failure(string errorMessage)
    {
        return new SwapResult
        {
            Status = TransactionStatus.Failed,
            ErrorMessage = errorMessage,
        };
    }
}
