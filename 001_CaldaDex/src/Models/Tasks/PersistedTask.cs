using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// A status task whose state is checkpointed to disk, encrypted under the master password, so it
/// can be paused, aborted, and resumed after a restart (StartupService restores it paused).
/// </summary>
public abstract class PersistedTask<T> : StatusTask<T>
{
    protected PersistedTask(string id, string title)
        : base(id, title)
    {
    }

    public static string TasksDirectory => PersistedTaskSettings.TasksDirectory;

    private string StateFilePath => Path.Combine(TasksDirectory, $"{GetTaskType()}-{Id}.json");

    /// <summary>
    /// Name of the task kind, used in the state file's name.
    /// </summary>
    protected abstract string GetTaskType();

    /// <summary>
    /// The PersistedTaskStateBase object that is saved at each checkpoint.
    /// </summary>
    protected abstract object? GetTaskSpecificState();

    /// <summary>
    /// The result handed to Complete by CompleteWithCleanup.
    /// </summary>
    protected abstract T? BuildResult();

    /// <summary>
    /// Starts the work, or carries on from the saved state when the task is paused.
    /// </summary>
    public abstract Task ResumeAsync(CancellationToken cancellationToken = default);

    public abstract Task PauseAsync();

    public abstract Task AbortAsync();

    public override void RequestAbort() => _ = AbortAsync();

    public override void RequestPause() => _ = PauseAsync();

    public override void RequestResume() => _ = ResumeAsync();

    protected void WithPauseSupport(bool supported) => SupportsPause = supported;

    protected void WithAbortSupport(bool supported) => SupportsAbort = supported;

    protected void StartTask(string message) => Start(message);

    protected void ResumeTask(string message)
    {
        State = StatusTaskState.Running;
        AddMessage(message);
    }

    protected void PauseTask(string message)
    {
        // An abort cancels the same token as a pause; once aborted the task stays aborted.
        if (State == StatusTaskState.Cancelled)
            return;

        State = StatusTaskState.Paused;
        AddMessage(message);
    }

    /// <summary>
    /// Completes with BuildResult and removes the saved state.
    /// </summary>
    protected void CompleteWithCleanup(string message)
    {
        Complete(BuildResult()!, message);
        DeleteStateFile();
    }

    /// <summary>
    /// Cancels the task and removes the saved state.
    /// </summary>
    protected void AbortWithCleanup(string message)
    {
        Cancel(message);
        DeleteStateFile();
    }

    /// <summary>
    /// Fails the task. The saved state is kept; StartupService drops it once it reads as terminal.
    /// </summary>
    protected void FailWith(Exception exception, string message) => Fail(exception, message);

    /// <summary>
    /// Saves the task's state, with its parent id and messages, encrypted under the master password.
    /// </summary>
    protected async Task CheckpointAsync()
    {
        // An aborted task's file is gone and must not come back.
        if (State == StatusTaskState.Cancelled)
            return;

        var state = (PersistedTaskStateBase)GetTaskSpecificState()!;
        state.ParentTaskId = ParentTask?.Id;
        state.Messages = Messages.ToList().Select(PersistedTaskMessage.FromStatusMessage).ToList();

        var json = JsonSerializer.Serialize(state);
        var encrypted = await PersistedTaskSettings.PasswordService!.EncryptAsync(
            json, PersistedTaskSettings.MasterPasswordService!.GetMasterPassword()!);

        Directory.CreateDirectory(TasksDirectory);
        var file = new PersistedTaskFile
        {
            TaskType = GetTaskType(),
            EncryptedState = Convert.ToBase64String(encrypted)
        };
        await File.WriteAllTextAsync(StateFilePath, JsonSerializer.Serialize(file));
    }

    /// <summary>
    /// Reads a state file written by CheckpointAsync and returns the decrypted state JSON, which
    /// deserializes as PersistedTaskStateBase.
    /// </summary>
    public static async Task<string?> LoadEncryptedStateAsync(string filePath)
    {
        var file = JsonSerializer.Deserialize<PersistedTaskFile>(await File.ReadAllTextAsync(filePath));
        if (file?.EncryptedState == null)
            return null;

        return await PersistedTaskSettings.PasswordService!.DecryptAsync(
            Convert.FromBase64String(file.EncryptedState),
            PersistedTaskSettings.MasterPasswordService!.GetMasterPassword()!);
    }

    private void DeleteStateFile()
    {
        if (File.Exists(StateFilePath))
        {
            File.Delete(StateFilePath);
        }
    }
}

/// <summary>
/// What a task state file holds: the kind of task and its encrypted state (base64).
/// </summary>
internal class PersistedTaskFile
{
    public string TaskType { get; set; } = string.Empty;
    public string? EncryptedState { get; set; }
}
