using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Microsoft.Extensions.Logging;
using Polly;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using CaldaDex.Models.Hosting;

namespace CaldaDex.Services.Ssh;

/// <summary>
/// Service for file operations on instances via SSH
/// </summary>
public class SshFileService
{
    private readonly SshKeyService _sshKeyService;
    private readonly ILogger<SshFileService> _logger;
    private readonly IAsyncPolicy _provisioningRetryPolicy;
    private readonly IAsyncPolicy _quickRetryPolicy;

    public SshFileService(
        SshKeyService sshKeyService, 
        ILogger<SshFileService> logger)
    {
        _sshKeyService = sshKeyService ?? throw new ArgumentNullException(nameof(sshKeyService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Up to 25 attempts with 10s waits, about 240s of waiting in all. Authentication failures
        // are retried here but not under the quick profile.
        _provisioningRetryPolicy = Policy
            .Handle<SshConnectionException>()
            .Or<SshAuthenticationException>()
            .Or<SocketException>()
            .Or<TimeoutException>()
            .WaitAndRetryAsync(
                retryCount: 24,
                sleepDurationProvider: _ => TimeSpan.FromSeconds(10),
                onRetry: (outcome, timespan, retryCount, context) =>
                {
                    _logger.LogWarning(
                        "SSH command attempt {RetryCount} failed (provisioning). Retrying in {Delay}s. Error: {Error}",
                        retryCount, timespan.TotalSeconds, outcome.Message);
                });

        // Up to 3 attempts with 1s waits. Authentication failures are not retried.
        _quickRetryPolicy = Policy
            .Handle<SshConnectionException>()
            .Or<SocketException>()
            .Or<TimeoutException>()
            .WaitAndRetryAsync(
                retryCount: 2,
                sleepDurationProvider: _ => TimeSpan.FromSeconds(1),
                onRetry: (outcome, timespan, retryCount, context) =>
                {
                    _logger.LogWarning(
                        "SSH command attempt {RetryCount} failed (quick). Retrying in {Delay}s. Error: {Error}",
                        retryCount, timespan.TotalSeconds, outcome.Message);
                });
    }

    /// <summary>
    /// Any profile other than Quick uses the provisioning policy.
    /// </summary>
    private IAsyncPolicy PolicyFor(RetryProfile profile) => profile == RetryProfile.Quick ? _quickRetryPolicy : _provisioningRetryPolicy;

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell sees
    /// one literal word. For example it's becomes 'it'\''s'. Null gives '', an empty argument.
    /// </summary>
    private static string ShellQuote(string? value) => "'" + (value ?? "").Replace("'", "'\\''") + "'";

    /// <summary>
    /// Copy a file from local path to remote instance
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="localPath">Local file path</param>
    /// <param name="remotePath">Remote file path on instance</param>
    /// <param name="port">SSH port</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> CopyToInstanceAsync(string instanceId, string hostname, int port, string localPath, string remotePath)
    {
        try
        {
            _logger.LogInformation(
                "Copying file from {LocalPath} to instance {InstanceId}:{RemotePath}",
                localPath, instanceId, remotePath);

            // A missing local file returns false before any connection is made.
            if (!File.Exists(localPath))
            {
                _logger.LogError("Local file not found: {LocalPath}", localPath);
                return false;
            }

            using var scpClient = await _sshKeyService.CreateScpClientAsync(instanceId, hostname, port);
            
            await Task.Run(() =>
            {
                using var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read);
                scpClient.Upload(fileStream, LinuxPath(remotePath));
            });

            _logger.LogInformation(
                "Successfully copied {LocalPath} to instance {InstanceId}:{RemotePath}",
                localPath, instanceId, remotePath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to copy file from {LocalPath} to instance {InstanceId}:{RemotePath}",
                localPath, instanceId, remotePath);
            return false;
        }
    }

    /// <summary>
    /// Maps backslashes to '/' and spaces to '_'. For example "my dir\f.txt" becomes
    /// "my_dir/f.txt", so the remote name can differ from the local one.
    /// </summary>
    private string LinuxPath(string path)
    {
        // Convert Windows path separators to Unix
        path = path.Replace('\\', '/');
        // Replace spaces in the path with underscores
        path = path.Replace(" ", "_");

        return path;
    }

    /// <summary>
    /// Copy a file from remote instance to local path
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="remotePath">Remote file path on instance</param>
    /// <param name="localPath">Local file path</param>
    /// <param name="port">SSH port</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> CopyFromInstanceAsync(string instanceId, string hostname, int port, string remotePath, string localPath)
    {
        try
        {
            _logger.LogInformation(
                "Copying file from instance {InstanceId}:{RemotePath} to {LocalPath}",
                instanceId, remotePath, localPath);

            // Ensure local directory exists
            var localDir = Path.GetDirectoryName(localPath);
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the working directory.
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
            {
                Directory.CreateDirectory(localDir);
            }

            using var scpClient = await _sshKeyService.CreateScpClientAsync(instanceId, hostname, port);
            
            await Task.Run(() =>
            {
                // FileMode.Create truncates an existing local file before the download starts.
                using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
                scpClient.Download(LinuxPath(remotePath), fileStream);
            });

            _logger.LogInformation(
                "Successfully copied instance {InstanceId}:{RemotePath} to {LocalPath}",
                instanceId, remotePath, localPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to copy file from instance {InstanceId}:{RemotePath} to {LocalPath}",
                instanceId, remotePath, localPath);
            return false;
        }
    }

    /// <summary>
    /// Execute a command on the instance via SSH with retry support
    /// Retry logic is applied for connection failures according to the selected retry profile
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="command">Command to execute</param>
    /// <param name="port">Port number</param>
    /// <param name="timeout">Optional command execution timeout (defaults to 60 seconds)</param>
    /// <returns>Tuple with success status, stdout, and stderr</returns>
    public async Task<(bool Success, string Output, string ErrorOutput)> ExecuteCommandAsync(
        string instanceId,
        string hostname,
        string command,
        int port,
        TimeSpan? timeout = null,
        RetryProfile retryProfile = RetryProfile.Provisioning)
    {
        try
        {
            _logger.LogDebug("Executing command '{Command}' on instance {InstanceId}", command, instanceId);

            // Retries happen only when an exception escapes this lambda. The inner catch turns
            // command failures into a result tuple, so in practice only errors from creating the
            // client are retried. Timeouts and non-zero exits are returned once, without a retry.
            var result = await PolicyFor(retryProfile).ExecuteAsync(async () =>
            {
                using var sshClient = await _sshKeyService.CreateSshClientAsync(instanceId, hostname, port);
                // With no timeout given, the wait is 60 seconds per attempt.
                var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(60);

                return await Task.Run(() =>
                {
                    using var sshCommand = sshClient.CreateCommand(command);
                    try
                    {
                        var asyncResult = sshCommand.BeginExecute();
                        // On timeout this returns without EndExecute. The command and client are
                        // disposed as the scopes exit.
                        var completed = asyncResult.AsyncWaitHandle.WaitOne(effectiveTimeout);
                        if (!completed)
                        {
                            _logger.LogWarning(
                                "Command timed out after {Timeout} on instance {InstanceId}",
                                effectiveTimeout, instanceId);
                            return (false, "", "Command execution timed out");
                        }
                        sshCommand.EndExecute(asyncResult);

                        var output = sshCommand.Result ?? "";
                        var errorOutput = sshCommand.Error ?? "";
                        // Success means exit status 0 only. Stderr output alone does not mark a
                        // failure.
                        var success = sshCommand.ExitStatus == 0;

                        _logger.LogDebug(
                            "Command completed on instance {InstanceId}. Exit status: {ExitStatus}, Output length: {OutputLength}",
                            instanceId, sshCommand.ExitStatus, output.Length);

                        return (success, output, errorOutput);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Exception during command execution on instance {InstanceId}",
                            instanceId);
                        return (false, "", ex.Message);
                    }
                });
            });

            if (result.Item1)
            {
                _logger.LogDebug(
                    "Command executed successfully on instance {InstanceId}",
                    instanceId);
            }
            else
            {
                _logger.LogWarning(
                    "Command failed on instance {InstanceId}: {Error}",
                    instanceId, result.Item3);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to execute command '{Command}' on instance {InstanceId} after all retry attempts",
                command, instanceId);
            // Reached when the retry policy gives up or a non-retried exception escapes. The
            // failure is reported in the tuple rather than thrown.
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Create a directory on the instance
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="directoryPath">Directory path to create</param>
    /// <param name="port">SSH port</param>
    /// <returns>True if successful</returns>
    public async Task<bool> CreateDirectoryAsync(string instanceId, string hostname, string directoryPath, int port)
    {
        try
        {
            _logger.LogDebug(
                "Creating directory {DirectoryPath} on instance {InstanceId}",
                directoryPath, instanceId);

            var linuxPath = LinuxPath(directoryPath);
            // The mode applies only to a directory that mkdir creates. The path is shell-quoted
            // after LinuxPath mapping.
            var (success, _, error) = await ExecuteCommandAsync(
                instanceId, hostname, $"mkdir -p -m 755 {ShellQuote(linuxPath)}", port);

            if (!success)
            {
                _logger.LogError(
                    "Failed to create directory {DirectoryPath} on instance {InstanceId}: {Error}",
                    directoryPath, instanceId, error);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Exception creating directory {DirectoryPath} on instance {InstanceId}",
                directoryPath, instanceId);
            return false;
        }
    }

    /// <summary>
    /// Check if a file exists on the instance
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="filePath">File path to check</param>
    /// <param name="port">SSH port</param>
    /// <returns>True if file exists</returns>
    public async Task<bool> FileExistsAsync(string instanceId, string hostname, string filePath, int port)
    {
        try
        {
            // The result is the exit status of test -f, so a connection or command failure also
            // reads as "does not exist".
            var (success, _, _) = await ExecuteCommandAsync(
                instanceId, hostname, $"test -f {ShellQuote(LinuxPath(filePath))}", port);

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Exception checking if file exists {FilePath} on instance {InstanceId}",
                filePath, instanceId);
            return false;
        }
    }

    /// <summary>
    /// Read file content from instance with retry logic for transient connection failures
    /// Retry logic is applied for connection failures according to the selected retry profile
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="remotePath">Remote file path on instance</param>
    /// <param name="port">SSH port</param>
    /// <returns>File content if successful, null otherwise</returns>
    public async Task<string?> ReadFileContentAsync(string instanceId, string hostname, string remotePath, int port, RetryProfile retryProfile = RetryProfile.Provisioning)
    {
        try
        {
            _logger.LogDebug(
                "Reading file content from instance {InstanceId}:{RemotePath}",
                instanceId, remotePath);

            var content = await PolicyFor(retryProfile).ExecuteAsync(async () =>
            {
                using var sftpClient = await _sshKeyService.CreateSftpClientAsync(instanceId, hostname, port);
                
                if (!await Task.Run(() => sftpClient.Exists(LinuxPath(remotePath))))
                {
                    _logger.LogDebug(
                        "File {RemotePath} does not exist on instance {InstanceId}",
                        remotePath, instanceId);
                    // Null here means the file is absent. Null is also returned after a failure,
                    // so callers cannot tell the two apart.
                    return null;
                }

                return await Task.Run(() =>
                {
                    using var memoryStream = new MemoryStream();
                    sftpClient.DownloadFile(LinuxPath(remotePath), memoryStream);
                    // The stream must be rewound before reading, or ReadToEnd would return an
                    // empty string.
                    memoryStream.Position = 0;
                    
                    // Decoded as UTF-8. A byte order mark, if present, is consumed by the reader.
                    using var reader = new StreamReader(memoryStream, Encoding.UTF8);
                    return reader.ReadToEnd();
                });
            });

            if (content != null)
            {
                _logger.LogDebug(
                    "Successfully read {ByteCount} bytes from instance {InstanceId}:{RemotePath}",
                    content.Length, instanceId, remotePath);
            }

            return content;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to read file content from instance {InstanceId}:{RemotePath} after all retry attempts",
                instanceId, remotePath);
            return null;
        }
    }

