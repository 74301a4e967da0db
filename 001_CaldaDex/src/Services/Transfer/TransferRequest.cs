using CaldaDex.Models.Tasks;

namespace CaldaDex.Services.Transfer
{
    /// <summary>
    /// Request to start a new file transfer
    /// </summary>
    public class TransferRequest
    {
        /// <summary>
        /// Type of transfer (upload or download)
        /// </summary>
        public FileTransferType Type { get; set; }

        /// <summary>
        /// Source path/URL
        /// </summary>
        public required string SourcePath { get; set; }

        /// <summary>
        /// Destination path/URL
        /// </summary>
        public required string DestinationPath { get; set; }

        /// <summary>
        /// Instance ID for SSH transfers (null for HTTP)
        /// </summary>
        public string? InstanceId { get; set; }

        /// <summary>
        /// Instance hostname for SSH transfers
        /// </summary>
        public string? InstanceHostname { get; set; }

        /// <summary>
        /// Instance SSH port for SSH transfers
        /// </summary>
        public int InstancePort { get; set; } = 22;

        /// <summary>
        /// Human-readable name for the transfer
        /// </summary>
        public required string DisplayName { get; set; }

        /// <summary>
        /// Total bytes to transfer (for progress tracking)
        /// </summary>
        public long? TotalBytes { get; set; }

        /// <summary>
        /// HTTP URL to download from (for HTTP sources)
        /// </summary>
        public string? HttpUrl { get; set; }
    }
}
