namespace CaldaDex.Models.Status;

/// <summary>
/// Saved status of a transfer, one file per transfer in the transfers folder.
/// </summary>
public class TransferState
{
    public string Id { get; set; } = string.Empty;

    public TransferStatus Status { get; set; } = TransferStatus.Pending;

    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// True when a failed transfer can be continued.
    /// </summary>
    public bool CanResume { get; set; }
}
