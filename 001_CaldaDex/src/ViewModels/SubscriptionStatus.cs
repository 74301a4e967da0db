namespace CaldaDex.ViewModels;

/// <summary>
/// Filter options for subscription status.
/// </summary>
public enum SubscriptionStatus
{
    /// <summary>
    /// A subscription that is currently in force.
    /// </summary>
    Active,
    /// <summary>
    /// A subscription that is still active but nearing its end.
    /// </summary>
    Expiring,
    /// <summary>
    /// A subscription whose term has passed.
    /// </summary>
    Expired,
    /// <summary>
    /// A subscription ended before the end of its term.
    /// </summary>
    Cancelled
}
