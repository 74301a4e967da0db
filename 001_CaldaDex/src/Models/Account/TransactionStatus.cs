namespace CaldaDex.Models.Account;

/// <summary>
/// Represents the status of a Stellar blockchain transaction.
/// </summary>
public enum TransactionStatus
{
    /// <summary>
    /// Transaction is pending confirmation on the network.
    /// </summary>
    Pending,
    
    /// <summary>
    /// Transaction completed successfully.
    /// </summary>
    Success,
    
    /// <summary>
    /// Transaction failed to execute.
    /// </summary>
    Failed,
    
    /// <summary>
    /// Transaction could not be found on the network.
    /// </summary>
    NotFound,
    
    /// <summary>
    /// Transaction is actively being processed by the network.
    /// </summary>
    Processing
}
