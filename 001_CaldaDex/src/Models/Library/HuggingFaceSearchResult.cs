/*
 * Hugging Face result page; HasMore just mirrors the inherited HasMoreResults.
 */
namespace CaldaDex.Models.Library;

public class HuggingFaceSearchResult : ModelSearchResult
{
    public List<HuggingFaceModelItem> Models { get; set; } = new();

    public bool HasMore => HasMoreResults;
}
