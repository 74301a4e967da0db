namespace CaldaDex.ViewModels;

/// <summary>
/// Filter options for expiration status.
/// </summary>
public enum ExpirationStatus
{
    /// <summary>
    /// Access that has not expired and is not near its end.
    /// </summary>
    Valid,
    /// <summary>
    /// Access that is still usable but ends soon.
    /// </summary>
    ExpiringSoon,
    /// <summary>
    /// Access that is no longer usable.
    /// </summary>
    Expired
}
