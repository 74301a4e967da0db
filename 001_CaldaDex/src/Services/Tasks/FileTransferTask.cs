/*
 * Runs one persisted file transfer and checkpoints its FileTransfer record so that a restart can
 * pick it up again. The transfer can be an HTTP download to disk, an SFTP upload of a file or a
 * whole folder, an SFTP download, an HTTP body streamed straight into an SFTP file, or a local
 * copy. ResumeAsync is the entry point: it links a cancellation source to the caller's token,
 * dispatches on the transfer type, and maps the outcome to Completed, Paused, Cancelled or Failed.
 * PauseAsync and AbortAsync both cancel that linked source, and ResumeAsync tells them apart
 * through the _abortRequested flag and which token fired. Every path updates the shared _state in
 * place, and its TransferredBytes drives HTTP Range requests and SFTP seek offsets on resume.
 */
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Status;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CaldaDex.Services.Tasks;

/// <summary>
/// Task implementation for file transfers (HTTP download, SSH upload, etc.)
/// </summary>
public class FileTransferTask : PersistedTask<FileTransfer>
{
    /// <summary>
    /// Supplies a connected SftpClient for an instance; each SSH-based path gets its own client and
    /// disposes it in a finally block.
    /// </summary>
    private readonly SshKeyService _sshKeyService;
    /// <summary>
    /// Injected and never disposed here, so the caller keeps ownership of it.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Exists only while ResumeAsync is running and is null between runs, which makes PauseAsync a
    /// no-op when nothing is active.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written by AbortAsync and read in ResumeAsync's pause filter, which may be on a different
    /// thread; volatile keeps that read current.
    /// </summary>
    private volatile bool _abortRequested;
    /// <summary>
    /// The live persisted record; the executors mutate it directly, and it is both what gets
    /// checkpointed and the task's result.
    /// </summary>
    private FileTransfer _state;
    /// <summary>
    /// 81920 bytes, used both for the copy buffers and as the FileStream internal buffer size.
    /// </summary>
    private const int DefaultBufferSize = 81920;
    /// <summary>
    /// Limits UI progress pushes to at most one every 250 ms inside each copy loop, however small
    /// the chunks are.
    /// </summary>
    private const int ProgressUpdateIntervalMs = 250;
    /// <summary>
    /// Spacing of in-loop checkpoints; additional checkpoints happen at start, on pause, on failure
    /// and after each loop ends.
    /// </summary>
    private const int StateCheckpointIntervalSeconds = 5;

    public FileTransferTask(
        FileTransfer transfer,
        SshKeyService sshKeyService,
        HttpClient httpClient)
        : base(transfer.Id, transfer.Name)
    {
        // The record is stored by reference, so progress written to _state is visible through the
        // caller's FileTransfer object as well.
        _state = transfer ?? throw new ArgumentNullException(nameof(transfer));
        _sshKeyService = sshKeyService ?? throw new ArgumentNullException(nameof(sshKeyService));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

        // Tells the base task that pause and abort are available; PauseAsync and AbortAsync below
        // provide them.
        WithPauseSupport(true);
        WithAbortSupport(true);
    }

    /// <summary>
    /// Creates a task from persisted state (for resume after restart)
    /// </summary>
    public static FileTransferTask FromPersistedState(
        FileTransfer state,
        SshKeyService sshKeyService,
        HttpClient httpClient)
    {
        // A restored task starts out Paused with the saved percentage, so the next ResumeAsync
        // goes through ResumeTask and continues from the saved TransferredBytes.
        var task = new FileTransferTask(state, sshKeyService, httpClient)
        {
            State = StatusTaskState.Paused,
            ProgressPercentage = state.ProgressPercentage,
            Description = $"Paused - {state.ProgressDisplay}"
        };

        // Restore messages
        foreach (var msg in state.Messages)
        {
            // Rebuilds the message log from its persisted copies so earlier history is still shown
            // after a restart.
            task.Messages.Add(msg.ToStatusMessage());
        }

        return task;
    }

    #region PersistedTask Implementation

    /// <summary>
    /// Identifies this kind of task in the persisted data written with each checkpoint.
    /// </summary>
    protected override string GetTaskType() => "FileTransfer";

