using CaldaDex.Models.App;

namespace CaldaDex.Services.Hosts.HuggingFace
{
    /// <summary>
    /// HuggingFace-specific settings stored in ProviderSettings using strongly typed structure
    /// </summary>
    public class HuggingFaceAppSettings : IProviderAppSettings
    {
        /// <summary>
        /// Same value as HuggingFaceHostingProvider.ProviderType.
        /// </summary>
        public string ProviderType => "HuggingFace";

        /// <summary>
        /// A null or empty token shows as "Not set".
        /// </summary>
        public string? ApiToken { get; set; }
    }
}
