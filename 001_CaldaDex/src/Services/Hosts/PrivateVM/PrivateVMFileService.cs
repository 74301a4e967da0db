/*
 * Runs file and command operations inside a Docker container hosted on a private VM, reached over
 * SSH. Most operations build a shell command, wrap it in docker exec through
 * ExecuteDockerCommandAsync, and send it through ExecuteHostSshCommandAsync. That method finds the
 * VM from instance metadata or the instance id, fetches the VM's private key from the provider,
 * opens a new SSH connection for that one command, and returns the exit result, stdout and stderr.
 * File contents travel as base64 text so that arbitrary bytes pass through the shell. Folder
 * copies instead upload over SFTP to a temporary host directory and then run docker cp.
 * SetProvider must be called first; until then, remote calls report failure.
 */
using Microsoft.Extensions.Logging;
using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Hosts;
using Renci.SshNet;

namespace CaldaDex.Services.Hosts.PrivateVM;

/// <summary>
/// File operations for PrivateVM hosting.
/// Uses VM-level SSH to execute docker commands on the containers.
/// </summary>
public class PrivateVMFileService : IHostFileService {
    private readonly ILogger<PrivateVMFileService> _logger;
    /// <summary>
    /// Assigned after construction by SetProvider. While it is null, ExecuteHostSshCommandAsync and
    /// CopyFolderToInstanceAsync return failure instead of throwing, and GetVMEntry returns null.
    /// </summary>
    private PrivateVMHostingProvider? _provider;

