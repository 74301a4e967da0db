namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Describes what action will be taken when removing a model.
/// </summary>
public enum RemoveModelMode
{
    /// <summary>
    /// Removes only the library's reference and leaves the files where they are.
    /// </summary>
    LocalReference,
    /// <summary>
    /// Deletes the local copy of the model files.
    /// </summary>
    LocalCopy,
    /// <summary>
    /// Removes a deployment on a remote host.
    /// </summary>
    Remote,
}
