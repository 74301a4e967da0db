namespace CaldaDex.Models.Library;

/// <summary>
/// The empty result of providers that do not search (local folders, instances).
/// </summary>
public class LocalSearchResult : ModelSearchResult
{
}
