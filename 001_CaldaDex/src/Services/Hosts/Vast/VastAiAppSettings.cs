using CaldaDex.Models.App;

namespace CaldaDex.Services.Hosts.Vast
{
    /// <summary>
    /// Provider-specific app settings for Vast.ai integration.
    /// </summary>
    public class VastAiAppSettings : IProviderAppSettings
    {
        /// <summary>
        /// Provider type identifier.
        /// </summary>
        public string ProviderType { get; } = "VastAi";

        /// <summary>
        /// Optional API key.
        /// </summary>
        public string? ApiKey { get; set; }
    }
}
