using CaldaDex.Models.Hosting;
using CaldaDex.Services.Ssh;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Hosts.Vast;

/// <summary>
/// File and shell access to Vast.ai instances: every call goes over SSH to the instance's SSH host
/// and port (22 when none is known) with the key kept for the instance.
/// </summary>
public class VastAiHostingFileService : IHostFileService
{
    private readonly SshFileService _sshFileService;
    private readonly ILogger<VastAiHostingFileService>? _logger;

    public VastAiHostingFileService(SshFileService sshFileService, ILogger<VastAiHostingFileService>? logger = null)
    {
        _sshFileService = sshFileService ?? throw new ArgumentNullException(nameof(sshFileService));
        _logger = logger;
    }

    private static int PortOf(Instance instance) => instance.SshPort ?? 22;

    public async Task<bool> CreateDirectoriesAsync(Instance instance, Dictionary<string, string> standardPaths)
    {
        foreach (var path in standardPaths.Values)
        {
            if (!await CreateDirectoryAsync(instance, path))
            {
                _logger?.LogWarning("Failed to create directory {Path} on instance {InstanceId}", path, instance.Id);
                return false;
            }
        }
        return true;
    }

    public Task<bool> CreateDirectoryAsync(Instance instance, string directoryPath)
        => _sshFileService.CreateDirectoryAsync(instance.Id, instance.SshHost!, directoryPath, PortOf(instance));

    public async Task<(bool success, string output, string error)> ExecuteCommandAsync(Instance instance, string command, TimeSpan? timeout = null, RetryProfile retryProfile = RetryProfile.Provisioning)
        => await _sshFileService.ExecuteCommandAsync(instance.Id, instance.SshHost!, command, PortOf(instance), timeout, retryProfile);

    public Task<bool> CopyFromInstanceAsync(Instance instance, string remotePath, string localPath)
        => _sshFileService.CopyFromInstanceAsync(instance.Id, instance.SshHost!, PortOf(instance), remotePath, localPath);

    public Task<bool> CopyToInstanceAsync(Instance instance, string localPath, string remotePath)
        => _sshFileService.CopyToInstanceAsync(instance.Id, instance.SshHost!, PortOf(instance), localPath, remotePath);

    public Task<string?> ReadFileContentAsync(Instance instance, string remotePath, RetryProfile retryProfile = RetryProfile.Provisioning)
        => _sshFileService.ReadFileContentAsync(instance.Id, instance.SshHost!, remotePath, PortOf(instance), retryProfile);

    public Task<bool> WriteFileContentAsync(Instance instance, string remotePath, string content)
        => _sshFileService.WriteFileContentAsync(instance.Id, instance.SshHost!, PortOf(instance), remotePath, content);

    public Task<bool> CopyFolderToInstanceAsync(Instance instance, string localFolderPath, string remoteFolderPath, IProgress<double>? progress = null)
        => _sshFileService.CopyFolderToInstanceAsync(instance.Id, instance.SshHost!, PortOf(instance), localFolderPath, remoteFolderPath, progress);

    /// <summary>
    /// Writes raw bytes (e.g. the instance's PFX certificate) to a file on the instance.
    /// </summary>
    public Task<bool> WriteFileBytesAsync(Instance instance, string remotePath, byte[] bytes)
        => _sshFileService.WriteFileBytesAsync(instance.Id, instance.SshHost!, PortOf(instance), remotePath, bytes);
}
