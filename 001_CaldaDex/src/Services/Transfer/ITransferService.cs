using System.Collections.Generic;
using CaldaDex.Services.Tasks;

namespace CaldaDex.Services.Transfer;

/// <summary>
/// Service responsible for managing streaming file transfers.
/// </summary>
public interface ITransferService
{
    /// <summary>
    /// Creates a new transfer; the caller runs it with ResumeAsync.
    /// </summary>
    FileTransferTask CreateTransfer(TransferRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets active transfers.
    /// </summary>
    IReadOnlyList<FileTransferTask> GetActiveTasks();

    /// <summary>
    /// Gets a transfer by its unique identifier.
    /// </summary>
    FileTransferTask? GetTask(string transferId);

    /// <summary>
    /// Loads persisted transfers that were saved to disk.
    /// </summary>
    Task<IReadOnlyList<FileTransferTask>> LoadPersistedTasksAsync();

    /// <summary>
    /// Removes persisted completed transfers older than the specified age.
    /// </summary>
    Task CleanupCompletedTransfersAsync(TimeSpan maxAge);
}
