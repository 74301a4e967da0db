namespace CaldaDex.Models.Account;

/// <summary>
/// Specifies the Stellar network type for blockchain operations.
/// </summary>
public enum NetworkType
{
    /// <summary>
    /// Stellar testnet for development and testing.
    /// </summary>
    Testnet,
    
    /// <summary>
    /// Stellar live network for production use.
    /// </summary>
    Mainnet,
    
    /// <summary>
    /// Local Stellar network (stellar/quickstart on port 8000). No listing sync, Friendbot available.
    /// </summary>
    Local
}
