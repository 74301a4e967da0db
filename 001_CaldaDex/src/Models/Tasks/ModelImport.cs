using CaldaDex.Models.Library;
using CaldaDex.Services.Library;
using CaldaDex.Services.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// A model import and its progress; the saved state of a ModelImportTask, so a long copy into the
/// library can resume after a restart.
/// </summary>
public class ModelImport : PersistedTaskStateBase
{
    public string Id { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    public string? Description { get; set; }

    public ServingFramework ServingFramework { get; set; } = ServingFramework.Unknown;

    public string SourceFolderPath { get; set; } = string.Empty;

    /// <summary>
    /// Library folder the files are copied to; unused for a reference import.
    /// </summary>
    public string DestinationFolderPath { get; set; } = string.Empty;

    /// <summary>
    /// True to copy the files into the library, false to reference the source folder.
    /// </summary>
    public bool CopyToLibrary { get; set; }

    public ModelImportStatus Status { get; set; } = ModelImportStatus.Pending;

    public ModelImportPhase Phase { get; set; } = ModelImportPhase.Scanning;

    public long TotalBytes { get; set; }

    public int TotalFiles { get; set; }

    public long CopiedBytes { get; set; }

    public int CopiedFiles { get; set; }

    /// <summary>
    /// File being copied, relative to the source folder.
    /// </summary>
    public string? CurrentFileName { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime LastUpdatedAt { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// 0-100 by bytes copied; 100 for an empty folder.
    /// </summary>
    public double ProgressPercentage => TotalBytes > 0 ? Math.Min(100.0, CopiedBytes * 100.0 / TotalBytes) : 100;

    /// <summary>
    /// e.g. "3/10 files, 1.5 GB / 4.0 GB".
    /// </summary>
    public string ProgressDisplay => $"{CopiedFiles}/{TotalFiles} files, {FormatBytes(CopiedBytes)} / {FormatBytes(TotalBytes)}";

    public override bool IsTerminal => Status == ModelImportStatus.Completed || Status == ModelImportStatus.Cancelled;

    public override StatusTaskBase? CreateTask(IServiceProvider serviceProvider)
    {
        return ModelImportTask.FromPersistedState(this, serviceProvider.GetRequiredService<LocalModelFileProvider>());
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
