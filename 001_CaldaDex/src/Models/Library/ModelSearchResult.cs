namespace CaldaDex.Models.Library;

/// <summary>
/// One page of a provider's search. Each provider's result type carries its own Models list.
/// </summary>
public class ModelSearchResult
{
    public int TotalCount { get; set; }

    public int Page { get; set; }

    public int PageSize { get; set; }

    public int TotalPages { get; set; }

    public bool HasMoreResults { get; set; }

    public DateTime SearchTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The parameters as the provider sent them.
    /// </summary>
    public ModelSearchParameters? PerformedSearch { get; set; }
}
