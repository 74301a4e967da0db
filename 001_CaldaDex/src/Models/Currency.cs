namespace CaldaDex.Models;

/// <summary>
/// Represents supported currency types for wallet operations.
/// Maps to Stellar network assets with support for testnet and mainnet environments.
/// </summary>
public enum Currency
{
    /// <summary>
    /// Stellar Lumens (XLM) - The native cryptocurrency of the Stellar network.
    /// Used for transaction fees and as a base currency for transfers.
    /// </summary>
    XLM,
    
    /// <summary>
    /// USD Coin (USDC) - A stablecoin pegged to the US Dollar.
    /// Testnet: USDC:CBIELTK6YBZJU5UP2WWQEUCYKLPU6AUNZ2BQ4WWFEIE3USCIHMXQDAMA (Centre)
    /// Mainnet: USDC:GA5ZSEJYB37JRC5AVCIA5MOP4RHTM335X2KGX3IHOJAPP5RE34K4KZVN (Centre)
    /// </summary>
    USDC,
    
    /// <summary>
    /// Euro Coin (EURC) - A stablecoin pegged to the Euro.
    /// Testnet: EURC:GB3Q6QDZYTHWT7E5PVS3W7FUT5GVAFC5KSZFFLPU25GO7VTC3NM2ZTVO (Circle)
    /// Mainnet: EURC:GDHU6WRG4IEQXM5NZ4BMPKOXHW76MZM4Y2IEMFDVXBSDP6SJY4ITNPP2 (Circle)
    /// </summary>
    EURC
}
