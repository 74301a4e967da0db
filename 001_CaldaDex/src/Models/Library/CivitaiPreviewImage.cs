/*
 * One Civitai preview image: its URL, pixel size and NSFW flag.
 */
namespace CaldaDex.Models.Library;

public class CivitaiPreviewImage
{
    public string Url { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }

    public bool IsNsfw { get; set; }
}
