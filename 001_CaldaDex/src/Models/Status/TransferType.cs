namespace CaldaDex.Models.Status;

/// <summary>
/// Type of model transfer operation
/// </summary>
public enum TransferType
{
    /// <summary>
    /// Implicit values follow order, so inserting members renumbers later ones.
    /// </summary>
    ModelUpload,
    ModelDownload,
    ModelStream,
    LocalCopy
}
