namespace CaldaDex.Models.Configuration;

/// <summary>
/// A named set of rate limiters that a pricing option can take in one step.
/// </summary>
public class QualityPreset
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public List<RateLimiterStrategyConfig> RateLimitStrategies { get; set; } = new();
}