    /// <summary>
    /// Write content directly to a file on the instance from an in-memory string
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="remotePath">Remote file path on instance</param>
    /// <param name="content">Content to write to file</param>
    /// <param name="port">SSH port</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> WriteFileContentAsync(string instanceId, string hostname, int port, string remotePath, string content)
    {
        try
        {
            _logger.LogDebug(
                "Writing file content to instance {InstanceId}:{RemotePath}",
                instanceId, remotePath);

            // Writes always use the provisioning policy, whatever profile the reads use.
            await _provisioningRetryPolicy.ExecuteAsync(async () =>
            {
                using var sftpClient = await _sshKeyService.CreateSftpClientAsync(instanceId, hostname, port);
                await Task.Run(() =>
                {
                    // GetBytes emits no byte order mark, so the file holds only the encoded text.
                    var contentBytes = Encoding.UTF8.GetBytes(content);
                    using var memoryStream = new MemoryStream(contentBytes);
                    sftpClient.UploadFile(memoryStream, LinuxPath(remotePath));
                });
            });

            _logger.LogDebug(
                "Successfully wrote {ByteCount} bytes to instance {InstanceId}:{RemotePath}",
                content.Length, instanceId, remotePath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to write file content to instance {InstanceId}:{RemotePath} after all retry attempts",
                instanceId, remotePath);
            return false;
        }
    }

