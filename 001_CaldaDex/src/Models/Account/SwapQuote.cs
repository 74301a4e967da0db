namespace CaldaDex.Models.Account;

/// <summary>
/// Estimated outcome of swapping one currency for another through the liquidity pools.
/// </summary>
public class SwapQuote
{
    public Currency SourceCurrency { get; set; }
    public Currency DestinationCurrency { get; set; }
    public decimal SourceAmount { get; set; }
    public decimal DestinationAmount { get; set; }
    /// <summary>
    /// Destination units per source unit.
    /// </summary>
    public decimal ExchangeRate { get; set; }
    /// <summary>
    /// Fee in XLM.
    /// </summary>
    public decimal EstimatedFee { get; set; }
    /// <summary>
    /// DestinationAmount less the slippage tolerance.
    /// </summary>
    public decimal MinimumReceived { get; set; }
    /// <summary>
    /// Percent, e.g. 1.0 for 1%.
    /// </summary>
    public decimal SlippageTolerance { get; set; }
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime QuoteTime { get; set; }

    public static SwapQuote Invalid(string errorMessage)
    {
        return new SwapQuote
        {
            IsValid = false,
            ErrorMessage = errorMessage,
            QuoteTime = DateTime.UtcNow
        };
    }
}
