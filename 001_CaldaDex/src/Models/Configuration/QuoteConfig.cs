namespace CaldaDex.Models.Configuration;

/// <summary>
/// One pricing option of a route: who is paid, in which currency, the price and duration, and
/// the usage limits that come with it.
/// </summary>
public class QuoteConfig
{
    /// <summary>
    /// Stellar account (G...) that receives the payments.
    /// </summary>
    public string ServerFundsRecipient { get; set; } = string.Empty;

    public Currency Currency { get; set; } = Currency.USDC;

    public PricingStrategyConfig PricingStrategy { get; set; } = new();

    public List<RateLimiterStrategyConfig> RateLimiterStrategies { get; set; } = new();
}
