/*
 * Runs commands and moves files into the Docker containers behind instances. Shell commands go
 * through the Docker API exec endpoint as `sh -c`, and directory creation, reads and base64
 * downloads are built on top of that path. Writes and folder uploads instead go through the
 * `docker` command-line tool's `cp` subcommand, with writes staged in a host temp file first.
 * Every operation first finds the container from the instance's metadata or id. Exec-based calls
 * also need `SetProvider` to have been called first. Failures are logged and returned as false,
 * null or an error tuple instead of being thrown.
 */
using System.Text;
using CaldaDex.Models.Hosting;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Hosts.Docker;

/// <summary>
/// Docker container file operations implementation using Docker.DotNet API and docker cp
/// </summary>
public class DockerFileService : IHostFileService
{
    private readonly ILogger<DockerFileService> _logger;

    /// <summary>
    /// Stays null until `SetProvider` runs, and while it is null every exec-based call returns
    /// "Docker client not available". `docker cp` writes don't use it.
    /// </summary>
    private DockerHostingProvider? _provider;

    public DockerFileService(ILogger<DockerFileService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    internal void SetProvider(DockerHostingProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// Wraps a value in single quotes so the shell treats it as one literal argument
    /// </summary>
    private static string QuoteForShell(string? value)
    {
        // Closes the quote, adds an escaped quote, then reopens it, so `it's` becomes `'it'\''s'`.
        // Null becomes `''`, an empty argument.
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }

    public async Task<bool> CreateDirectoriesAsync(
        Instance instance,
        Dictionary<string, string> standardPaths)
    {
        // Only the dictionary's values are used; the keys are ignored. An empty dictionary returns
        // true. The loop stops at the first failure, and directories created before it stay in
        // place.
        foreach (string path in standardPaths.Values)
        {
            bool success = await CreateDirectoryAsync(instance, path);
            if (!success)
            {
                return false;
            }
        }

        return true;
    }

    public async Task<bool> CreateDirectoryAsync(
        Instance instance,
        string directoryPath)
    {
        try
        {
            _logger.LogDebug(
                "Creating directory {Path} in container for instance {Id}",
                directoryPath,
                instance.Id);

            // Execute mkdir -p in container
            (bool success, _, string error) = await ExecuteCommandAsync(
                instance,
                $"mkdir -p {QuoteForShell(directoryPath)}",
                retryProfile: RetryProfile.Provisioning);

            if (!success)
            {
                _logger.LogError(
                    "Failed to create directory {Path} in container: {Error}",
                    directoryPath,
                    error);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Exception creating directory {Path} for instance {Id}",
                directoryPath,
                instance.Id);
            return false;
        }
    }

    public async Task<(bool success, string output, string error)> ExecuteCommandAsync(
        Instance instance,
        string command,
        TimeSpan? timeout = null,
        RetryProfile retryProfile = RetryProfile.Provisioning)
    {
        // With no timeout given, the limit is 30 seconds. It covers the whole exec: creating it,
        // attaching, reading output and inspecting.
        TimeSpan effectiveTimeout = timeout ?? TimeSpan.FromSeconds(30);

        try
        {
            _logger.LogDebug(
                "Executing command in container for instance {Id}: {Command}",
                instance.Id,
                command);

            // Get container ID from instance metadata
            string? containerId = GetContainerId(instance);
            if (string.IsNullOrEmpty(containerId))
            {
                return (false, string.Empty, "Container ID not found in instance metadata");
            }

            // Create Docker client
            DockerClient? client = _provider != null
                ? await _provider.CreateDockerClientAsync()
                : null;

            if (client == null)
            {
                return (false, string.Empty, "Docker client not available");
            }

            // The client is created fresh on each call and disposed here once the command finishes
            // or fails.
            using (client)
            {
                // Execute command with timeout
                using CancellationTokenSource cts = new(effectiveTimeout);

                ContainerExecCreateResponse execCreateResponse = await client.Exec.ExecCreateContainerAsync(
                    containerId,
                    new ContainerExecCreateParameters
                    {
                        Cmd = ["sh", "-c", command],
                        AttachStdout = true,
                        AttachStderr = true
                    },
                    cts.Token);

                using MultiplexedStream stream = await client.Exec.StartAndAttachContainerExecAsync(
                    execCreateResponse.ID,
                    tty: false,
                    cts.Token);

                (string stdout, string stderr) = await stream.ReadOutputToEndAsync(cts.Token);

                ContainerExecInspectResponse execInspect = await client.Exec.InspectContainerExecAsync(
                    execCreateResponse.ID,
                    cts.Token);

                // Only exit code 0 counts as success. On failure, stdout is still returned along
                // with stderr.
                bool success = execInspect.ExitCode == 0;

                if (success)
                {
                    _logger.LogDebug(
                        "Command executed successfully in container {Id}",
                        instance.Id);
                }
                else
                {
                    _logger.LogWarning(
                        "Command failed in container {Id}: {Error}",
                        instance.Id,
                        stderr);
                }

                return (success, stdout, stderr);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogError("Command execution timed out for instance {Id}", instance.Id);
            return (false, string.Empty, $"Command execution timed out after {effectiveTimeout.TotalSeconds} seconds");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception executing command for instance {Id}", instance.Id);
            return (false, string.Empty, ex.Message);
        }
    }

    public async Task<bool> CopyFromInstanceAsync(
        Instance instance,
        string remotePath,
        string localPath)
    {
        try
        {
            _logger.LogDebug(
                "Copying file from container {Id}:{RemotePath} to {LocalPath}",
                instance.Id,
                remotePath,
                localPath);

            // Ensure local directory exists
            string? localDir = Path.GetDirectoryName(localPath);
            // The local directory is created before the container read is tried, so it stays
            // behind even when that read fails.
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }

            // Read the file content as base64 text by running base64 in the container
            (bool success, string content, string error) = await ExecuteCommandAsync(
                instance,
                $"base64 {QuoteForShell(remotePath)}",
                retryProfile: RetryProfile.Provisioning);

            if (!success)
            {
                _logger.LogError("Failed to read file from container: {Error}", error);
                return false;
            }

            // Write content directly to local file
            await File.WriteAllBytesAsync(localPath, Convert.FromBase64String(content));

            _logger.LogDebug(
                "Successfully copied from container {Id}:{RemotePath} to {LocalPath}",
                instance.Id,
                remotePath,
                localPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Exception copying file from container {Id}:{RemotePath}",
                instance.Id,
                remotePath);
            return false;
        }
    }

    public async Task<bool> CopyToInstanceAsync(
        Instance instance,
        string localPath,
        string remotePath)
    {
        try
        {
            _logger.LogDebug(
                "Copying file from {LocalPath} to container {Id}:{RemotePath}",
                localPath,
                instance.Id,
                remotePath);

            if (!File.Exists(localPath))
            {
                _logger.LogError("Local file not found: {LocalPath}", localPath);
                return false;
            }

            // Read local file content and write directly to container
            byte[] content = await File.ReadAllBytesAsync(localPath);
            return await WriteFileBytesAsync(instance, remotePath, content);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Exception copying file to container {Id}:{RemotePath}",
                instance.Id,
                remotePath);
            return false;
        }
    }

    public async Task<string?> ReadFileContentAsync(
        Instance instance,
        string remotePath,
        RetryProfile retryProfile = RetryProfile.Provisioning)
    {
        try
        {
            _logger.LogDebug(
                "Reading file from container {Id}:{RemotePath}",
                instance.Id,
                remotePath);

            // Execute cat command in container
            (bool success, string content, string error) = await ExecuteCommandAsync(
                instance,
                $"cat {QuoteForShell(remotePath)}",
                retryProfile: retryProfile);

            // A missing file and any other command failure both come back as null, logged only at
            // debug level.
            if (!success)
            {
                _logger.LogDebug(
                    "Failed to read file from container (may not exist): {Error}",
                    error);
                return null;
            }

            _logger.LogDebug(
                "Successfully read {ByteCount} bytes from container {Id}:{RemotePath}",
                content.Length,
                instance.Id,
                remotePath);

            return content;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Exception reading file from container {Id}:{RemotePath}",
                instance.Id,
                remotePath);
            return null;
        }
    }

