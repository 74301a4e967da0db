using System.Text.Json.Serialization;

namespace CaldaDex.Models.Configuration;

/// <summary>
/// One request transform of a route; exactly one of the values is set (the others are null and
/// left out of the file).
/// </summary>
public class TransformConfig
{
    public string? PathRemovePrefix { get; set; }

    public string? PathPattern { get; set; }

    public string? PathSet { get; set; }

    /// <summary>
    /// JSON body template the request parameters are merged into.
    /// </summary>
    public string? JsonTemplateContent { get; set; }

    /// <summary>
    /// "parameter=jsonPath" pairs separated by commas.
    /// </summary>
    public string? JsonTemplateMapping { get; set; }

    /// <summary>
    /// Transform keys this model does not know, kept as they are in the file.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object>? AdditionalProperties { get; set; }
}