    /// <summary>
    /// Returns the live record rather than a snapshot, so each checkpoint captures whatever the
    /// executors have written up to that moment.
    /// </summary>
    protected override object GetTaskSpecificState() => _state;

    protected override FileTransfer BuildResult() => _state;

    #endregion

    #region Task Execution

    public override async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        _abortRequested = false;
        // A fresh linked source for each run: the caller's token still cancels it, while
        // PauseAsync can cancel only this run.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // A paused or restored task resumes; any other state starts the base task anew.
            if (IsPaused)
            {
                ResumeTask($"Resuming {_state.Name}");
            }
            else
            {
                StartTask($"Starting {_state.Name}");
            }

            _state.Status = FileTransferStatus.InProgress;
            // Keeps the first start time across pauses and restarts; the default value means no
            // run has set it yet.
            _state.StartedAt = _state.StartedAt == default
                ? DateTime.UtcNow
                : _state.StartedAt;

            // Checkpoint immediately when starting/resuming
            await CheckpointAsync();

            // Execute based on transfer type
            switch (_state.Type)
            {
                // Each executor reads and writes _state directly and lets
                // OperationCanceledException escape on cancellation, so the catch blocks below
                // decide the final state.
                case FileTransferType.HttpDownload:
                    await ExecuteHttpDownloadAsync(_cts.Token);
                    break;
                case FileTransferType.SshUpload:
                    await ExecuteSshUploadAsync(_cts.Token);
                    break;
                case FileTransferType.HttpToSsh:
                    await ExecuteStreamTransferAsync(_cts.Token);
                    break;
                case FileTransferType.LocalCopy:
                    await ExecuteLocalCopyAsync(_cts.Token);
                    break;
                case FileTransferType.SshDownload:
                    await ExecuteSshDownloadAsync(_cts.Token);
                    break;
                default:
                    // An unknown type lands in the general catch and is recorded as Failed with
                    // this message.
                    throw new NotSupportedException($"Transfer type {_state.Type} not supported");
            }

