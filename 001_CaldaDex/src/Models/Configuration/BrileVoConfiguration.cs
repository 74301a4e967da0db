using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaldaDex.Models.Configuration;

/// <summary>
/// The "BrileVoProxy" section of a server's appsettings.json: global settings, clusters and the
/// priced routes, in file order. Keys this model does not know are kept in ExtensionData and
/// written back unchanged.
/// </summary>
public class BrileVoConfiguration
{
    /// <summary>
    /// Options for reading and writing server configuration: PascalCase names as in
    /// appsettings.json, nulls left out, names matched without regard to case.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public GlobalConfig? Global { get; set; } = new();

    /// <summary>
    /// Backend clusters by id, kept as they are in the file.
    /// </summary>
    public Dictionary<string, JsonElement>? Clusters { get; set; }

    /// <summary>
    /// Routes by route id. The order is the order of the file; use InsertRouteBefore/After to
    /// place a new route.
    /// </summary>
    public Dictionary<string, RouteConfig> Routes { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, object>? ExtensionData { get; set; }

    /// <summary>
    /// Adds (or moves) the route so it comes just before beforeRouteId; appends it when that
    /// route does not exist.
    /// </summary>
    public void InsertRouteBefore(string routeId, RouteConfig route, string beforeRouteId)
    {
        InsertRoute(routeId, route, beforeRouteId, after: false);
    }

    /// <summary>
    /// Adds (or moves) the route so it comes just after afterRouteId; appends it when that route
    /// does not exist.
    /// </summary>
    public void InsertRouteAfter(string routeId, RouteConfig route, string afterRouteId)
    {
        InsertRoute(routeId, route, afterRouteId, after: true);
    }

    private void InsertRoute(string routeId, RouteConfig route, string anchorRouteId, bool after)
    {
        // The dictionary is rebuilt so the enumeration (and therefore file) order follows the
        // insertion.
        var reordered = new Dictionary<string, RouteConfig>();
        var inserted = false;

        foreach (var kvp in Routes)
        {
            if (kvp.Key == routeId)
                continue;

            if (!after && kvp.Key == anchorRouteId)
            {
                reordered[routeId] = route;
                inserted = true;
            }

            reordered[kvp.Key] = kvp.Value;

            if (after && kvp.Key == anchorRouteId)
            {
                reordered[routeId] = route;
                inserted = true;
            }
        }

        if (!inserted)
        {
            reordered[routeId] = route;
        }

        Routes = reordered;
    }

    /// <summary>
    /// Checks what the server needs to serve and charge for each route.
    /// </summary>
    public ConfigurationStatus GetValidationStatus()
    {
        var status = new ConfigurationStatus();

        if (Global == null)
        {
            status.ValidationErrors.Add("Global section is missing");
        }
        else if (Global.QuoteValidityDuration <= TimeSpan.Zero)
        {
            status.ValidationErrors.Add("Global.QuoteValidityDuration must be greater than zero");
        }

        foreach (var (routeId, route) in Routes)
        {
            if (string.IsNullOrWhiteSpace(routeId))
            {
                status.ValidationErrors.Add("A route has an empty id");
            }

            if (string.IsNullOrWhiteSpace(route.ClusterId))
            {
                status.ValidationErrors.Add($"Route '{routeId}': ClusterId is required");
            }

            if (string.IsNullOrWhiteSpace(route.Match?.Path))
            {
                status.ValidationErrors.Add($"Route '{routeId}': Match.Path is required");
            }

            for (var i = 0; i < route.Quotes.Count; i++)
            {
                var quote = route.Quotes[i];
                if (string.IsNullOrWhiteSpace(quote.ServerFundsRecipient))
                {
                    status.ValidationErrors.Add($"Route '{routeId}', quote {i + 1}: ServerFundsRecipient is required");
                }
                if (quote.PricingStrategy == null || quote.PricingStrategy.Duration <= 0)
                {
                    status.ValidationErrors.Add($"Route '{routeId}', quote {i + 1}: PricingStrategy.Duration must be greater than zero");
                }
            }
        }

        return status;
    }
}

/// <summary>
/// Settings that apply to every route.
/// </summary>
public class GlobalConfig
{
    /// <summary>
    /// How long a quote stays valid ("hh:mm:ss" in the file).
    /// </summary>
    public TimeSpan QuoteValidityDuration { get; set; } = TimeSpan.FromHours(1);

    [JsonExtensionData]
    public Dictionary<string, object>? ExtensionData { get; set; }
}

/// <summary>
/// Result of BrileVoConfiguration.GetValidationStatus.
/// </summary>
public class ConfigurationStatus
{
    public bool IsValid => ValidationErrors.Count == 0;

    public List<string> ValidationErrors { get; } = new();
}
