namespace CaldaDex.Models.Configuration;

/// <summary>
/// Supported currencies for BrileVo operations
/// </summary>
public enum Currency
{
    /// <summary>Stellar native token - required for all transaction fees</summary>
    Stellar,
    /// <summary>USD Coin - stablecoin for purchases</summary>
    USDC,
    /// <summary>EUR Coin - stablecoin for purchases</summary>
    EURC
}
