namespace CaldaDex.Models.Library;

/// <summary>
/// What a model browser asks a model file provider for: a search text, a page and
/// provider-specific extras in Custom.
/// </summary>
public class ModelSearchParameters
{
    public string? Query { get; set; }

    /// <summary>
    /// 1-based page number.
    /// </summary>
    public int Page { get; set; } = 1;

    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Provider-specific values, e.g. "library" or "sort" for the Hugging Face Hub.
    /// </summary>
    public Dictionary<string, object?> Custom { get; set; } = new();
}
