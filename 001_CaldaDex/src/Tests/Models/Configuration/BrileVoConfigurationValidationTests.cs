using CaldaDex.Models.Configuration;

namespace CaldaDex.Tests.Models.Configuration;

public class BrileVoConfigurationValidationTests
{
    private static BrileVoConfiguration ValidConfiguration() => new()
    {
        Routes = new Dictionary<string, RouteConfig>
        {
            ["weather"] = new RouteConfig
            {
                RouteId = "weather",
                ClusterId = "backend",
                Match = new RouteMatchConfig { Path = "/api/weather/{**catch-all}" },
                Quotes = new List<QuoteConfig>
                {
                    new QuoteConfig
                    {
                        ServerFundsRecipient = "GRECIPIENT",
                        Currency = Currency.USDC,
                        PricingStrategy = new PricingStrategyConfig { Type = "Basic", Duration = 3600, MicroUnitPrice = 1_000_000 }
                    }
                }
            }
        }
    };

    /// <summary>
    /// A configuration with everything a server needs passes.
    /// </summary>
    [Fact]
    public void Complete_Configuration_Is_Valid()
    {
        var status = ValidConfiguration().GetValidationStatus();

        Assert.True(status.IsValid, string.Join("; ", status.ValidationErrors));
    }

    /// <summary>
    /// A route must say which requests it matches.
    /// </summary>
    [Fact]
    public void Route_Without_Path_Is_Invalid()
    {
        var configuration = ValidConfiguration();
        configuration.Routes["weather"].Match.Path = "";

        var status = configuration.GetValidationStatus();

        Assert.False(status.IsValid);
        Assert.Contains(status.ValidationErrors, e => e.Contains("weather") && e.Contains("Match.Path"));
    }

    /// <summary>
    /// A priced quote must name the account that receives the payment.
    /// </summary>
    [Fact]
    public void Quote_Without_Funds_Recipient_Is_Invalid()
    {
        var configuration = ValidConfiguration();
        configuration.Routes["weather"].Quotes[0].ServerFundsRecipient = "";

        var status = configuration.GetValidationStatus();

        Assert.False(status.IsValid);
        Assert.Contains(status.ValidationErrors, e => e.Contains("ServerFundsRecipient"));
    }
}
