namespace CaldaDex.Models.Library;

/// <summary>
/// One file of a Hugging Face repository, path relative to the repository root.
/// </summary>
public class HuggingFaceFile
{
    public string Name { get; set; } = string.Empty;

    public long Size { get; set; }

    public string SizeDisplay => FormatSize(Size);

    internal static string FormatSize(long bytes)
    {
        return bytes switch
        {
            >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
            >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            >= 1024L => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }
}
