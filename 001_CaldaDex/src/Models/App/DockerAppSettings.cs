namespace CaldaDex.Models.App
{
    /// <summary>
    /// Docker hosting provider settings. The defaults describe a disabled local engine.
    /// </summary>
    public class DockerAppSettings : IProviderAppSettings
    {
        /// <summary>
        /// Key these settings are stored and deleted under.
        /// </summary>
        public string ProviderType => "Docker";

        /// <summary>
        /// Whether Docker is used as a hosting provider
        /// </summary>
        public bool IsEnabled { get; set; } = false;

        /// <summary>
        /// Local engine or a remote daemon
        /// </summary>
        public DockerEndpointType EndpointType { get; set; } = DockerEndpointType.Local;

        /// <summary>
        /// Remote daemon host name or IP address (remote endpoint only)
        /// </summary>
        public string? RemoteHost { get; set; }

        /// <summary>
        /// Remote daemon TCP port
        /// </summary>
        public int RemotePort { get; set; } = 2376;
    }
}
