using System.Text.Json.Serialization;

namespace CaldaDex.Models.App
{
	/// <summary>
	/// A single private VM endpoint entry that stores SSH connection details.
	/// </summary>
	public class PrivateVMEntry
	{
		/// <summary>
		/// Unique identifier for this private VM.
		/// </summary>
		public string Id { get; set; } = string.Empty;

		/// <summary>
		/// Human-readable name for the private VM.
		/// </summary>
		public string Name { get; set; } = string.Empty;

		/// <summary>
		/// SSH host (IP address or hostname) of the private VM.
		/// </summary>
		public string SshHost { get; set; } = string.Empty;

		/// <summary>
		/// SSH port (default: 22).
		/// </summary>
		public int SshPort { get; set; } = 22;

		/// <summary>
		/// SSH username for authentication.
		/// </summary>
		public string SshUsername { get; set; } = string.Empty;

		/// <summary>
		/// SHA-256 fingerprint of the VM's SSH host key, pinned when the VM is registered; only this
		/// host key is trusted. A VM registered without one is pinned by its first connection, and
		/// that pin is stored the next time the VM list is saved.
		/// </summary>
		public string? HostKeyFingerprint { get; set; }

		/// <summary>
		/// SSH private key, excluded from JSON serialization.
		/// </summary>
		[JsonIgnore]
		public string SshPrivateKey { get; set; } = string.Empty;
	}
}