    /// <summary>
    /// Write binary content directly to a file on the instance from an in-memory byte array
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="remotePath">Remote file path on instance</param>
    /// <param name="bytes">Binary content to write to file</param>
    /// <param name="port">SSH port</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> WriteFileBytesAsync(string instanceId, string hostname, int port, string remotePath, byte[] bytes)
    {
        try
        {
            _logger.LogDebug(
                "Writing {ByteCount} bytes to instance {InstanceId}:{RemotePath}",
                bytes.Length, instanceId, remotePath);

            await _provisioningRetryPolicy.ExecuteAsync(async () =>
            {
                using var sftpClient = await _sshKeyService.CreateSftpClientAsync(instanceId, hostname, port);
                await Task.Run(() =>
                {
                    using var memoryStream = new MemoryStream(bytes);
                    sftpClient.UploadFile(memoryStream, LinuxPath(remotePath));
                });
            });

            _logger.LogDebug(
                "Successfully wrote {ByteCount} bytes to instance {InstanceId}:{RemotePath}",
                bytes.Length, instanceId, remotePath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to write binary file content to instance {InstanceId}:{RemotePath} after all retry attempts",
                instanceId, remotePath);
            return false;
        }
    }

    /// <summary>
    /// Copy a folder recursively from local path to remote instance
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Instance hostname</param>
    /// <param name="localFolderPath">Local folder path</param>
    /// <param name="remoteFolderPath">Remote folder path on instance</param>
    /// <param name="port">SSH port</param>
    /// <param name="progress">Optional progress reporting (0-100)</param>
    /// <returns>True if successful, false otherwise</returns>
    public async Task<bool> CopyFolderToInstanceAsync(
        string instanceId,
        string hostname,
        int port,
        string localFolderPath,
        string remoteFolderPath,
        IProgress<double>? progress = null)
    {
        try
        {
            _logger.LogInformation(
                "Copying folder from {LocalPath} to instance {InstanceId}:{RemotePath}",
                localFolderPath, instanceId, remoteFolderPath);

            if (!Directory.Exists(localFolderPath))
            {
                _logger.LogError("Local folder not found: {LocalPath}", localFolderPath);
                return false;
            }

            // Get all files recursively
            var files = Directory.GetFiles(localFolderPath, "*", SearchOption.AllDirectories);
            var totalFiles = files.Length;
            var copiedFiles = 0;

            // An empty folder counts as success and reports 100% without opening a connection.
            if (totalFiles == 0)
            {
                _logger.LogWarning("No files to upload in folder {LocalPath}", localFolderPath);
                progress?.Report(100);
                return true;
            }

            // Create SFTP client for efficient folder upload
            using var sftpClient = await _sshKeyService.CreateSftpClientAsync(instanceId, hostname, port);

            // Collect all directories that need to be created, sorted by depth (shortest first)
            // so that parent directories are created before children
            var allDirectories = files
                .Select(f => Path.GetDirectoryName(LinuxPath($"{remoteFolderPath}/{Path.GetRelativePath(localFolderPath, f)}"))?.Replace('\\', '/'))
                .Where(d => !string.IsNullOrEmpty(d))
                .Select(d => d!)
                .Distinct()
                .OrderBy(d => d.Length)
                .ToList();
            
            // Add the root remote path
            allDirectories.Insert(0, LinuxPath(remoteFolderPath));

            // Ensure all remote directories exist
            foreach (var dir in allDirectories.Distinct())
            {
                // The root was inserted first, and Distinct drops it if it also appears later.
                await EnsureRemoteDirectoryExistsAsync(sftpClient, dir);
            }

            // Upload files
            foreach (var localFile in files)
            {
                var relativePath = Path.GetRelativePath(localFolderPath, localFile);
                var remoteFilePath = LinuxPath($"{remoteFolderPath}/{relativePath}");

                // Upload file using SFTP
                await Task.Run(() =>
                {
                    using var fileStream = File.OpenRead(localFile);
                    sftpClient.UploadFile(fileStream, remoteFilePath);
                });

                copiedFiles++;
                // For example, 3 of 8 files gives 37.5.
                var uploadProgress = (copiedFiles * 100.0) / totalFiles;
                progress?.Report(uploadProgress);

                _logger.LogDebug("Uploaded {FileName} ({Progress:F1}%)", Path.GetFileName(localFile), uploadProgress);
            }

            _logger.LogInformation(
                "Successfully copied {FileCount} files to instance {InstanceId}:{RemotePath}",
                totalFiles, instanceId, remoteFolderPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to copy folder from {LocalPath} to instance {InstanceId}:{RemotePath}",
                localFolderPath, instanceId, remoteFolderPath);
            return false;
        }
    }

