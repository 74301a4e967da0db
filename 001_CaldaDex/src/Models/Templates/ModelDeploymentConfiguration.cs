/*
 * Describes a deployment's model store path, serving framework and route parameter, and decides
 * whether a model fits by comparing serving frameworks.
 */
using CaldaDex.Models.Library;
using System.Text.Json.Serialization;

namespace CaldaDex.Models.Templates;

public class ModelDeploymentConfiguration
{
    /// <summary>
    /// determines if a given deployment configuration
    /// can run a given MLModel
    /// </summary>
    internal bool SupportsModel(MLModel model)
    {
        // Unknown on either side matches anything, so a model is rejected only when both
        // frameworks are known and differ.
        if (model.ServingFramework != ServingFramework.Unknown && 
            ServingFramework != ServingFramework.Unknown)
        {
            if (model.ServingFramework != ServingFramework)
            {
                return false;
            }
        }
        return true;
    }

    public string ModelStorePath { get; set; } = "/model-store/";

    [JsonConverter(typeof(ServingFrameworkJsonConverter))]
    public ServingFramework ServingFramework { get; set; } = ServingFramework.Unknown;

    [JsonPropertyName("modelRouteParameter")]
    public string ModelRouteParameter { get; set; } = string.Empty;
}
