namespace CaldaDex.Models.Hosting;

/// <summary>
/// Event args for <see cref="Instance.StatusChanged"/> — fired whenever an
/// instance's status or status message changes, so consumers don't need to
/// poll the model.
/// </summary>
public class InstanceStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both statuses are always given, even when only the message changed, so handlers compare them
    /// to find real transitions.
    /// </summary>
    public InstanceStatus OldStatus { get; }
    public InstanceStatus NewStatus { get; }
    /// <summary>
    /// Messages may be null before one is first set.
    /// </summary>
    public string OldStatusMessage { get; }
    public string NewStatusMessage { get; }

    public InstanceStatusChangedEventArgs(
        InstanceStatus oldStatus,
        InstanceStatus newStatus,
        string oldStatusMessage,
        string newStatusMessage)
    {
        OldStatus = oldStatus;
        NewStatus = newStatus;
        OldStatusMessage = oldStatusMessage;
        NewStatusMessage = newStatusMessage;
    }
}