    /// <summary>
    /// Installs an ephemeral session key into root's authorized_keys and starts a 3600s timeout
    /// to remove the key. Verifies key installation by attempting a test SSH connection.
    /// </summary>
    /// <param name="instanceId">Instance ID</param>
    /// <param name="hostname">Node hostname or IP</param>
    /// <param name="port">SSH port</param>
    /// <param name="sessionId">Unique session identifier</param>
    /// <param name="ephemeralPublicKey">Ephemeral public key in OpenSSH authorized_keys format</param>
    /// <param name="ephemeralPrivateKeyPem">Matching ephemeral private key in OpenSSH PEM format</param>
    /// <returns>Task</returns>
    public async Task InstallEphemeralSessionAsync(
        string instanceId,
        string hostname,
        int port,
        string sessionId,
        string ephemeralPublicKey,
        string ephemeralPrivateKeyPem)
    {
        _logger.LogInformation(
            "Installing ephemeral SSH session {SessionId} on instance {InstanceId}",
            sessionId, instanceId);

        // Step 1: Install key into authorized_keys
        // Use printf to preserve the trailing newline (command strings are trimmed)
        var installCmd = "mkdir -p ~/.ssh && " +
                        "grep -v 'brilevo-ephemeral-' ~/.ssh/authorized_keys > ~/.ssh/authorized_keys.tmp && " +
                        "mv ~/.ssh/authorized_keys.tmp ~/.ssh/authorized_keys ; " +
                        $"printf '\\n%s\\n' {ShellQuote(ephemeralPublicKey)} >> ~/.ssh/authorized_keys && " +
                        "chmod 600 ~/.ssh/authorized_keys";
        // Unlike the other methods, failures here throw instead of returning false.
        var (installOk, _, installErr) = await ExecuteCommandAsync(instanceId, hostname, installCmd, port);
        if (!installOk)
            throw new InvalidOperationException($"Failed to install ephemeral key: {installErr}");

        // Log authorized_keys content for diagnostics
        var (catOk, catOutput, _) = await ExecuteCommandAsync(instanceId, hostname, "cat ~/.ssh/authorized_keys", port);
        if (catOk)
            _logger.LogInformation("authorized_keys after install:\n{Content}", catOutput);

        // Step 2: Verify by attempting a test SSH connection with the ephemeral key using SSH.NET directly
        _logger.LogInformation("Verifying ephemeral key via SSH.NET test connection...");
        // The key is tested with a fresh root login that has a 30s connect timeout, independent of
        // the key service.
        var privateKeyFile = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(ephemeralPrivateKeyPem)));
        var connectionInfo = new ConnectionInfo(
            hostname, port, "root",
            new PrivateKeyAuthenticationMethod("root", privateKeyFile))
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        using (var testClient = new SshClient(connectionInfo))
        {
            // Connect throws on failure, and that exception reaches the caller. The IsConnected
            // check is a second guard.
            await Task.Run(() => testClient.Connect());
            if (!testClient.IsConnected)
                throw new InvalidOperationException("Ephemeral key verification failed: could not connect");

            _logger.LogInformation("Ephemeral key verification succeeded for session {SessionId}", sessionId);
            testClient.Disconnect();

            // Step 3: Start background timeout cleanup
            var safeSessionId = Regex.Replace(sessionId ?? "", "[^A-Za-z0-9_.-]", "");
            // nohup with a trailing '&' and discarded output lets this command return at once,
            // while the removal runs on the instance 3600 seconds later.
            var timeoutCmd =
                $"nohup bash -c 'sleep 3600 && grep -v \"brilevo-ephemeral-{safeSessionId}\" ~/.ssh/authorized_keys > ~/.ssh/authorized_keys.tmp && mv ~/.ssh/authorized_keys.tmp ~/.ssh/authorized_keys' >/dev/null 2>&1 &";
            var (timeoutOk, _, timeoutErr) = await ExecuteCommandAsync(instanceId, hostname, timeoutCmd, port);
            // A failed cleanup start is only logged, and the installed key then stays in
            // authorized_keys.
            if (!timeoutOk)
                _logger.LogWarning("Failed to start timeout cleanup: {Error}", timeoutErr);

            _logger.LogInformation(
                "Ephemeral SSH session {SessionId} installed and verified on instance {InstanceId}",
                sessionId, instanceId);
        }
    }

    /// <summary>
    /// Ensure a remote directory exists by creating it if necessary
    /// </summary>
    /// <param name="sftpClient">SFTP client connection</param>
    /// <param name="remotePath">Remote directory path</param>
    private async Task EnsureRemoteDirectoryExistsAsync(SftpClient sftpClient, string remotePath)
    {
        // Paths are always rebuilt from '/', so a relative input such as "opt/x" yields /opt and
        // then /opt/x.
        var normalizedPath = LinuxPath(remotePath);
        var parts = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var currentPath = "";

        foreach (var part in parts)
        {
            currentPath = string.IsNullOrEmpty(currentPath) ? $"/{part}" : $"{currentPath}/{part}";

            try
            {
                // Each prefix is checked and created in turn, so parents exist before their
                // children.
                var exists = await Task.Run(() => sftpClient.Exists(currentPath));
                if (!exists)
                {
                    await Task.Run(() => sftpClient.CreateDirectory(currentPath));
                }
            }
            catch (SftpPermissionDeniedException)
            {
                // Directory might already exist, continue
            }
            catch (SftpPathNotFoundException)
            {
                // Try to create it
                try
                {
                    await Task.Run(() => sftpClient.CreateDirectory(currentPath));
                }
                catch
                {
                    // Ignore if it already exists
                }
            }
        }
    }
}
