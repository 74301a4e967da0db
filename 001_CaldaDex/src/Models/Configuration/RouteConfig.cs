using System.Text.Json;
using System.Text.Json.Serialization;

namespace CaldaDex.Models.Configuration;

/// <summary>
/// One proxied route: what requests it matches, the cluster it forwards to, its priced quotes,
/// metadata (service name, description, parameters, ...) and request transforms.
/// </summary>
public class RouteConfig
{
    public string RouteId { get; set; } = string.Empty;

    public string ClusterId { get; set; } = string.Empty;

    public RouteMatchConfig Match { get; set; } = new();

    /// <summary>
    /// Pricing options offered for the route; each one is quoted separately.
    /// </summary>
    public List<QuoteConfig> Quotes { get; set; } = new();

    public Dictionary<string, string> Metadata { get; set; } = new();

    public List<TransformConfig> Transforms { get; set; } = new();

    /// <summary>
    /// Route keys this model does not know, e.g. "Order".
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object>? ExtensionData { get; set; }

    /// <summary>
    /// Deep copy (through JSON).
    /// </summary>
    public RouteConfig Clone()
    {
        var json = JsonSerializer.Serialize(this, BrileVoConfiguration.SerializerOptions);
        return JsonSerializer.Deserialize<RouteConfig>(json, BrileVoConfiguration.SerializerOptions)!;
    }
}

public class RouteMatchConfig
{
    /// <summary>
    /// Route template, e.g. "/api/weather/{**catch-all}".
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// HTTP methods matched; null matches every method.
    /// </summary>
    public List<string>? Methods { get; set; }
}
