using System.Text.Json.Serialization;

namespace CaldaDex.Models.Marketplace
{
    /// <summary>
    /// One server listed in the marketplace catalogue.
    /// </summary>
    public class MarketplaceServer
    {
        [JsonPropertyName("tenantId")]
        public string TenantId { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The server's own BrileVo URL, where its routes and quotes are fetched.
        /// </summary>
        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;
    }
}
