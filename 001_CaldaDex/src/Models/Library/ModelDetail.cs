namespace CaldaDex.Models.Library;

/// <summary>
/// What a provider knows about one model. Providers return their own subtypes
/// (HuggingFaceModelDetail, CivitaiModelDetail).
/// </summary>
public class ModelDetail
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public bool IsNsfw { get; set; }

    public long TotalDownloads { get; set; }

    public long TotalRatings { get; set; }

    public double Rating { get; set; }

    public List<ModelTag> Tags { get; set; } = new();

    public string Author { get; set; } = string.Empty;

    public string? AuthorAvatarUrl { get; set; }
}
