using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CaldaDex.Models.App
{
    /// <summary>
    /// Civitai-specific application settings
    /// </summary>
    public class CivitaiAppSettings : IProviderAppSettings
    {
        /// <summary>
        /// This value is the key used to store and delete these settings, so it must stay the same
        /// for a delete to reach what an earlier store wrote.
        /// </summary>
        public string ProviderType => "Civitai";
        
        /// <summary>
        /// Whether to include NSFW content in search results
        /// </summary>
        public bool IncludeNsfw { get; set; } = false;
        
        /// <summary>
        /// API key for Civitai search operations
        /// </summary>
        [JsonIgnore]
        public string ApiKey { get; set; } = string.Empty;
        
        /// <summary>
        /// Preferred model types for search results
        /// </summary>
        public List<string> PreferredModelTypes { get; set; } = new();
        
        /// <summary>
        /// Maximum number of results to return per search
        /// </summary>
        public int MaxSearchResults { get; set; } = 50;
        
        /// <summary>
        /// Default sort order for model searches
        /// </summary>
        public string DefaultSortOrder { get; set; } = "Most Downloaded";
    }
}
