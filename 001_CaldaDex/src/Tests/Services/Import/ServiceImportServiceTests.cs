using CaldaDex.Services.Import;
using Microsoft.Extensions.Logging.Abstractions;
using ServerClients.Models;

namespace CaldaDex.Tests.Services.Import;

public class ServiceImportServiceTests
{
    private const string ServerUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// The first two dependencies are null because these tests only call TransformToServiceGroups
    /// and never reach them.
    /// </summary>
    private static ServiceImportService CreateService() =>
        new(null!, null!, NullLogger<ServiceImportService>.Instance);

    /// <summary>
    /// Each metadata pair goes into AdditionalData. If a key is repeated, the last value wins.
    /// </summary>
    private static ProxiedRoute Route(string routeId, params (string Key, string Value)[] metadata)
    {
        var routeMetadata = new ProxiedRoute_routeMetadata();
        foreach (var (key, value) in metadata)
            routeMetadata.AdditionalData[key] = value;
        return new ProxiedRoute { RouteId = routeId, RouteMetadata = routeMetadata };
    }

    /// <summary>
    /// Prices are in micro units, so 1_000_000 is 1.0. The quote stays valid for an hour from
    /// creation, which keeps it live for the whole test.
    /// </summary>
    private static SignedEntityOfRouteQuote RouteQuote(string routeId, long microUnitPrice, params RateLimiterStrategy[] limiters) => new()
    {
        SignableEntity = new RouteQuote
        {
            RouteId = routeId,
            ServerFundsRecipient = "GRECIPIENT",
            Currency = 1,
            PricingStrategy = new PricingStrategy { Type = "Basic", Duration = 86400, MicroUnitPrice = microUnitPrice },
            RateLimiterStrategies = limiters.ToList(),
            ValidityEndUnixTimestamp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()
        }
    };

    /// <summary>
    /// Routes that share a description are one service; a route with its own description is
    /// another.
    /// </summary>
    [Fact]
    public void Routes_With_The_Same_Description_Form_One_Service()
    {
        var routes = new List<ProxiedRoute>
        {
            Route("weather-basic", ("Description", "Weather")),
            Route("weather-pro", ("Description", "Weather")),
            Route("translate", ("Description", "Translate"))
        };
        var quote = new Quote
        {
            Quotes = new List<SignedEntityOfRouteQuote>
            {
                RouteQuote("weather-basic", 1_000_000), RouteQuote("weather-pro", 5_000_000), RouteQuote("translate", 2_000_000)
            }
        };

        // The server URL is passed through unchanged and is copied onto every group.
        var groups = CreateService().TransformToServiceGroups(routes, quote, ServerUrl);

        Assert.Equal(2, groups.Count);
        var weather = Assert.Single(groups, g => g.ServiceName == "Weather");
        // Pricing options keep the order in which their routes appear in the route list.
        Assert.Equal(new[] { "weather-basic", "weather-pro" }, weather.PricingOptions.Select(p => p.RouteId));
        Assert.Equal(ServerUrl, weather.ServerUrl);
    }

    /// <summary>
    /// Each quote of a route is a pricing option of its own, with its own price and name.
    /// </summary>
    [Fact]
    public void Each_Quote_Of_A_Route_Is_A_Pricing_Option()
    {
        // QuoteNName metadata names the Nth quote of this route, counting only quotes that share
        // the route id.
        var routes = new List<ProxiedRoute>
        {
            Route("weather", ("Description", "Weather"), ("Quote0Name", "Hourly"), ("Quote1Name", "Daily"))
        };
        var quote = new Quote
        {
            Quotes = new List<SignedEntityOfRouteQuote> { RouteQuote("weather", 100_000), RouteQuote("weather", 1_500_000) }
        };

        var options = Assert.Single(CreateService().TransformToServiceGroups(routes, quote, ServerUrl)).PricingOptions;

        Assert.Equal(new[] { "Hourly", "Daily" }, options.Select(o => o.Name));
        // Price is the micro-unit price divided by 1_000_000. For example, 100_000 gives 0.1 and
        // 1_500_000 gives 1.5.
        Assert.Equal(new[] { 0.1m, 1.5m }, options.Select(o => o.Price));
        // QuoteIndex is the quote's position among this route's quotes. It starts at 0 and is not
        // a position in the whole quote list.
        Assert.Equal(new[] { 0, 1 }, options.Select(o => o.QuoteIndex));
    }

    /// <summary>
    /// The public path a route serves, published in its metadata, stays with the imported option.
    /// </summary>
    [Fact]
    public void Imported_Route_Keeps_Its_Public_Path()
    {
        var routes = new List<ProxiedRoute> { Route("weather", ("Description", "Weather"), ("PublicPath", "/api/weather")) };
        var quote = new Quote { Quotes = new List<SignedEntityOfRouteQuote> { RouteQuote("weather", 1_000_000) } };

        var group = Assert.Single(CreateService().TransformToServiceGroups(routes, quote, ServerUrl));

        // The PublicPath metadata also becomes the group's BackendUrl, not only the option's path.
        Assert.Equal("/api/weather", group.BackendUrl);
        Assert.Equal("/api/weather", Assert.Single(group.PricingOptions).PublicPath);
    }

    /// <summary>
    /// Call-rate limits of a quote are shown on the imported option like the other limits.
    /// </summary>
    [Fact]
    public void Call_Rate_Limit_Is_Imported()
    {
        var routes = new List<ProxiedRoute> { Route("weather", ("Description", "Weather")) };
        var quote = new Quote
        {
            Quotes = new List<SignedEntityOfRouteQuote>
            {
                RouteQuote("weather", 1_000_000,
                    new RateLimiterStrategy { RateLimiterStrategyCallRate = new RateLimiterStrategyCallRate { Type = "CallRate", MaxCalls = 30, WindowSeconds = 60 } },
                    new RateLimiterStrategy { RateLimiterStrategyCallCount = new RateLimiterStrategyCallCount { Type = "CallCount", Count = 500 } })
            }
        };

        var option = Assert.Single(Assert.Single(CreateService().TransformToServiceGroups(routes, quote, ServerUrl)).PricingOptions);

        // A call-rate limit is recognised by its own strategy slot. It keeps MaxCalls and
        // WindowSeconds instead of being folded into the call-count form.
        var callRate = Assert.Single(option.RateLimitStrategies, s => s.Type == "CallRate");
        Assert.Equal(30, callRate.MaxCalls);
        Assert.Equal(60, callRate.WindowSeconds);
        Assert.Contains(option.RateLimitStrategies, s => s.Type == "CallCount" && s.Count == 500);
    }
}
