namespace CaldaDex.Models.MoonPay;

/// <summary>
/// Represents the status of a MoonPay transaction
/// </summary>
public enum MoonPayTransactionStatus
{
    /// <summary>Transaction is waiting for user payment</summary>
    WaitingPayment,
    
    /// <summary>Transaction is pending processing</summary>
    Pending,
    
    /// <summary>Transaction is waiting for authorization</summary>
    WaitingAuthorization,
    
    /// <summary>Transaction is waiting for blockchain confirmation</summary>
    WaitingConfirmation,
    
    /// <summary>Transaction completed successfully</summary>
    Completed,
    
    /// <summary>Transaction failed</summary>
    Failed,
    
    /// <summary>Transaction was cancelled</summary>
    Cancelled,
    
    /// <summary>Transaction was refunded</summary>
    Refunded
}
