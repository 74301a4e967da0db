namespace CaldaDex.Models.Library;

/// <summary>
/// The detail of one Civitai model, with its latest version's primary file.
/// </summary>
public class CivitaiModelDetail : CivitaiModelItem
{
    public string? VersionName { get; set; }

    public string ModelId => Id;

    public string? BaseModel => CivitaiBaseModel;

    public string DownloadUrl => CivitaiDownloadUrl;

    public long FileSizeBytes => (long)(CivitaiFileSizeKb * 1024);

    public string FileSizeDisplay => HuggingFaceFile.FormatSize(FileSizeBytes);

    public bool HasTrainedWords => CivitaiTrainedWords.Length > 0;

    public string TrainedWordsDisplay => string.Join(", ", CivitaiTrainedWords);
}
