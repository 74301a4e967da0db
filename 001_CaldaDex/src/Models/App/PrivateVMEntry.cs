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
		/// SSH private key, excluded from JSON serialization.
		/// </summary>
		[JsonIgnore]
		public string SshPrivateKey { get; set; } = string.Empty;
	}
}
