using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CaldaDex.Models.Marketplace;

namespace CaldaDex.ViewModels;

/// <summary>
/// Translates the typed Marketplace SDK's loosely-typed snapshot
/// response into the <see cref="MarketplacePricingViewModel"/> tree the
/// View renders. Each route carries Match.Path, Metadata.Description,
/// and Quotes[].PricingStrategy.{ MicroUnitPrice, Duration }; this class
/// reaches in and shapes a stable View-facing tree.
///
/// Pricing model:
///   - One service per resolved service name — see ExtractServiceIdentity.
///   - Within a service, each entry in <c>Quotes</c> is one pricing
///     option. Each option carries its own list of rate-limit strategies
///     and a "cost per duration" summary.
///   - Service names are taken from Metadata.Description when present;
///     otherwise Match.Path is used so the row is still identifiable.
/// </summary>
internal static class MarketplaceListingMapper
{
    public static void PopulateServices(
        MarketplaceServerDetail detail,
        ObservableCollection<MarketplaceServiceViewModel> target)
    {
        // Group routes by resolved service name (case-insensitive).
        var servicesByName = new Dictionary<string, MarketplaceServiceViewModel>(System.StringComparer.OrdinalIgnoreCase);

        // Several routes can share one service; their pricing options are appended to that service
        // in route order.
        foreach (var (routeId, routeObj) in detail.Routes)
        {
            var (serviceName, backendUrl) = ExtractServiceIdentity(routeObj);

            // Lookup is case-insensitive, so "Search" and "search" merge into one service that
            // keeps the first route's casing and backend URL.
            if (!servicesByName.TryGetValue(serviceName, out var serviceVm))
            {
                serviceVm = new MarketplaceServiceViewModel
                {
                    ServiceName = serviceName,
                    BackendUrl = backendUrl,
                };
                servicesByName[serviceName] = serviceVm;
            }

            foreach (var pricing in BuildPricingOptions(routeId, routeObj))
                serviceVm.PricingOptions.Add(pricing);
        }

        // Dictionary order is not guaranteed, so services may not appear in route order.
        foreach (var serviceVm in servicesByName.Values)
            target.Add(serviceVm);
    }

    /// <summary>
    /// Returns (serviceName, backendUrl) for a route. serviceName prefers
    /// Metadata.Description; falls back to Match.Path.
    /// </summary>
    private static (string ServiceName, string BackendUrl) ExtractServiceIdentity(JsonObject routeObj)
    {
        var metadata = routeObj["Metadata"] as JsonObject;
        var description = metadata?["Description"]?.GetValue<string>();

        var match = routeObj["Match"] as JsonObject;
        // Missing path yields an empty string, so a route with neither description nor path groups
        // under an empty service name.
        var backendUrl = match?["Path"]?.GetValue<string>() ?? "";

        // Whitespace-only descriptions count as absent and fall back to the path.
        var serviceName = !string.IsNullOrWhiteSpace(description)
            ? description!
            : backendUrl;

        return (serviceName, backendUrl);
    }

    private static IEnumerable<MarketplacePricingViewModel> BuildPricingOptions(
        string routeId,
        JsonObject routeObj)
    {
        var metadata = routeObj["Metadata"] as JsonObject;
        var quotes = routeObj["Quotes"] as JsonArray;
        // A route without a Quotes array contributes no options, though its service entry is still
        // created.
        if (quotes == null) yield break;

        for (int i = 0; i < quotes.Count; i++)
        {
            // Non-object entries are skipped but still consume an index, so later options keep
            // their positional labels and name keys.
            if (quotes[i] is not JsonObject quote)
                continue;

            // Metadata.QuoteNName gives the option a human label (e.g. "Free
            // Tier", "Pay As You Go"); falls back to the route's main Name,
            // then to a positional label.
            var nameKey = $"Quote{i}Name";
            // Label key uses the zero-based index while the fallback label is one-based: the first
            // quote reads Quote0Name, else "Option 1".
            var name = metadata?[nameKey]?.GetValue<string>()
                       ?? metadata?["Name"]?.GetValue<string>()
                       ?? $"Option {i+1}";

            yield return new MarketplacePricingViewModel
            {
                Name = name,
                PriceSummary = FormatPriceSummary(quote),
            }.WithRateLimits(quote);
        }
    }

