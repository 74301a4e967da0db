/*
 * Plain holder of a Civitai model's counts and rating; CivitaiModelItem reads FavoriteCount from
 * it.
 */
namespace CaldaDex.Models.Library;

public class CivitaiModelStats
{
    public int DownloadCount { get; set; }

    public int FavoriteCount { get; set; }

    public int CommentCount { get; set; }

    public double Rating { get; set; }

    public int RatingCount { get; set; }
}