    public async Task<bool> WriteFileContentAsync(
        Instance instance,
        string remotePath,
        string content)
    {
        try
        {
            _logger.LogDebug(
                "Writing file to container {Id}:{RemotePath}",
                instance.Id,
                remotePath);

            // `Encoding.UTF8.GetBytes` adds no byte-order mark, so the container file holds
            // exactly the encoded characters.
            return await WriteViaTempFileAsync(instance, remotePath, Encoding.UTF8.GetBytes(content));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Exception writing file to container {Id}:{RemotePath}",
                instance.Id,
                remotePath);
            return false;
        }
    }

    public async Task<bool> WriteFileBytesAsync(
        Instance instance,
        string remotePath,
        byte[] bytes)
    {
        try
        {
            _logger.LogDebug(
                "Writing {ByteCount} bytes to container {Id}:{RemotePath}",
                bytes.Length,
                instance.Id,
                remotePath);

            // This shares the temp-file path with text writes. Exceptions thrown there end up in
            // the catch below.
            return await WriteViaTempFileAsync(instance, remotePath, bytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Exception writing binary file to container {Id}:{RemotePath}",
                instance.Id,
                remotePath);
            return false;
        }
    }

    /// <summary>
    /// Writes bytes to a container file via host temp file + docker cp.
    /// This avoids all string escaping issues since the content never passes through a shell command string.
    /// </summary>
    private async Task<bool> WriteViaTempFileAsync(
        Instance instance,
        string remotePath,
        byte[] content)
    {
        // This is checked first so that no temp file is created when there is no container to copy
        // into.
        string? containerId = GetContainerId(instance);
        if (string.IsNullOrEmpty(containerId))
        {
            _logger.LogError(
                "Container ID not found for instance {Id}",
                instance.Id);
            return false;
        }

        // A GUID in "N" format (32 hex digits) keeps concurrent writes from colliding on the same
        // temp file name.
        string tempFile = Path.Combine(Path.GetTempPath(), $"docker_write_{Guid.NewGuid():N}");
        try
        {
            await File.WriteAllBytesAsync(tempFile, content);

            using System.Diagnostics.Process process = new();
            // `ArgumentList` passes each argument to `docker` separately with no shell in between,
            // so paths need no quoting. The destination uses `docker cp`'s `container:path` form.
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "docker",
                ArgumentList = { "cp", tempFile, $"{containerId}:{remotePath}" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process.Start();
            // Stderr is read to the end before waiting for exit, so the error text is available if
            // the exit code is nonzero.
            string error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            if (process.ExitCode != 0)
            {
                _logger.LogError("docker cp failed writing file: {Error}", error);
                return false;
            }

            _logger.LogDebug(
                "Successfully wrote {ByteCount} bytes to container {Id}:{RemotePath}",
                content.Length,
                instance.Id,
                remotePath);

            return true;
        }
        finally
        {
            // The temp file is removed whether the copy succeeds or throws. Delete errors are
            // swallowed so they cannot replace the copy's result or exception.
            try { File.Delete(tempFile); } catch { }
        }
    }

    public async Task<bool> CopyFolderToInstanceAsync(
        Instance instance,
        string localFolderPath,
        string remoteFolderPath,
        IProgress<double>? progress = null)
    {
        try
        {
            _logger.LogInformation(
                "Copying folder {LocalPath} to container {Id}:{RemotePath}",
                localFolderPath,
                instance.Id,
                remoteFolderPath);

            // Validate local folder exists
            if (!Directory.Exists(localFolderPath))
            {
                _logger.LogError("Local folder not found: {LocalPath}", localFolderPath);
                return false;
            }

            // Get container ID
            string? containerId = GetContainerId(instance);
            if (string.IsNullOrEmpty(containerId))
            {
                _logger.LogError("Container ID not found for instance {Id}", instance.Id);
                return false;
            }

            // Create remote parent directory
            await CreateDirectoryAsync(instance, remoteFolderPath);

            // Enumerate all files recursively
            string[] files = Directory.GetFiles(localFolderPath, "*", SearchOption.AllDirectories);
            int totalFiles = files.Length;

            // An empty tree still counts as success and reports 100% progress, so callers waiting
            // on progress see completion.
            if (totalFiles == 0)
            {
                _logger.LogWarning("No files to copy in folder {LocalPath}", localFolderPath);
                progress?.Report(100);
                return true;
            }

            // Trailing separators are trimmed so that joining with "/" gives no doubled slash. For
            // example, "/data/" becomes "/data", and "C:\src\" becomes "C:\src".
            string normalizedLocalPath = localFolderPath.TrimEnd('\\', '/');
            string normalizedRemotePath = remoteFolderPath.TrimEnd('/');

            _logger.LogInformation(
                "Copying {FileCount} files to container {Id}:{RemotePath}",
                totalFiles,
                instance.Id,
                normalizedRemotePath);

            // Copy each file individually using docker cp
            for (int i = 0; i < files.Length; i++)
            {
                string localFile = files[i];
                // For instance, with local root "C:\src", the file "C:\src\a\b.txt" has relative
                // path "a\b.txt" and maps to "/data/a/b.txt" in the container.
                string relativePath = Path.GetRelativePath(normalizedLocalPath, localFile);
                string remoteFilePath = normalizedRemotePath + "/" + relativePath.Replace('\\', '/');

                // Ensure remote subdirectory exists
                string? remoteFileDir = Path.GetDirectoryName(remoteFilePath)?.Replace('\\', '/');
                // Top-level files are skipped here because the root already exists. Files in
                // subdirectories rerun `mkdir -p`, which is harmless when the directory exists.
                if (!string.IsNullOrEmpty(remoteFileDir) && remoteFileDir != normalizedRemotePath)
                {
                    await CreateDirectoryAsync(instance, remoteFileDir);
                }

                // Use docker cp to copy single file
                using System.Diagnostics.Process process = new();
                process.StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "docker",
                    ArgumentList = { "cp", localFile, $"{containerId}:{remoteFilePath}" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                process.Start();
                string error = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                // The first failed copy aborts the loop and returns false. Files copied before it
                // stay in the container.
                if (process.ExitCode != 0)
                {
                    _logger.LogError("docker cp failed for file {File}: {Error}", localFile, error);
                    return false;
                }

                // Update progress
                double progressPercent = ((i + 1) * 100.0) / totalFiles;
                progress?.Report(progressPercent);
                _logger.LogDebug(
                    "Copied file {Index}/{Total}: {FileName} ({Progress:F1}%)",
                    i + 1,
                    totalFiles,
                    Path.GetFileName(localFile),
                    progressPercent);
            }

            _logger.LogInformation(
                "Successfully copied {FileCount} files to container {Id}:{RemotePath}",
                totalFiles,
                instance.Id,
                remoteFolderPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Exception copying folder to container {Id}:{RemotePath}",
                instance.Id,
                remoteFolderPath);
            return false;
        }
    }

    private static string? GetContainerId(Instance instance)
    {
        // Get container ID from instance metadata
        if (instance.Metadata.TryGetValue("container_id", out object? containerIdObj))
        {
            return containerIdObj?.ToString();
        }

        // Fall back to the container name from instance metadata
        if (instance.Metadata.TryGetValue("container_name", out object? containerNameObj))
        {
            return containerNameObj?.ToString();
        }

        // Instance ID format is docker_<containerId>
        if (instance.Id.StartsWith("docker_"))
        {
            // Seven is the length of "docker_", so "docker_abc123" gives "abc123".
            return instance.Id[7..];
        }

        // Null here makes callers report that no container was found.
        return null;
    }
}
