namespace CaldaDex.Models.Library;

/// <summary>
/// A Civitai model as the provider maps it (Civitai* values) and as the browser shows it.
/// Search hits are CivitaiModel, the detail of one model is CivitaiModelDetail.
/// </summary>
public class CivitaiModelItem : ModelDetail
{
    /// <summary>
    /// "Checkpoint", "LORA", "TextualInversion", ...
    /// </summary>
    public string CivitaiType { get; set; } = string.Empty;

    public string? CivitaiBaseModel { get; set; }

    /// <summary>
    /// Size of the primary file in kilobytes.
    /// </summary>
    public double CivitaiFileSizeKb { get; set; }

    public string CivitaiModelUrl { get; set; } = string.Empty;

    /// <summary>
    /// Download URL of the primary file.
    /// </summary>
    public string CivitaiDownloadUrl { get; set; } = string.Empty;

    public string[] CivitaiTrainedWords { get; set; } = Array.Empty<string>();

    public string? CivitaiFileFormat { get; set; }

    public CivitaiModelStats CivitaiStats { get; set; } = new();

    public List<CivitaiPreviewImage> CivitaiPreviewImages { get; set; } = new();

    public string Type => CivitaiType;

    public string CreatorName => Author;

    public long DownloadCount => TotalDownloads;

    public int FavoriteCount => CivitaiStats.FavoriteCount;

    public string DownloadCountDisplay => TotalDownloads switch
    {
        >= 1_000_000 => $"{TotalDownloads / 1_000_000.0:F1}M",
        >= 1_000 => $"{TotalDownloads / 1_000.0:F1}K",
        _ => TotalDownloads.ToString("N0")
    };

    public string RatingDisplay => Rating > 0 ? $"{Rating:F1}" : "-";

    /// <summary>
    /// The first three tags.
    /// </summary>
    public string TagsDisplay => string.Join(", ", Tags.Take(3));
}
