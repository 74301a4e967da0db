using System.Collections.Generic;

namespace CaldaDex.Models.App
{
    /// <summary>
    /// Private VM hosting provider settings: the registered VMs
    /// </summary>
    public class PrivateVMAppSettings : IProviderAppSettings
    {
        /// <summary>
        /// Key these settings are stored and deleted under.
        /// </summary>
        public string ProviderType => "PrivateVM";

        /// <summary>
        /// Registered private VMs with their SSH connection details
        /// </summary>
        public List<PrivateVMEntry> VMs { get; set; } = new();
    }
}