    /// <summary>
    /// Cost per duration, e.g. "10 minutes of access for 1 XLM" or
    /// "1 month of access for 9.99 dollars". Normalises the duration to the
    /// largest sensible unit (minutes → hours → days → weeks → months)
    /// and renders singular form ("1 hour") when the duration is exactly
    /// one unit.
    /// </summary>
    private static string FormatPriceSummary(JsonObject quote)
    {
        // Shown in place of a summary when the quote has no pricing strategy.
        if (quote["PricingStrategy"] is not JsonObject strategy) return "—";

        var microPrice = strategy["MicroUnitPrice"]?.GetValue<long>() ?? 0L;
        var durationSeconds = strategy["Duration"]?.GetValue<long>() ?? 0L;
        // Any currency code other than 1 or 2, including a missing one, renders as XLM.
        var currency = quote["Currency"]?.GetValue<int>() ?? 0;

        // Currency: 0 = XLM, 1 = USD, 2 = EUR. MicroUnitPrice is
        // denominated in micro-units, so the actual price is microPrice /
        // 1,000,000 in that currency's natural unit.
        var price = microPrice / 1_000_000m;
        // A missing duration is 0 seconds and renders as "0 minutes".
        var (amount, unit) = HumaniseDuration(durationSeconds);
        var currencyName = currency switch
        {
            1 => price == 1 ? "dollar" : "dollars",
            2 => price == 1 ? "euro" : "euros",
            _ => "XLM",
        };
        // Whole prices print without decimals: 9_990_000 micro-units gives "9.99", 1_000_000 gives
        // "1".
        var priceStr = price == System.Math.Floor(price) ? price.ToString("F0") : price.ToString("F2");

        // Amount is rounded to whole units, so 90 seconds gives "2 minutes" and 5400 seconds gives
        // "2 hours".
        return $"{amount:F0} {unit} of access for {priceStr} {currencyName}";
    }

    private static (decimal amount, string unit) HumaniseDuration(long seconds)
    {
        // A month is fixed at 30 days; 2_592_000 is 30 × 86_400.
        const long minute = 60, hour = 3600, day = 86_400, week = 604_800, month = 2_592_000;
        // Singular is used only on an exact match, so 61 seconds rounds to "1 minutes".
        if (seconds < hour)   return (seconds / (decimal)minute, seconds == minute ? "minute" : "minutes");
        if (seconds < day)    return (seconds / (decimal)hour,   seconds == hour ? "hour"     : "hours");
        if (seconds < week)   return (seconds / (decimal)day,    seconds == day ? "day"       : "days");
        if (seconds < month)  return (seconds / (decimal)week,   seconds == week ? "week"     : "weeks");
        return (seconds / (decimal)month, seconds == month ? "month" : "months");
    }

    /// <summary>
    /// Append rate-limit strategy tags from a quote's RateLimiterStrategies
    /// array. Each entry is polymorphic with a $type discriminator;
    /// FormatRateLimitStrategy renders the well-known shapes and falls back
    /// to the discriminator name for anything it doesn't recognise.
    /// </summary>
    private static MarketplacePricingViewModel WithRateLimits(
        this MarketplacePricingViewModel pricing,
        JsonObject quote)
    {
        if (quote["RateLimiterStrategies"] is not JsonArray strategies)
            return pricing;

        foreach (var strategyNode in strategies)
        {
            // Non-object entries are ignored; entries whose label comes out blank are dropped
            // below.
            if (strategyNode is not JsonObject strategy) continue;
            var display = FormatRateLimitStrategy(strategy);
            if (!string.IsNullOrWhiteSpace(display))
                pricing.RateLimitStrategies.Add(new MarketplaceRateLimitTagViewModel
                {
                    DisplayText = display,
                });
        }

        return pricing;
    }

    private static string FormatRateLimitStrategy(JsonObject strategy)
    {
        // Discriminator is "$type"; "Type" is checked as a fallback.
        var typeName = strategy["$type"]?.GetValue<string>()
                       ?? strategy["Type"]?.GetValue<string>()
                       ?? "";

        // Sizes use 1024-based units with integer division, so 1536 bytes per second shows "upload
        // 1 KB/s" and anything under 1 KB shows 0. Unknown types show their raw discriminator, and
        // no discriminator gives an empty label that the caller drops.
        return typeName switch
        {
            "CallCount"          => $"{strategy["Count"]?.GetValue<int>() ?? 0} calls",
            "CallRate"           => $"{strategy["MaxCalls"]?.GetValue<int>() ?? 0} calls / {strategy["WindowSeconds"]?.GetValue<int>() ?? 0}s",
            "StreamRateUpload"   => $"upload {(strategy["BytesPerSecond"]?.GetValue<long>() ?? 0L) / 1024} KB/s",
            "StreamRateDownload" => $"download {(strategy["BytesPerSecond"]?.GetValue<long>() ?? 0L) / 1024} KB/s",
            "DataLimitUpload"    => $"upload {(strategy["Bytes"]?.GetValue<long>() ?? 0L) / 1048576} MB",
            "DataLimitDownload"  => $"download {(strategy["Bytes"]?.GetValue<long>() ?? 0L) / 1048576} MB",
            "Credit"             => $"{strategy["Credits"]?.GetValue<int>() ?? 0} credits",
            _                    => typeName,
        };
    }
}
