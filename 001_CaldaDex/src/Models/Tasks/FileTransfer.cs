using CaldaDex.Services.Ssh;
using CaldaDex.Services.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// A file transfer and its progress; the saved state of a FileTransferTask, so a transfer can
/// resume from TransferredBytes after a restart.
/// </summary>
public class FileTransfer : PersistedTaskStateBase
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Name shown for the transfer.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public FileTransferType Type { get; set; }

    public string SourcePath { get; set; } = string.Empty;

    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>
    /// Source URL for HTTP transfers.
    /// </summary>
    public string Url { get; set; } = string.Empty;

    public string? InstanceId { get; set; }

    public string? SshHost { get; set; }

    public int SshPort { get; set; } = 22;

    public FileTransferStatus Status { get; set; } = FileTransferStatus.Pending;

    public long TotalBytes { get; set; }

    public long TransferredBytes { get; set; }

    /// <summary>
    /// True when the source honours range requests, so a download can continue where it stopped.
    /// </summary>
    public bool SupportsResume { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime LastUpdatedAt { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 0-100; 0 while the total size is unknown.
    /// </summary>
    public double ProgressPercentage => TotalBytes > 0 ? Math.Min(100.0, TransferredBytes * 100.0 / TotalBytes) : 0;

    /// <summary>
    /// e.g. "1.5 MB / 3.0 MB (50%)", or just the transferred size when the total is unknown.
    /// </summary>
    public string ProgressDisplay => TotalBytes > 0
        ? $"{FormatBytes(TransferredBytes)} / {FormatBytes(TotalBytes)} ({ProgressPercentage:F0}%)"
        : FormatBytes(TransferredBytes);

    public override bool IsTerminal => Status == FileTransferStatus.Completed || Status == FileTransferStatus.Cancelled;

    public override StatusTaskBase? CreateTask(IServiceProvider serviceProvider)
    {
        return FileTransferTask.FromPersistedState(
            this,
            serviceProvider.GetRequiredService<SshKeyService>(),
            serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient());
    }

    private static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
            >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
            >= 1024 => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }
}
