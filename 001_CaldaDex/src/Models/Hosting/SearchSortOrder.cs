namespace CaldaDex.Models.Hosting;

/// <summary>
/// Sort order for hosting offer search results
/// </summary>
public enum SearchSortOrder
{
    /// <summary>
    /// Price is zero and therefore the default when no order is given.
    /// </summary>
    Price,
    Performance,
    Reliability,
    Location,
    BestValue
}
