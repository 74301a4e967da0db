/*
 * Holds one Hugging Face Hub search hit and derives the strings a result card shows: short name,
 * first three tags, extra tag count, shortened counts and update date. Each derived value is
 * computed on every read from the settable fields, so it follows later changes to them.
 */
namespace CaldaDex.Models.Library;

/// <summary>
/// One model in a Hugging Face Hub search result.
/// </summary>
public class HuggingFaceModelItem
{
    /// <summary>
    /// Repository id, "author/name".
    /// </summary>
    public string ModelId { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    public string Author { get; set; } = string.Empty;

    public string PipelineTag { get; set; } = string.Empty;

    public string Library { get; set; } = string.Empty;

    public List<string> Tags { get; set; } = new();

    public long Downloads { get; set; }

    public long Likes { get; set; }

    public DateTime? LastModified { get; set; }

    public bool IsPrivate { get; set; }

    public string Id => ModelId;

    /// <summary>
    /// The repository name without its author.
    /// </summary>
    public string DisplayName => ModelId.Contains('/') ? ModelId[(ModelId.IndexOf('/') + 1)..] : ModelId;

    public string LibraryName => Library;

    /// <summary>
    /// The first three tags.
    /// </summary>
    public string TagsDisplay => string.Join(", ", Tags.Take(3));

    public bool HasMoreTags => Tags.Count > 3;

    /// <summary>
    /// Five tags give "+2"; three or fewer give an empty string.
    /// </summary>
    public string MoreTagsCount => HasMoreTags ? $"+{Tags.Count - 3}" : string.Empty;

    public string DownloadsDisplay => FormatCount(Downloads);

    public string LikesDisplay => FormatCount(Likes);

    public string LastModifiedDisplay => LastModified.HasValue ? $"Updated {LastModified.Value:yyyy-MM-dd}" : string.Empty;

    /// <summary>
    /// Thresholds are checked from the largest down with one decimal kept, so 1_234 gives "1.2K",
    /// 1_500_000 gives "1.5M" and 999 gives "999".
    /// </summary>
    private static string FormatCount(long number)
    {
        return number switch
        {
            >= 1_000_000_000 => $"{number / 1_000_000_000.0:F1}B",
            >= 1_000_000 => $"{number / 1_000_000.0:F1}M",
            >= 1_000 => $"{number / 1_000.0:F1}K",
            _ => number.ToString("N0")
        };
    }
}
