namespace CaldaDex.Models.Library;

public class HuggingFaceModelDetail : ModelDetail
{
    /// <summary>
    /// Repository id, "author/name" (the same value as Id).
    /// </summary>
    public string ModelId
    {
        get => Id;
        set => Id = value;
    }

    public string License { get; set; } = string.Empty;

    /// <summary>
    /// Sum of all file sizes in bytes.
    /// </summary>
    public long TotalSize { get; set; }

    public string TotalSizeDisplay => HuggingFaceFile.FormatSize(TotalSize);

    public List<HuggingFaceFile> Files { get; set; } = new();

    public DateTime? CreatedAt { get; set; }

    public double? TrendingScore { get; set; }
}
