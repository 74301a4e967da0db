namespace CaldaDex.Models.Library;

/// <summary>
/// One model in a Civitai search result.
/// </summary>
public class CivitaiModel : CivitaiModelItem
{
    /// <summary>
    /// Civitai's numeric model id (Id holds the same value as text).
    /// </summary>
    public int CivitaiId { get; set; }
}
