using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace CaldaDex.Models.Marketplace
{
    /// <summary>
    /// A marketplace server's published routes, as its BrileVoProxy configuration writes them.
    /// </summary>
    public class MarketplaceServerDetail
    {
        /// <summary>
        /// Routes by route id, each the PascalCase route JSON (Match, Metadata, Quotes, ...).
        /// </summary>
        public Dictionary<string, JsonObject> Routes { get; set; } = new();
    }
}
