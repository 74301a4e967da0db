namespace CaldaDex.Models.Library;

public class CivitaiSearchResult : ModelSearchResult
{
    public List<CivitaiModelItem> Models { get; set; } = new();

    public List<CivitaiModel> CivitaiModels { get; set; } = new();

    /// <summary>
    /// Cursor for the next page; null on the last page.
    /// </summary>
    public string? NextCursor { get; set; }

    public bool HasMore => !string.IsNullOrEmpty(NextCursor);
}