            // Reached only when the executor returned normally, including a folder upload that
            // found no files.
            _state.Status = FileTransferStatus.Completed;
            CompleteWithCleanup($"Transfer completed: {_state.ProgressDisplay}");
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested && !_abortRequested)
        {
            // User clicked pause
            _state.Status = FileTransferStatus.Paused;
            // This branch runs only when the linked source was cancelled while neither the
            // caller's token nor AbortAsync caused it, which means PauseAsync did. The checkpoint
            // saves TransferredBytes so that the next run resumes at that offset.
            await CheckpointAsync(); // Critical: save state before pausing
            PauseTask($"Paused at {_state.ProgressDisplay}");
        }
        catch (OperationCanceledException)
        {
            // Reached when the caller's token fired or AbortAsync set _abortRequested; no
            // checkpoint is written here, unlike the pause and failure branches.
            _state.Status = FileTransferStatus.Cancelled;
            AbortWithCleanup("Transfer cancelled");
        }
        catch (Exception ex)
        {
            _state.Status = FileTransferStatus.Failed;
            // The message is stored and checkpointed so the failure reason survives a restart.
            _state.ErrorMessage = ex.Message;
            await CheckpointAsync();
            FailWith(ex, $"Transfer failed: {ex.Message}");
        }
        finally
        {
            // Runs after every outcome; resetting to null marks that no run is active, so a later
            // PauseAsync does nothing.
            _cts?.Dispose();
            _cts = null;
        }
    }

    public override async Task PauseAsync()
    {
        // Ignores the request when no run is active or a cancellation is already pending.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            AddMessage("Pausing transfer...", StatusType.Warning);
            // Only signals; ResumeAsync catches the resulting OperationCanceledException,
            // checkpoints and switches the task to Paused.
            await _cts.CancelAsync();
        }
    }

    public override Task AbortAsync()
    {
        // Must be set before cancelling so that the pause filter in ResumeAsync rejects this
        // cancellation and routes it to the Cancelled branch.
        _abortRequested = true;
        // The null-conditional call allows abort to be requested when no run is in progress.
        _cts?.Cancel();

        // Delete partial local files (HTTP downloads, local copies)
        if (_state != null &&
            (_state.Type == FileTransferType.HttpDownload || _state.Type == FileTransferType.LocalCopy))
        {
            // Only local destinations are removed; any deletion error is swallowed so that the
            // abort always completes.
            try
            {
                if (File.Exists(_state.DestinationPath))
                {
                    File.Delete(_state.DestinationPath);
                }
            }
            catch { }
        }

        // Reports the abort immediately, without waiting for ResumeAsync to unwind.
        AbortWithCleanup("Transfer aborted by user");
        return Task.CompletedTask;
    }

    #endregion

    #region Transfer Implementations

    private async Task ExecuteHttpDownloadAsync(CancellationToken cancellationToken)
    {
        // Url takes precedence; when it is null, SourcePath is used as the address.
        var url = _state.Url ?? _state.SourcePath;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        // Resume support - add Range header if we have partial progress
        if (_state.TransferredBytes > 0)
        {
            // Asks for everything from the saved offset to the end; for example, 10485760 saved
            // bytes give "bytes=10485760-".
            request.Headers.Range = new RangeHeaderValue(_state.TransferredBytes, null);
            AddMessage($"Resuming from {FormatBytes(_state.TransferredBytes)}", StatusType.Info);
        }

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory first.
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        // A non-success status throws here, and ResumeAsync records that as Failed.
        response.EnsureSuccessStatusCode();

        // Only a 206 reply means the range was honoured; a 200 reply carries the whole body from
        // byte 0.
        _state.SupportsResume = response.StatusCode == System.Net.HttpStatusCode.PartialContent;

        // Ensure destination directory exists
        var destDir = Path.GetDirectoryName(_state.DestinationPath);
        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        // Open file in append mode if resuming
        var fileMode = (_state.TransferredBytes > 0 && _state.SupportsResume)
            ? FileMode.Append
            : FileMode.Create;

        // For example, with 10 MB saved and a 200 reply, Create truncates the file and the counter
        // restarts at 0 so that it matches the bytes written.
        if (fileMode == FileMode.Create)
        {
            _state.TransferredBytes = 0; // Reset if not resuming
        }

        // FileShare.None keeps other processes from opening the file while the download writes to
        // it.
        await using var fileStream = new FileStream(
            _state.DestinationPath,
            fileMode,
            FileAccess.Write,
            FileShare.None,
            DefaultBufferSize,
            useAsync: true);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The copy loop advances TransferredBytes, pushes progress and checkpoints along the way.
        await CopyWithProgressAsync(stream, fileStream, cancellationToken);
    }

    private async Task ExecuteSshUploadAsync(CancellationToken cancellationToken)
    {
        // Both values are needed to request the SFTP client below.
        if (string.IsNullOrEmpty(_state.InstanceId) || string.IsNullOrEmpty(_state.SshHost))
        {
            throw new InvalidOperationException("SSH upload requires InstanceId and SshHost");
        }

        AddMessage($"Connecting to {_state.SshHost}...", StatusType.Info);

        // Create SFTP client - may throw when cancelled
        var sftpClient = await _sshKeyService.CreateSftpClientAsync(
            _state.InstanceId,
            _state.SshHost,
            _state.SshPort,
            "root");

        try
        {
            // Check if source is a directory
            var isDirectory = Directory.Exists(_state.SourcePath);
            
            // A path naming an existing local directory selects folder mode; anything else is
            // opened as a single file.
            if (isDirectory)
            {
                // Folder upload: recursively upload all contents
                await ExecuteSshFolderUploadAsync(sftpClient, cancellationToken);
            }
            else
            {
                // Single file upload: existing logic
                await ExecuteSshSingleFileUploadAsync(sftpClient, cancellationToken);
            }
        }
        finally
        {
            sftpClient?.Dispose();
        }
    }

    private async Task ExecuteSshFolderUploadAsync(SftpClient sftpClient, CancellationToken cancellationToken)
    {
        // Trailing separators are trimmed so that relative paths and remote joins come out without
        // doubled slashes.
        var sourceDir = _state.SourcePath.TrimEnd('\\', '/');
        // NormalizeRemotePath turns backslashes into slashes and spaces into underscores, so
        // remote names can differ from the local ones.
        var destDir = NormalizeRemotePath(_state.DestinationPath).TrimEnd('/');

        AddMessage($"Creating remote directory: {destDir}", StatusType.Info);
        await EnsureRemoteDirectoryExistsAsync(sftpClient, destDir);

        // Enumerate all files recursively
        var allFiles = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        // Collects every file in all subdirectories up front; empty subdirectories are not
        // recreated on the remote side.
        var totalFiles = allFiles.Length;

        // An empty folder returns normally, so ResumeAsync marks the transfer Completed.
        if (totalFiles == 0)
        {
            AddMessage("No files to upload in folder", StatusType.Warning);
            return;
        }

        AddMessage($"Uploading {totalFiles} files...", StatusType.Info);

        // Reset transfer progress if any (folder upload doesn't support resume)
        if (_state.TransferredBytes > 0)
        {
            AddMessage("SSH resume not supported - restarting", StatusType.Warning);
            // Folder uploads always start again from the first file.
            _state.TransferredBytes = 0;
        }

        int filesUploaded = 0;

        foreach (var localFilePath in allFiles)
        {
            // Checked between files, so a pause or abort stops before the next file is opened.
            cancellationToken.ThrowIfCancellationRequested();

            // Calculate relative path to preserve folder structure
            var relativePath = Path.GetRelativePath(sourceDir, localFilePath);
            // Example: sourceDir "C:\data" and file "C:\data\a b\x.txt" with destDir "/srv" give
            // the relative path "a b\x.txt" and the remote path "/srv/a_b/x.txt".
            var remoteFilePath = NormalizeRemotePath($"{destDir}/{relativePath.Replace('\\', '/')}");

            // Ensure remote directory exists for this file
            var remoteFileDir = GetRemoteDirectory(remoteFilePath);
            if (!string.IsNullOrEmpty(remoteFileDir))
            {
                // Runs once per file, so each nested remote directory is checked before its first
                // upload.
                await EnsureRemoteDirectoryExistsAsync(sftpClient, remoteFileDir);
            }

            // Show current file in message
            AddMessage($"Uploading: {Path.GetFileName(localFilePath)} → {remoteFilePath}", StatusType.Info);

            // Upload file with progress tracking
            var fileStream = new FileStream(
                localFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                DefaultBufferSize,
                useAsync: true);

            try
            {
                // The override replaces DestinationPath, which names the remote folder in this
                // mode rather than a file.
                await UploadWithProgressAsync(sftpClient, fileStream, cancellationToken, remoteFilePath);
                filesUploaded++;

                // Update overall description with progress
                var overallProgress = (filesUploaded * 100.0) / totalFiles;
                // Overall progress counts files, not bytes; for example, 3 of 12 files uploaded
                // gives 25% whatever the file sizes are.
                UpdateProgress(overallProgress, $"Uploaded {filesUploaded}/{totalFiles} files");
            }
            finally
            {
                // Disposed after each file, so only one local handle is open at a time.
                await fileStream.DisposeAsync();
            }
        }

        AddMessage($"Upload complete: {filesUploaded} files", StatusType.Success);
    }

    private async Task ExecuteSshSingleFileUploadAsync(SftpClient sftpClient, CancellationToken cancellationToken)
    {
        // Ensure remote directory exists for single file
        var remoteDir = GetRemoteDirectory(_state.DestinationPath);
        // In single-file mode DestinationPath is the full remote file path, so its parent
        // directory is created first.
        if (!string.IsNullOrEmpty(remoteDir))
        {
            await EnsureRemoteDirectoryExistsAsync(sftpClient, remoteDir);
        }

        AddMessage("Uploading file...", StatusType.Info);

        var fileStream = new FileStream(
            _state.SourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            DefaultBufferSize,
            useAsync: true);

        try
        {
            // Reset transfer progress (don't resume SSH uploads for now)
            if (_state.TransferredBytes > 0)
            {
                AddMessage("SSH resume not supported - restarting", StatusType.Warning);
                // SSH uploads are not resumed; the counter is cleared before the upload begins.
                _state.TransferredBytes = 0;
            }

            // Without an override, the normalized DestinationPath is the upload target.
            await UploadWithProgressAsync(sftpClient, fileStream, cancellationToken);
        }
        finally
        {
            await fileStream.DisposeAsync();
        }
    }

    private async Task ExecuteSshDownloadAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_state.InstanceId) ||
            string.IsNullOrEmpty(_state.SshHost))
        {
            // Both values are needed to request the SFTP client below.
            throw new InvalidOperationException("SSH download requires InstanceId and SshHost");
        }

        AddMessage($"Connecting to {_state.SshHost}...", StatusType.Info);

        // Create SFTP client - may throw when cancelled
        var sftpClient = await _sshKeyService.CreateSftpClientAsync(
            _state.InstanceId,
            _state.SshHost,
            _state.SshPort,
            "root");

        try
        {
            // Ensure local directory exists
            var localDir = Path.GetDirectoryName(_state.DestinationPath);
            // Creates any missing local parent folders; a bare file name has no directory part and
            // skips this step.
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }

            AddMessage("Downloading file...", StatusType.Info);

            // Open local file for writing
            var localStream = new FileStream(
                _state.DestinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                DefaultBufferSize,
                useAsync: true);

            try
            {
                // Open SFTP file for reading - may throw when cancelled
                var remotePath = NormalizeRemotePath(_state.SourcePath);
                // OpenRead blocks, so it runs on the thread pool; the token only prevents it from
                // starting if cancellation has already been requested.
                var sftpStream = await Task.Run(() =>
                    sftpClient.OpenRead(remotePath), cancellationToken);

                try
                {
                    // The remote stream goes through the same loop as HTTP and local copies, so
                    // progress and checkpoints behave the same way.
                    await CopyWithProgressAsync(sftpStream, localStream, cancellationToken);
                }
                finally
                {
                    sftpStream.Dispose();
                }
            }
            finally
            {
                await localStream.DisposeAsync();
            }
        }
        finally
        {
            sftpClient?.Dispose();
        }
    }

    private async Task ExecuteStreamTransferAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_state.InstanceId) ||
            string.IsNullOrEmpty(_state.SshHost))
        {
            // Both values are needed for the SFTP connection made after the HTTP request.
            throw new InvalidOperationException("Stream transfer requires InstanceId and SshHost");
        }

        var url = _state.Url ?? _state.SourcePath;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        // Resume support - add Range header if we have partial progress
        if (_state.TransferredBytes > 0)
        {
            // Same Range request as the HTTP download path, starting from the saved offset.
            request.Headers.Range = new RangeHeaderValue(_state.TransferredBytes, null);
            AddMessage($"Resuming from {FormatBytes(_state.TransferredBytes)}", StatusType.Info);
        }

        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        // The HTTP response is checked before any SSH connection is made, so a bad URL fails
        // without connecting.
        response.EnsureSuccessStatusCode();

        // Check if server supports resume
        if (_state.TransferredBytes > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            AddMessage("Server doesn't support resume - restarting", StatusType.Warning);
            // With the counter back at 0, the remote file is opened with Create below and
            // truncated, so the data is rewritten from the beginning.
            _state.TransferredBytes = 0;
        }

        AddMessage($"Connecting to {_state.SshHost}...", StatusType.Info);

        // Create SFTP client - may throw when cancelled
        var sftpClient = await _sshKeyService.CreateSftpClientAsync(
            _state.InstanceId,
            _state.SshHost,
            _state.SshPort,
            "root");

        try
        {
            // Ensure remote directory exists
            var remoteDir = GetRemoteDirectory(_state.DestinationPath);
            if (!string.IsNullOrEmpty(remoteDir))
            {
                // Remote parent folders are created before the target file is opened.
                await EnsureRemoteDirectoryExistsAsync(sftpClient, remoteDir);
            }

            AddMessage("Streaming to remote...", StatusType.Info);

            // Get the HTTP stream
            await using var httpStream = await response.Content.ReadAsStreamAsync(cancellationToken);

            // Stream directly to SFTP
            await StreamToSftpWithProgressAsync(sftpClient, httpStream, cancellationToken);
        }
        finally
        {
            sftpClient?.Dispose();
        }
    }

    private async Task ExecuteLocalCopyAsync(CancellationToken cancellationToken)
    {
        // Ensure destination directory exists
        var destDir = Path.GetDirectoryName(_state.DestinationPath);
        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        await using var sourceStream = new FileStream(
            _state.SourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            DefaultBufferSize,
            useAsync: true);

        await using var destStream = new FileStream(
            _state.DestinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            DefaultBufferSize,
            useAsync: true);

        await CopyWithProgressAsync(sourceStream, destStream, cancellationToken);
    }

    #endregion

    #region Helpers

    private async Task CopyWithProgressAsync(Stream source, Stream destination, CancellationToken cancellationToken)
    {
        // One buffer is reused for every chunk; each write completes before the next read
        // overwrites it.
        var buffer = new byte[DefaultBufferSize];
        var stopwatch = Stopwatch.StartNew();
        // Starting at MinValue makes the first chunk always trigger both a progress push and a
        // checkpoint.
        var lastProgressUpdate = DateTime.MinValue;
        var lastCheckpoint = DateTime.MinValue;
        int bytesRead;

        // A read that returns 0 marks the end of the stream; cancellation surfaces as an exception
        // from ReadAsync or WriteAsync.
        while ((bytesRead = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);

            // The counter advances only after the write call completes, so a checkpoint never
            // counts more than was handed to the destination.
            _state.TransferredBytes += bytesRead;
            _state.LastUpdatedAt = DateTime.UtcNow;

            // Throttled progress updates
            var now = DateTime.UtcNow;
            if ((now - lastProgressUpdate).TotalMilliseconds >= ProgressUpdateIntervalMs)
            {
                // ProgressPercentage and ProgressDisplay are read from _state, which was updated
                // just above.
                UpdateProgress(_state.ProgressPercentage, _state.ProgressDisplay);
                lastProgressUpdate = now;
            }

            // Periodic checkpointing (about every 5 seconds)
            if ((now - lastCheckpoint).TotalSeconds >= StateCheckpointIntervalSeconds)
            {
                // The checkpoint is awaited inside the loop, so reading pauses briefly while the
                // state is saved.
                await CheckpointAsync();
                lastCheckpoint = now;
            }
        }

        // Final checkpoint
        await CheckpointAsync();
    }

    private async Task UploadWithProgressAsync(SftpClient sftpClient, Stream sourceStream, CancellationToken cancellationToken, string? remotePathOverride = null)
    {
        // Single-file uploads target the normalized DestinationPath; folder uploads pass the
        // per-file path instead.
        var remotePath = remotePathOverride ?? NormalizeRemotePath(_state.DestinationPath);
        var stopwatch = Stopwatch.StartNew();
        var lastProgressUpdate = DateTime.MinValue;
        var lastCheckpoint = DateTime.MinValue;

        // Use async upload with callback
        var asyncResult = sftpClient.BeginUploadFile(
            sourceStream,
            remotePath,
            null,
            null,
            bytesUploaded =>
            {
                // The callback reports the cumulative bytes for this upload, so the value is
                // assigned rather than added.
                _state.TransferredBytes = (long)bytesUploaded;
                _state.LastUpdatedAt = DateTime.UtcNow;

                // Throttled progress updates
                var now = DateTime.UtcNow;
                if ((now - lastProgressUpdate).TotalMilliseconds >= ProgressUpdateIntervalMs)
                {
                    UpdateProgress(_state.ProgressPercentage, _state.ProgressDisplay);
                    lastProgressUpdate = now;
                }
            });

        // Wait for completion with periodic checkpoints
        while (!asyncResult.IsCompleted)
        {
            // Polls every 100 ms; cancellation leaves the wait by throwing, and EndUploadFile is
            // then not reached.
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(100, cancellationToken);

            var now = DateTime.UtcNow;
            if ((now - lastCheckpoint).TotalSeconds >= StateCheckpointIntervalSeconds)
            {
                // Checkpoints are written from this polling loop rather than from the callback, so
                // they stay on the awaited path.
                await CheckpointAsync();
                lastCheckpoint = now;
            }
        }

        // Completes the asynchronous call and raises any upload error, which ResumeAsync records
        // as Failed.
        sftpClient.EndUploadFile(asyncResult);
        await CheckpointAsync();
    }

    private async Task StreamToSftpWithProgressAsync(
        SftpClient sftpClient,
        Stream httpStream,
        CancellationToken cancellationToken)
    {
        var remotePath = NormalizeRemotePath(_state.DestinationPath);
        var buffer = new byte[DefaultBufferSize];
        var lastProgressUpdate = DateTime.MinValue;
        var lastCheckpoint = DateTime.MinValue;

        // When resuming, OpenOrCreate keeps the existing remote bytes; on a fresh run, Create
        // truncates the remote file.
        using var sftpStream = sftpClient.Open(
            remotePath,
            _state.TransferredBytes > 0 ? FileMode.OpenOrCreate : FileMode.Create,
            FileAccess.Write);

        // Continue writing where the previous run stopped when resuming
        if (_state.TransferredBytes > 0)
        {
            // Example: with 10485760 bytes saved, writing resumes at that offset, which matches
            // the Range request the HTTP response answered.
            sftpStream.Seek(_state.TransferredBytes, SeekOrigin.Begin);
        }

        int bytesRead;
        while ((bytesRead = await httpStream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Move blocking I/O to background thread
            await Task.Run(() => sftpStream.Write(buffer, 0, bytesRead), cancellationToken);

            // As in CopyWithProgressAsync, the counter advances only after the chunk has been
            // written.
            _state.TransferredBytes += bytesRead;
            _state.LastUpdatedAt = DateTime.UtcNow;

            // Throttled progress updates
            var now = DateTime.UtcNow;
            if ((now - lastProgressUpdate).TotalMilliseconds >= ProgressUpdateIntervalMs)
            {
                UpdateProgress(_state.ProgressPercentage, _state.ProgressDisplay);
                lastProgressUpdate = now;
            }

            // Periodic checkpointing
            if ((now - lastCheckpoint).TotalSeconds >= StateCheckpointIntervalSeconds)
            {
                await CheckpointAsync();
                lastCheckpoint = now;
            }
        }

        await CheckpointAsync();
    }

    private async Task EnsureRemoteDirectoryExistsAsync(SftpClient sftpClient, string remotePath)
    {
        // Normalize path first
        var normalizedPath = NormalizeRemotePath(remotePath);

        // Handle nested directories by creating each level
        var parts = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var currentPath = "";

        foreach (var part in parts)
        {
            // Check absolute path only
            currentPath = string.IsNullOrEmpty(currentPath) ? $"/{part}" : $"{currentPath}/{part}";

            // Wrap in try-catch for permissions
            try
            {
                // Use Task.Run for blocking SSH library calls
                var exists = await Task.Run(() => sftpClient.Exists(currentPath));
                // An existing level is left alone, which makes repeated calls for the same folder
                // cheap and harmless.
                if (!exists)
                {
                    await Task.Run(() => sftpClient.CreateDirectory(currentPath));
                }
            }
            catch (SftpPermissionDeniedException)
            {
                // If we can't read/traverse parent, creating child likely fails anyway
            }
            catch (SftpPathNotFoundException)
            {
                // Parent doesn't exist - create it
                try
                {
                    // Any error from this second attempt is swallowed, so a directory that still
                    // cannot be created only shows up when the file write fails.
                    await Task.Run(() => sftpClient.CreateDirectory(currentPath));
                }
                catch
                {
                    // Ignore - will fail at upload anyway if truly needed
                }
            }
        }
    }

    /// <summary>
    /// Extract parent directory from full path (Path.GetDirectoryName without upward traversal)
    /// </summary>
    private static string GetRemoteDirectory(string remotePath)
    {
        // Normalizing first means backslashes count as separators here too.
        var normalizedPath = NormalizeRemotePath(remotePath);
        var lastSlash = normalizedPath.LastIndexOf('/');
        // Example: "/srv/a_b/x.txt" gives "/srv/a_b"; both "x.txt" and "/x.txt" give "", which
        // tells callers to skip directory creation.
        return lastSlash > 0 ? normalizedPath.Substring(0, lastSlash) : "";
    }

    /// <summary>
    /// Normalize path for cross-platform (replace backslashes, handle spaces)
    /// </summary>
    private static string NormalizeRemotePath(string path)
    {
        // Replace backslashes with forward slashes
        var normalized = path.Replace('\\', '/');

        // Replace spaces with underscores (common SSH/SFTP issue with some clients)
        normalized = normalized.Replace(" ", "_");

        // Backslashes become forward slashes and every space becomes an underscore, so "my
        // dir\f.txt" turns into "my_dir/f.txt".
        return normalized;
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units with one decimal place; for example, 1536 gives "1.5 KB", and
        // 1073741824 gives "1.0 GB".
        return bytes switch
        {
            >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
            >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
            >= 1024 => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }
    #endregion
}
