namespace CaldaDex.Models.Account;

/// <summary>
/// Enum matching the status string from BrileVo API.
/// Parses status strings from the API into strongly-typed enum values.
/// </summary>
public enum PurchaseStatus
{
    /// <summary>
    /// Purchase is being processed.
    /// </summary>
    Processing,
    
    /// <summary>
    /// Purchase completed successfully.
    /// </summary>
    Completed,
    
    /// <summary>
    /// Purchase failed.
    /// </summary>
    Failed,
    
    /// <summary>
    /// Purchase has expired.
    /// </summary>
    Expired,
    
    /// <summary>
    /// Purchase was refunded.
    /// </summary>
    Refunded
}
