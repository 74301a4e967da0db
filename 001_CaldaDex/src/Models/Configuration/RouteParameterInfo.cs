namespace CaldaDex.Models.Configuration;

/// <summary>
/// A parameter a route accepts, stored as JSON in the route's "Parameters" metadata.
/// </summary>
public class RouteParameterInfo
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Where the value goes: "path", "query", ...
    /// </summary>
    public string Type { get; set; } = "query";

    public string DataType { get; set; } = "string";

    public bool Required { get; set; }

    public string Description { get; set; } = string.Empty;

    public string? DefaultValue { get; set; }

    public string? Example { get; set; }
}
