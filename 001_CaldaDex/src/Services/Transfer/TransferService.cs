/*
 * Keeps an in-memory registry of FileTransferTask objects keyed by transfer Id. Tasks come either
 * from a new TransferRequest or from saved transfer-*.json state files in the local app data
 * CaldaDex/Tasks folder. CreateTransfer builds a Pending FileTransfer record with a fresh GUID and
 * wraps it with the shared SSH key service and HttpClient. LoadPersistedTasksAsync re-registers
 * saved transfers that weren't completed, and CleanupCompletedTransfersAsync deletes old completed
 * state files and drops finished tasks from memory. None of these methods starts a transfer.
 */
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CaldaDex.Services.Transfer
{
    /// <summary>
    /// Service for managing file transfers (uploads and downloads) with progress tracking and resume capability
    /// </summary>
    public class TransferService : ITransferService
    {
        private readonly ILogger<TransferService>? _logger;
        private readonly SshKeyService _sshKeyService;
        /// <summary>
        /// A single HttpClient is created in the constructor and passed to every task this service
        /// creates or loads.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Keyed by FileTransfer.Id. Adding a task whose Id is already present replaces the earlier
        /// entry instead of failing.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileTransferTask> _activeTasks = new();
        /// <summary>
        /// Static, so the path is computed once per process and shared by every instance.
        /// </summary>
        private static readonly string TasksDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CaldaDex", "Tasks"
        );

        public TransferService(
            SshKeyService sshKeyService,
            ILogger<TransferService>? logger = null)
        {
            _sshKeyService = sshKeyService;
            _logger = logger;
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Create a new file transfer; the caller runs it with ResumeAsync
        /// </summary>
        public FileTransferTask CreateTransfer(TransferRequest request, CancellationToken cancellationToken = default)
        {
            var state = CreateFileTransfer(request);
            var task = new FileTransferTask(state, _sshKeyService, _httpClient);

            // The indexer assignment registers the task before it is returned. The new GUID Id
            // makes replacing an existing entry practically impossible here.
            _activeTasks[state.Id] = task;
            _logger?.LogInformation("Created transfer task: {TransferId} - {DisplayName}", state.Id, request.DisplayName);

            return task;
        }

        /// <summary>
        /// Get all currently active transfer tasks
        /// </summary>
        public IReadOnlyList<FileTransferTask> GetActiveTasks()
        {
            // Returns a snapshot list, so later registry changes don't show up in a list already
            // handed out.
            return _activeTasks.Values.ToList();
        }

        /// <summary>
        /// Get a specific transfer task by ID
        /// </summary>
        public FileTransferTask? GetTask(string transferId)
        {
            // TryGetValue leaves task as null when the Id is unknown, so a missing Id returns null
            // instead of throwing.
            _activeTasks.TryGetValue(transferId, out var task);
            return task;
        }

        /// <summary>
        /// Load persisted tasks from disk and resume any that were in progress
        /// </summary>
        public async Task<IReadOnlyList<FileTransferTask>> LoadPersistedTasksAsync()
        {
            var tasks = new List<FileTransferTask>();

            if (!Directory.Exists(TasksDirectory))
            {
                return tasks;
            }

            // The search covers only the top-level folder, not subfolders.
            var files = Directory.GetFiles(TasksDirectory, "transfer-*.json");

            foreach (var file in files)
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file);
                    var state = JsonSerializer.Deserialize<FileTransfer>(json);

                    // Deserialize can return null, for example when the file holds just "null";
                    // such files are skipped. Every saved status except Completed is reloaded,
                    // including failed or pending ones. The reloaded tasks are registered but not
                    // started.
                    if (state != null && state.Status != FileTransferStatus.Completed)
                    {
                        var task = FileTransferTask.FromPersistedState(state, _sshKeyService, _httpClient);
                        // This overwrites any task already registered under the same Id. Loading
                        // twice therefore replaces the first set of objects with new ones.
                        _activeTasks[state.Id] = task;
                        tasks.Add(task);

                        _logger?.LogInformation("Loaded persisted transfer: {TransferId} - {Name}", state.Id, state.Name);
                    }
                }
                catch (Exception ex)
                {
                    // One unreadable or malformed file is logged and skipped, and the rest of the
                    // folder is still processed.
                    _logger?.LogWarning(ex, "Failed to load persisted transfer from {File}", file);
                }
            }

            return tasks;
        }

        /// <summary>
        /// Clean up completed transfers older than the specified age
        /// </summary>
        public Task CleanupCompletedTransfersAsync(TimeSpan maxAge)
        {
            if (!Directory.Exists(TasksDirectory))
            {
                return Task.CompletedTask;
            }

            // The cutoff is maxAge before now. For example, with maxAge of 7 days, any completed
            // transfer's state file last written more than 7 days ago is deleted.
            var cutoffTime = DateTime.UtcNow - maxAge;
            var files = Directory.GetFiles(TasksDirectory, "transfer-*.json");

            foreach (var file in files)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    // This uses the file's write time and its saved status, so files of unfinished
                    // transfers are kept.
                    if (fileInfo.LastWriteTimeUtc < cutoffTime &&
                        JsonSerializer.Deserialize<FileTransfer>(File.ReadAllText(file))?.Status == FileTransferStatus.Completed)
                    {
                        // A file is deleted only when it is both old enough and marked Completed.
                        // A cancelled transfer's file stays even when it is old.
                        File.Delete(file);
                        _logger?.LogDebug("Cleaned up old transfer state: {File}", file);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to cleanup transfer state {File}", file);
                }
            }

            // Remove completed/cancelled tasks from memory
            var toRemove = _activeTasks
                .Where(kvp => kvp.Value.State == StatusTaskState.Completed || 
                             kvp.Value.State == StatusTaskState.Cancelled)
                .Select(kvp => kvp.Key)
                .ToList();

            // In-memory removal uses the task's live State, not maxAge or the files. A task
            // finished a moment ago is dropped too, while failed tasks stay registered.
            foreach (var id in toRemove)
            {
                _activeTasks.TryRemove(id, out _);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Fills the fields the request may leave empty. An unknown TotalBytes becomes 0, and
        /// without HttpUrl, Url falls back to SourcePath. For example, a request with SourcePath
        /// "/data/a.bin" and no HttpUrl gets Url "/data/a.bin".
        /// </summary>
        private static FileTransfer CreateFileTransfer(TransferRequest request)
        {
            return new FileTransfer
            {
                Id = Guid.NewGuid().ToString(),
                Name = request.DisplayName,
                SourcePath = request.SourcePath,
                DestinationPath = request.DestinationPath,
                Type = request.Type,
                TotalBytes = request.TotalBytes ?? 0,
                InstanceId = request.InstanceId,
                SshHost = request.InstanceHostname,
                SshPort = request.InstancePort,
                Url = request.HttpUrl ?? request.SourcePath,
                Status = FileTransferStatus.Pending,
                StartedAt = DateTime.UtcNow
            };
        }

        private async Task ExecuteTaskAsync(FileTransferTask task, CancellationToken cancellationToken)
        {
            try
            {
                await task.ResumeAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Transfer task failed: {TaskId}", task.Id);
            }
        }
    }
}
