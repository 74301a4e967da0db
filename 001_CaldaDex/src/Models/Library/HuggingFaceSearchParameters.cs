namespace CaldaDex.Models.Library;

/// <summary>
/// A Hugging Face Hub search as the browser sets it (filter labels) and as the provider sends it
/// (pipeline tag, "library" and "sort" in Custom). FromGeneric turns the first into the second.
/// </summary>
public class HuggingFaceSearchParameters : ModelSearchParameters
{
    /// <summary>
    /// Browser's task filter; "All Tasks" means none.
    /// </summary>
    public string? TaskFilter { get; set; }

    /// <summary>
    /// Browser's library filter; "All Libraries" means none.
    /// </summary>
    public string? LibraryFilter { get; set; }

    /// <summary>
    /// Browser's sort label, e.g. "Most Downloads".
    /// </summary>
    public string? SortOrder { get; set; }

    /// <summary>
    /// Results per page (the same value as PageSize).
    /// </summary>
    public int Limit
    {
        get => PageSize;
        set => PageSize = value;
    }

    /// <summary>
    /// Hub pipeline tag sent as the search filter.
    /// </summary>
    public string? PipelineTag { get; set; }

    private static readonly Dictionary<string, string> SortKeys = new()
    {
        ["Most Downloads"] = "downloads",
        ["Most Likes"] = "likes",
        ["Recently Updated"] = "lastModified",
        ["Trending"] = "trendingScore"
    };

    /// <summary>
    /// Copies the generic values and maps the browser's filter labels to the hub's query values.
    /// </summary>
    public static HuggingFaceSearchParameters FromGeneric(ModelSearchParameters parameters)
    {
        var source = parameters as HuggingFaceSearchParameters;
        var result = new HuggingFaceSearchParameters
        {
            Query = parameters.Query,
            Page = parameters.Page,
            PageSize = parameters.PageSize,
            Custom = new Dictionary<string, object?>(parameters.Custom),
            TaskFilter = source?.TaskFilter,
            LibraryFilter = source?.LibraryFilter,
            SortOrder = source?.SortOrder,
            PipelineTag = source?.PipelineTag
        };

        if (string.IsNullOrWhiteSpace(result.PipelineTag) && !string.IsNullOrWhiteSpace(result.TaskFilter) && result.TaskFilter != "All Tasks")
            result.PipelineTag = result.TaskFilter;

        if (!string.IsNullOrWhiteSpace(result.LibraryFilter) && result.LibraryFilter != "All Libraries")
            result.Custom["library"] = result.LibraryFilter;

        if (result.SortOrder != null && SortKeys.TryGetValue(result.SortOrder, out var sort))
            result.Custom["sort"] = sort;

        return result;
    }
}
