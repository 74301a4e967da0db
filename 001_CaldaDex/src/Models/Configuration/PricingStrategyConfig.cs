namespace CaldaDex.Models.Configuration;

public class PricingStrategyConfig
{
    public string Type { get; set; } = "Basic";

    /// <summary>
    /// Access duration in seconds.
    /// </summary>
    public int Duration { get; set; } = 3600;

    /// <summary>
    /// Price in millionths of the currency unit (1_000_000 = 1 USDC).
    /// </summary>
    public ulong MicroUnitPrice { get; set; }
}