    public PrivateVMFileService(ILogger<PrivateVMFileService> logger) {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The provider supplies both the per-VM private keys and the VM list used to resolve an
    /// instance. A later call replaces an earlier one.
    /// </summary>
    internal void SetProvider(PrivateVMHostingProvider provider) {
        _provider = provider;
    }

    /// <summary>
    /// Creates the directories one at a time in dictionary order and stops at the first failure, so
    /// directories created before it stay in place. Only the values are used. An empty dictionary
    /// returns true without any SSH call.
    /// </summary>
    public async Task<bool> CreateDirectoriesAsync(Instance instance, Dictionary<string, string> standardPaths) {
        foreach (var path in standardPaths.Values) {
            var success = await CreateDirectoryAsync(instance, path);
            if (!success) return false;
        }
        return true;
    }

    public async Task<bool> CreateDirectoryAsync(Instance instance, string directoryPath) {
        try {
            _logger.LogDebug("Creating directory {Path} in container for instance {Id}", directoryPath, instance.Id);
            // mkdir -p creates missing parents and also succeeds when the directory already
            // exists. The && runs chmod only if mkdir succeeded. Running as root lets this work
            // where the container's default user lacks rights.
            var (success, _, error) = await ExecuteDockerCommandAsync(instance, $"sh -c 'mkdir -p \"{directoryPath}\" && chmod 777 \"{directoryPath}\"'", asRoot: true);

            if (!success) {
                _logger.LogError("Failed to create directory {Path} in container: {Error}", directoryPath, error);
            }
            return success;
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception creating directory {Path} for instance {Id}", directoryPath, instance.Id);
            return false;
        }
    }

    public async Task<(bool success, string output, string? error)> ExecuteCommandAsync(Instance instance, string command, TimeSpan? timeout = null, RetryProfile retryProfile = RetryProfile.Provisioning) {
        try {
            _logger.LogDebug("Executing command in container for instance {Id}: {Command}", instance.Id, command);
            // Runs as the container's default user, not as root. A null timeout becomes 30 minutes
            // in ExecuteHostSshCommandAsync.
            return await ExecuteDockerCommandAsync(instance, command, asRoot: false, timeout: timeout);
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception executing command for instance {Id}", instance.Id);
            return (false, string.Empty, ex.Message);
        }
    }

    public async Task<bool> CopyFromInstanceAsync(Instance instance, string remotePath, string localPath) {
        try {
            _logger.LogDebug("Copying file from container {Id}:{RemotePath} to {LocalPath}",
                instance.Id, remotePath, localPath);

            // Ensure local directory exists
            var localDir = Path.GetDirectoryName(localPath);
            // GetDirectoryName gives an empty or null result for a bare file name, so in that case
            // nothing is created and the file is written relative to the current directory.
            if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir)) {
                Directory.CreateDirectory(localDir);
            }

            // Read file content as base64 text via docker exec
            var (success, content, error) = await ExecuteDockerCommandAsync(instance, $"base64 \"{remotePath}\"");
            if (!success) {
                _logger.LogError("Failed to read file from container: {Error}", error);
                return false;
            }

            // The decoded bytes replace any existing local file.
            await File.WriteAllBytesAsync(localPath, Convert.FromBase64String(content));
            _logger.LogDebug("Successfully copied from container {Id}:{RemotePath} to {LocalPath}",
                instance.Id, remotePath, localPath);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception copying file from container {Id}:{RemotePath}", instance.Id, remotePath);
            return false;
        }
    }

    public async Task<bool> CopyToInstanceAsync(Instance instance, string localPath, string remotePath) {
        try {
            _logger.LogDebug("Copying file from {LocalPath} to container {Id}:{RemotePath}",
                localPath, instance.Id, remotePath);

            // Checked up front so that a missing file is logged by name, rather than surfacing as
            // an IOException in the catch below.
            if (!File.Exists(localPath)) {
                _logger.LogError("Local file not found: {LocalPath}", localPath);
                return false;
            }

            // The file is read as raw bytes and then sent through the binary base64 path.
            var content = await File.ReadAllBytesAsync(localPath);
            return await WriteFileBytesAsync(instance, remotePath, content);
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception copying file to container {Id}:{RemotePath}", instance.Id, remotePath);
            return false;
        }
    }

    public async Task<string?> ReadFileContentAsync(Instance instance, string remotePath, RetryProfile retryProfile = RetryProfile.Provisioning) {
        try {
            _logger.LogDebug("Reading file from container {Id}:{RemotePath}", instance.Id, remotePath);

            // stdout is returned as received. A non-zero exit, such as from a missing file, is
            // logged only at debug level and turned into null, so callers can treat null as
            // "absent".
            var (success, content, error) = await ExecuteDockerCommandAsync(instance, $"cat \"{remotePath}\"");
            if (!success) {
                _logger.LogDebug("Failed to read file from container (may not exist): {Error}", error);
                return null;
            }

            _logger.LogDebug("Successfully read {ByteCount} bytes from container {Id}:{RemotePath}",
                content.Length, instance.Id, remotePath);
            return content;
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception reading file from container {Id}:{RemotePath}", instance.Id, remotePath);
            return null;
        }
    }

    public async Task<bool> WriteFileContentAsync(Instance instance, string remotePath, string content) {
        try {
            _logger.LogDebug("Writing file to container {Id}:{RemotePath}", instance.Id, remotePath);

            // Base64 encode to avoid shell escaping issues with special characters
            var base64Content = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(content));
            var command = $"sh -c 'echo \"{base64Content}\" | base64 -d > \"{remotePath}\"'";

            var (success, _, error) = await ExecuteDockerCommandAsync(instance, command, asRoot: true);
            if (!success) {
                _logger.LogError("Failed to write file to container: {Error}", error);
                return false;
            }

            _logger.LogDebug("Successfully wrote {ByteCount} bytes to container {Id}:{RemotePath}",
                content.Length, instance.Id, remotePath);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception writing file to container {Id}:{RemotePath}", instance.Id, remotePath);
            return false;
        }
    }

    public async Task<bool> WriteFileBytesAsync(Instance instance, string remotePath, byte[] bytes) {
        try {
            _logger.LogDebug("Writing {ByteCount} bytes to container {Id}:{RemotePath}",
                bytes.Length, instance.Id, remotePath);

            // Base64 encode to avoid shell escaping issues with binary data
            // The bytes are sent in chunks so each command argument stays small; the first chunk
            // creates or truncates the file and later chunks append to it.
            const int chunkSize = 64 * 1024;
            // offset counts the bytes already sent. Each loop pass sends bytes[offset ..
            // offset+length) as one docker exec.
            var offset = 0;
            // A do-while runs at least once, so an empty array still sends one empty chunk, and >
            // creates or truncates the remote file to zero length.
            do {
                // Example: 150,000 bytes give chunks of 65,536, 65,536 and 18,928 bytes, which is
                // three SSH commands. A full chunk becomes 87,384 base64 characters (ceil(65,536 /
                // 3) × 4).
                var length = Math.Min(chunkSize, bytes.Length - offset);
                var base64Content = Convert.ToBase64String(bytes, offset, length);
                // Only the chunk at offset 0 truncates. Later chunks append, so the chunks must be
                // sent in order.
                var redirect = offset == 0 ? ">" : ">>";
                var command = $"sh -c 'echo \"{base64Content}\" | base64 -d {redirect} \"{remotePath}\"'";

                var (success, _, error) = await ExecuteDockerCommandAsync(instance, command, asRoot: true);
                // A failure after the first chunk returns false, and the remote file keeps the
                // chunks that were already written.
                if (!success) {
                    _logger.LogError("Failed to write binary file to container: {Error}", error);
                    return false;
                }
                offset += length;
            } while (offset < bytes.Length);

            _logger.LogDebug("Successfully wrote {ByteCount} bytes to container {Id}:{RemotePath}",
                bytes.Length, instance.Id, remotePath);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception writing binary file to container {Id}:{RemotePath}", instance.Id, remotePath);
            return false;
        }
    }

    public async Task<bool> CopyFolderToInstanceAsync(Instance instance, string localFolderPath, string remoteFolderPath, IProgress<double>? progress = null) {
        try {
            _logger.LogInformation("Copying folder {LocalPath} to container {Id}:{RemotePath}",
                localFolderPath, instance.Id, remoteFolderPath);

            if (!Directory.Exists(localFolderPath)) {
                _logger.LogError("Local folder not found: {LocalPath}", localFolderPath);
                return false;
            }

            // These checks repeat what ExecuteHostSshCommandAsync does, because this method drives
            // SshClient and SftpClient directly rather than going through it.
            if (_provider == null) {
                _logger.LogError("Provider not set");
                return false;
            }

            var vmEntry = GetVMEntry(instance);
            if (vmEntry == null) {
                _logger.LogError("VM entry not found for instance {Id}", instance.Id);
                return false;
            }

            var containerName = GetContainerName(instance);
            if (string.IsNullOrEmpty(containerName)) {
                _logger.LogError("Container name not found for instance {Id}", instance.Id);
                return false;
            }

            // Get SSH private key
            var sshPrivateKey = await _provider.GetSshPrivateKeyAsync(vmEntry.Id);
            if (string.IsNullOrEmpty(sshPrivateKey)) {
                _logger.LogError("SSH key not found for VM {VmId}", vmEntry.Id);
                return false;
            }

            // Create temp directory on host for transfer
            var tempRemotePath = $"/tmp/brilevo_transfer_{Guid.NewGuid():N}";

            // Progress scale: 5 after setup, 5 to 85 across the uploads, 90 after upload, and 100
            // when done.
            progress?.Report(5);

            // Collect all files first
            var files = Directory.GetFiles(localFolderPath, "*", SearchOption.AllDirectories);
            // With zero files the upload loop never runs, so the division below is never reached,
            // and progress goes from 5 straight to 90.
            var totalFiles = files.Length;
            var copiedFiles = 0;

            // One SSH connection is used for the mkdir, docker cp and rm commands. SFTP opens its
            // own connection from the same ConnectionInfo.
            using var client = CreateSshClient(vmEntry.SshHost, vmEntry.SshPort, vmEntry.SshUsername, sshPrivateKey, vmEntry);
            client.Connect();

            // Create temp directory on host
            using (var cmd = client.CreateCommand($"mkdir -p {tempRemotePath}")) {
                // The temporary path is /tmp plus 32 hex digits from Guid format "N", so it has no
                // spaces or quotes and is used unquoted.
                cmd.Execute();
            }

            // Create all directories before uploading
            var directories = files
                .Select(f => Path.GetDirectoryName(tempRemotePath + "/" + Path.GetRelativePath(localFolderPath, f).Replace('\\', '/'))?.Replace('\\', '/'))
                .Where(d => !string.IsNullOrEmpty(d))
                .Distinct()
                .ToList();

            // Each file's relative path (backslashes turned to /) is placed under the temporary
            // path and its parent directory is taken. The second Replace undoes GetDirectoryName's
            // backslashes on Windows. For example, folder C:\src with file C:\src\a\b.txt gives
            // tempPath/a. Distinct drops repeats, and one mkdir -p creates them all before SFTP
            // writes into them. Only files are enumerated, so empty local folders are not
            // recreated.
            if (directories.Count > 0) {
                var mkdirCommand = $"mkdir -p {string.Join(" ", directories.Select(d => $"\"{d}\""))}";
                using (var mkdirCmd = client.CreateCommand(mkdirCommand)) {
                    mkdirCmd.Execute();
                }
            }

            // Create SFTP client for uploads
            using (var sftpClient = new SftpClient(client.ConnectionInfo)) {
                // The SFTP connection is a second connection, held to the same pinned host key.
                sftpClient.HostKeyReceived += (_, e) => e.CanTrust = e.FingerPrintSHA256 == vmEntry.HostKeyFingerprint;
                // The 30-second keep-alive and 1 MiB buffer apply to this SFTP session only. The
                // SSH client sets its own keep-alive in CreateSshClient.
                sftpClient.KeepAliveInterval = TimeSpan.FromSeconds(30);
                sftpClient.BufferSize = 1024 * 1024;
                // This connects after the SshClient above, which fills in HostKeyFingerprint when
                // it was empty. The SFTP handler only compares, so a null pin at this point would
                // reject every key.
                sftpClient.Connect();

                // Upload all files via SFTP
                foreach (var localFile in files) {
                    // The path is built the same way as in the directory list above, so each
                    // upload targets a directory that mkdir already created.
                    var relativePath = Path.GetRelativePath(localFolderPath, localFile).Replace('\\', '/');
                    var remoteFilePath = $"{tempRemotePath}/{relativePath}";

                    using var fileStream = File.OpenRead(localFile);
                    sftpClient.UploadFile(fileStream, remoteFilePath);

                    copiedFiles++;
                    // Example: with 4 files, progress is reported as 25, 45, 65 and 85 as each
                    // upload finishes.
                    var uploadProgress = 5 + (copiedFiles * 80.0 / totalFiles);
                    progress?.Report(uploadProgress);
                }

                sftpClient.Disconnect();
            }

            progress?.Report(90);

            // Copy to container using docker cp on the host
            using (var cmd = client.CreateCommand($"docker cp {tempRemotePath}/. {containerName}:{remoteFolderPath}")) {
                // Copying tempPath/. copies the contents of the temporary directory into
                // remoteFolderPath, not the directory itself. The 5-minute limit applies to this
                // command alone.
                cmd.CommandTimeout = TimeSpan.FromMinutes(5);
                cmd.Execute();
                if (cmd.ExitStatus != 0) {
                    _logger.LogError("docker cp failed: {Error}", cmd.Error);
                    return false;
                }
            }

            // Cleanup temp directory
            using (var cmd = client.CreateCommand($"rm -rf {tempRemotePath}")) {
                // Runs after a successful docker cp, when the container already holds the data.
                cmd.Execute();
            }

            progress?.Report(100);

            _logger.LogInformation("Successfully copied folder to container {Id}:{RemotePath}",
                instance.Id, remoteFolderPath);
            return true;
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception copying folder to container {Id}:{RemotePath}",
                instance.Id, remoteFolderPath);
            return false;
        }
    }

    /// <summary>
    /// Helper to execute docker exec command on the container.
    /// Uses VM-level SSH to execute the command on the host, which then runs docker exec.
    /// </summary>
    private async Task<(bool success, string output, string? error)> ExecuteDockerCommandAsync(Instance instance, string command, bool asRoot = false, TimeSpan? timeout = null) {
        // The container name is resolved first, so an instance without one fails before any key
        // lookup or connection.
        var containerName = GetContainerName(instance);
        if (string.IsNullOrEmpty(containerName)) {
            return (false, string.Empty, "Container name not found in instance metadata");
        }

        // The trailing space in "-u root " keeps the flag apart from the container name. An empty
        // flag leaves docker's default user in effect.
        var userFlag = asRoot ? "-u root " : "";
        // The command runs through sh -c inside the container (as Docker's exec does), so
        // operators like && and > apply there, not on the host.
        var dockerCommand = $"docker exec {userFlag}{containerName} sh -c '{command.Replace("'", "'\\''")}'";

        // Each ' in command becomes '\'' (close the quote, escaped quote, reopen), so the
        // container's sh receives the command unchanged. For example, echo 'a' is sent as sh -c
        // 'echo '\''a'\'''.
        return await ExecuteHostSshCommandAsync(instance, dockerCommand, timeout);
    }

    /// <summary>
    /// Execute a command on the VM host via SSH (not via docker exec).
    /// This is a higher-level method that can be used by other provider components.
    /// </summary>
    internal async Task<(bool success, string output, string? error)> ExecuteHostSshCommandAsync(Instance instance, string command, TimeSpan? timeout = null) {
        // These checks return failure tuples instead of throwing, matching the catch below.
        if (_provider == null) {
            return (false, string.Empty, "Provider not set");
        }

        var vmEntry = GetVMEntry(instance);
        if (vmEntry == null) {
            return (false, string.Empty, "VM entry not found in instance metadata");
        }

        // The key is looked up again on every call, and every call opens and closes its own SSH
        // connection.
        var sshPrivateKey = await _provider.GetSshPrivateKeyAsync(vmEntry.Id);
        if (string.IsNullOrEmpty(sshPrivateKey)) {
            return (false, string.Empty, $"SSH key not found for VM {vmEntry.Id}");
        }

        try {
            _logger.LogDebug("Executing host SSH command on {Host}: {Command}", vmEntry.SshHost, command);

            // Connect throws on network, authentication or host-key trust failure, and the catch
            // below turns that into a failure tuple carrying the exception message.
            using var client = CreateSshClient(vmEntry.SshHost, vmEntry.SshPort, vmEntry.SshUsername, sshPrivateKey, vmEntry);
            client.Connect();

            // Run SSH command on a background thread to prevent UI blocking
            // Renci.SshNet.SshCommand.Execute() is synchronous and will block the calling thread
            var result = await Task.Run(() => {
                using var cmd = client.CreateCommand(command);
                // A null timeout means 30 minutes, which is also the connection timeout set in
                // CreateSshClient.
                cmd.CommandTimeout = timeout ?? TimeSpan.FromMinutes(30);
                cmd.Execute();

                // Success means exit status 0 only. Null stdout or stderr become empty strings, so
                // callers always get non-null output.
                return (
                    success: cmd.ExitStatus == 0,
                    output: cmd.Result ?? "",
                    error: cmd.Error ?? ""
                );
            });

            if (result.success) {
                _logger.LogDebug("Command executed successfully on {Host}", vmEntry.SshHost);
            } else {
                _logger.LogWarning("Command failed on {Host}: {Error}", vmEntry.SshHost, result.error);
            }

            return result;
        } catch (Exception ex) {
            _logger.LogError(ex, "Exception executing SSH command on {Host}", vmEntry.SshHost);
            return (false, string.Empty, ex.Message);
        }
    }

    private static string? GetContainerName(Instance instance) {
        // Metadata wins when the key is present. A present key with a null value returns null
        // rather than falling back to the id.
        if (instance.Metadata.TryGetValue("container_name", out var containerName)) {
            return containerName?.ToString();
        }

        // Fallback: extract from Id (privatevm_{vmId}_{containerName}, vmId being privatevm_{guid})
        var parts = instance.Id.Split('_', 4);
        if (parts.Length >= 4 && parts[0] == "privatevm") {
            return parts[3];
        }

        // Ids that do not start with privatevm or have fewer than four parts yield null, and
        // callers report "Container name not found".
        return null;
    }

    private PrivateVMEntry? GetVMEntry(Instance instance) {
        string? vmId = null;
        // Metadata is preferred. The id fallback below runs when the key is missing or its value
        // is null or empty.
        if (instance.Metadata.TryGetValue("private_vm_id", out var vmIdObj)) {
            vmId = vmIdObj?.ToString();
        }

        if (string.IsNullOrEmpty(vmId)) {
            var parts = instance.Id.Split('_', 4);
            if (parts.Length >= 4 && parts[0] == "privatevm") {
                // VM ids are compared in their full "privatevm_{guid}" form when the list is
                // searched.
                vmId = parts[1] + "_" + parts[2];
            }
        }

        if (string.IsNullOrEmpty(vmId) || _provider == null) {
            return null;
        }

        // Waits synchronously for the provider's full VM list on each lookup, then takes the first
        // entry with a matching id, or null if none matches.
        var vms = _provider.ListVMsAsync().GetAwaiter().GetResult();
        return vms.FirstOrDefault(vm => vm.Id == vmId);
    }

    private static SshClient CreateSshClient(string hostname, int port, string username, string sshPrivateKey, PrivateVMEntry vmEntry) {
        // The key text is turned into a stream because PrivateKeyFile reads from a stream. The
        // stream is disposed when this method returns, after the key has been parsed.
        var keyBytes = System.Text.Encoding.UTF8.GetBytes(sshPrivateKey);
        using var keyStream = new MemoryStream(keyBytes);
        var privateKey = new PrivateKeyFile(keyStream);

        // The 30-minute timeout covers connection setup. Command timeouts are set separately on
        // each SshCommand.
        var connectionInfo = new ConnectionInfo(hostname, port, username,
            new PrivateKeyAuthenticationMethod(username, privateKey)) {
            Timeout = TimeSpan.FromMinutes(30)
        };

        // The client is returned unconnected. Callers connect it and dispose it with using.
        var client = new SshClient(connectionInfo);
        client.KeepAliveInterval = TimeSpan.FromSeconds(30);
        // Only the pinned host key is trusted; a VM with no pin yet is pinned by this connection.
        client.HostKeyReceived += (_, e) => e.CanTrust = e.FingerPrintSHA256 == (vmEntry.HostKeyFingerprint ??= e.FingerPrintSHA256);

        return client;
    }
}
