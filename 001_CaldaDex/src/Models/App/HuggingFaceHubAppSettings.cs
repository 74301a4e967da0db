using System.Text.Json.Serialization;

namespace CaldaDex.Models.App
{
    /// <summary>
    /// HuggingFace Hub model provider settings
    /// </summary>
    public class HuggingFaceHubAppSettings : IProviderAppSettings
    {
        /// <summary>
        /// Key these settings are stored and deleted under.
        /// </summary>
        public string ProviderType => "HuggingFaceHub";

        /// <summary>
        /// API token; kept in secure storage as a provider credential, not in these settings
        /// </summary>
        [JsonIgnore]
        public string ApiToken { get; set; } = string.Empty;

        /// <summary>
        /// Whether searches include the user's private models
        /// </summary>
        public bool IncludePrivateModels { get; set; } = false;

        /// <summary>
        /// Maximum number of results to return per search
        /// </summary>
        public int MaxSearchResults { get; set; } = 50;
    }
}
