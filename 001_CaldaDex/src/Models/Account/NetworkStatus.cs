namespace CaldaDex.Models.Account;

/// <summary>
/// Network health status derived from recent transaction performance
/// </summary>
public enum NetworkStatus
{
    /// <summary>
    /// Network is operating normally with good transaction performance
    /// </summary>
    Operational,
    
    /// <summary>
    /// Network has some issues affecting transaction performance
    /// </summary>
    Degraded,
    
    /// <summary>
    /// Network is experiencing significant issues or no recent successful transactions
    /// </summary>
    Down,
    
    /// <summary>
    /// Not enough data to determine network status
    /// </summary>
    Unknown
}
