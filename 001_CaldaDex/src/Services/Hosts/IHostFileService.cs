using CaldaDex.Models.Hosting;

namespace CaldaDex.Services.Hosts;

/// <summary>
/// Host filesystem and shell operations on a rented instance. Copy, read and write calls report
/// failure through a false or null result, so callers should check the result rather than rely on
/// an exception.
/// </summary>
public interface IHostFileService
{
    /// <summary>
    /// Creates multiple directories on the instance based on standard paths.
    /// </summary>
    Task<bool> CreateDirectoriesAsync(Instance instance, Dictionary<string, string> standardPaths);

    /// <summary>
    /// Creates the directory on the host's filesystem.
    /// </summary>
    Task<bool> CreateDirectoryAsync(Instance instance, string directoryPath);

    /// <summary>
    /// Execute a generic command on the host.
    /// </summary>
    Task<(bool success, string output, string error)> ExecuteCommandAsync(Instance instance, string command, TimeSpan? timeout = null, RetryProfile retryProfile = RetryProfile.Provisioning);

    /// <summary>
    /// Copy a file from the instance to local file system.
    /// </summary>
    Task<bool> CopyFromInstanceAsync(Instance instance, string remotePath, string localPath);

    /// <summary>
    /// Copy a file to the instance.
    /// </summary>
    Task<bool> CopyToInstanceAsync(Instance instance, string localPath, string remotePath);

    /// <summary>
    /// Reads the content of a file from the instance.
    /// </summary>
    Task<string?> ReadFileContentAsync(Instance instance, string remotePath, RetryProfile retryProfile = RetryProfile.Provisioning);
    /// <summary>
    /// Writes content to a file on the instance.
    /// </summary>
    Task<bool> WriteFileContentAsync(Instance instance, string remotePath, string content);

    /// <summary>
    /// Copies a folder and its contents to the instance (recursive).
    /// </summary>
    Task<bool> CopyFolderToInstanceAsync(Instance instance, string localFolderPath, string remoteFolderPath, IProgress<double>? progress = null);
}
