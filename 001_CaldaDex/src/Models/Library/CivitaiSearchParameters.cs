namespace CaldaDex.Models.Library;

/// <summary>
/// A Civitai search as the browser sets it; the provider reads the same values under the API's
/// names (SearchTerm, Nsfw, ModelTypes).
/// </summary>
public class CivitaiSearchParameters : ModelSearchParameters
{
    /// <summary>
    /// Model type such as "Checkpoint" or "LORA"; "All" means no type filter.
    /// </summary>
    public string? TypeFilter { get; set; }

    /// <summary>
    /// The API's sort value: "Most Downloaded", "Highest Rated" or "Newest".
    /// </summary>
    public string? SortOrder { get; set; }

    public bool IncludeNsfw { get; set; }

    /// <summary>
    /// Cursor from the previous page; null for the first page.
    /// </summary>
    public string? Cursor { get; set; }

    /// <summary>
    /// Results per page (the same value as PageSize).
    /// </summary>
    public int Limit
    {
        get => PageSize;
        set => PageSize = value;
    }

    public string? SearchTerm => Query;

    public bool? Nsfw => IncludeNsfw;

    public List<string>? ModelTypes => string.IsNullOrEmpty(TypeFilter) ? null : new List<string> { TypeFilter };
}
