namespace CaldaDex.Models.Tasks;

/// <summary>
/// Phase within a ModelImportTask.
/// </summary>
public enum ModelImportPhase
{
    /// <summary>
    /// Counting files and summing size up front. Only meaningful for Upload.
    /// </summary>
    Scanning,

    /// <summary>
    /// Creating the destination directory and validating access.
    /// </summary>
    Preparing,

    /// <summary>
    /// Copying bytes. ProgressMessage carries the per-file filename.
    /// </summary>
    Copying,

    /// <summary>
    /// Writing metadata.json, deleting source, reloading library.
    /// Keep non-blocking; complete before returning from Start().
    /// </summary>
    Finalizing
}
