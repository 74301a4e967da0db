/*
 * Holds marketplace servers and a last-updated time, bound to JSON names for System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CaldaDex.Models.Marketplace
{
    public class MarketplaceCatalogue
    {
        /// <summary>
        /// Starts empty, so it stays non-null when the JSON omits "servers".
        /// </summary>
        [JsonPropertyName("servers")]
        public List<MarketplaceServer> Servers { get; set; } = new();

        [JsonPropertyName("lastUpdated")]
        public DateTime LastUpdated { get; set; }
    }
}
