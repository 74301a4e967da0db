namespace CaldaDex.Models.Account;

/// <summary>
/// Result of checking a payment before it is submitted. Valid when no error was added.
/// </summary>
public class PaymentValidationResult
{
    public List<string> Errors { get; } = new();

    public List<string> Warnings { get; } = new();

    public bool IsValid => Errors.Count == 0;

    /// <summary>
    /// Estimated network fee in XLM.
    /// </summary>
    public decimal EstimatedFee { get; set; }

    /// <summary>
    /// Source balance of the paid currency once the payment went through.
    /// </summary>
    public decimal SourceBalanceAfter { get; set; }

    public bool DestinationAccountExists { get; set; }

    /// <summary>
    /// True for token payments, which need a trustline on the destination.
    /// </summary>
    public bool RequiresTrustline { get; set; }

    public void AddError(string error)
    {
        Errors.Add(error);
    }

    public void AddWarning(string warning)
    {
        Warnings.Add(warning);
    }

    public static PaymentValidationResult Failure(string error)
    {
        var result = new PaymentValidationResult();
        result.AddError(error);
        return result;
    }
}
