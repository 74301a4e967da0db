using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Library;

/// <summary>
/// Provider for models deployed on running instances.
///
/// Locator format: "instanceId:remotePath" (e.g., "abc123:/root/ComfyUI/models/checkpoints/model.safetensors")
///
/// Models are pushed to running instances from the local library, from
/// HuggingFace, from Civitai or from another running instance.
/// </summary>
public class InstanceModelFileProvider : IModelFileProvider
{
    private readonly IHostingService _hostingService;
    private readonly ISecureStorage _secureStorage;
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILogger<InstanceModelFileProvider> _logger;

    public string ProviderId => "Instance";
    public string ProviderDisplayName => "Instance Models";
    public string ProviderDescription => "Models deployed on running instances. Can pull from or push to instances.";
    public bool RequiresAuthentication => false;

    public InstanceModelFileProvider(
        IHostingService hostingService,
        ISecureStorage secureStorage,
        IAppSettingsService appSettingsService,
        ILogger<InstanceModelFileProvider> logger)
    {
        _hostingService = hostingService ?? throw new ArgumentNullException(nameof(hostingService));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Parses the locator format "instanceId:remotePath" into components.
    /// </summary>
    private (string InstanceId, string RemotePath) ParseLocator(string locator)
    {
        var separatorIndex = locator.IndexOf(':');
        // Rejects a locator with no colon, one starting with a colon (empty instance id) or one
        // ending with a colon (empty path). Only the first colon splits, so a path may contain
        // further colons.
        if (separatorIndex <= 0 || separatorIndex >= locator.Length - 1)
        {
            throw new ArgumentException($"Invalid Instance locator format: '{locator}'. Expected 'instanceId:remotePath'");
        }

        // Everything after the first colon is the remote path, so "abc:/a:b" gives instance "abc"
        // and path "/a:b".
        return (locator[..separatorIndex], (locator[(separatorIndex + 1)..]));
    }

    /// <summary>
    /// Builds a locator from instance ID and remote path.
    /// </summary>
    public static string BuildLocator(string instanceId, string remotePath)
    {
        // Does no escaping, so an instance id containing a colon would not round-trip through
        // ParseLocator.
        return $"{instanceId}:{remotePath}";
    }

    /// <summary>
    /// Quotes a value as a single shell word for use inside a double-quoted "sh -c" argument.
    /// </summary>
    private static string QuoteForShell(string value)
    {
        // Closes the quote, emits an escaped quote, then reopens, because a single-quoted shell
        // word cannot contain a single quote itself.
        var singleQuoted = "'" + value.Replace("'", "'\\''") + "'";
        // Escapes the single-quoted word a second time for the surrounding double quotes, so the
        // outer shell passes backslashes, double quotes, $ and backticks through unchanged and
        // only the inner sh sees the single quotes. Example: a'b becomes 'a'\''b' after the first
        // step and 'a'\\''b' after this one.
        return singleQuoted.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }

    #region Model Registry Operations

    /// <summary>
    /// Instance provider doesn't search for models - it transfers them.
    /// This returns an empty result because models come from local/library.
    /// </summary>
    public Task<ModelSearchResult> SearchModelsAsync(ModelSearchParameters parameters, CancellationToken cancellationToken = default)
    {
        // Instance provider doesn't search - models come through transfer
        return Task.FromResult<ModelSearchResult>(new LocalSearchResult());
    }

    public Task<ModelDetail?> GetModelDetailAsync(string modelId, CancellationToken cancellationToken = default)
    {
        // Instance provider doesn't resolve model IDs - use locator to identify instance + path
        return Task.FromResult<ModelDetail?>(null);
    }

    #endregion

    #region File Operations

    public Task EnsureReadyAsync()
    {
        // Instance provider is always ready - connects per-operation
        return Task.CompletedTask;
    }

    public string GetModelBasePath()
    {
        // Not applicable for instance - path comes from locator
        return string.Empty;
    }

    /// <summary>
    /// Transfers a model TO this provider (PUSH to instance).
    /// destinationLocator is the target instance and remote path.
    /// </summary>
    public async Task<bool> TransferFromAsync(
        MLModel source,
        string destinationLocator,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var (instanceId, remotePath) = ParseLocator(destinationLocator);
        _logger.LogInformation("TransferFromAsync: source={SourceProvider}:{SourceLocator} -> Instance:{InstanceId}:{RemotePath}",
            source.ProviderId, source.ProviderModelLocator, instanceId, remotePath);

        // Find the target instance
        var instance = _hostingService.Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance == null)
        {
            _logger.LogError("Target instance {InstanceId} not found", instanceId);
            return false;
        }

        // An instance without an SSH host cannot be reached, so this fails early before any
        // provider-specific work starts.
        if (string.IsNullOrEmpty(instance.SshHost))
        {
            _logger.LogError("Target instance {InstanceId} has no SSH host", instanceId);
            return false;
        }

        var fileService = instance.HostingProvider?.FileService;
        if (fileService == null)
        {
            _logger.LogError("Target instance {InstanceId} has no FileService configured", instanceId);
            return false;
        }

        // Determine transfer method based on source provider
        return source.ProviderId switch
        {
            "Local" => await TransferFromLocalAsync(source, instance, fileService, remotePath, progress, cancellationToken),
            "HuggingFace" => await TransferFromHuggingFaceAsync(source, instance, fileService, remotePath, progress, cancellationToken),
            "Civitai" => await TransferFromCivitaiAsync(source, instance, fileService, remotePath, progress, cancellationToken),
            "Instance" => await TransferFromInstanceAsync(source, instance, fileService, remotePath, progress, cancellationToken),
            _ => throw new NotSupportedException($"Transfer from provider '{source.ProviderId}' to Instance is not supported")
        };
    }

    /// <summary>
    /// Transfers from Local provider - simple SFTP copy.
    /// </summary>
    private async Task<bool> TransferFromLocalAsync(
        MLModel source,
        Instance instance,
        IHostFileService fileService,
        string remotePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var sourcePath = source.FolderPath;
            _logger.LogInformation("SFTP push: {SourcePath} -> {InstanceId}:{RemotePath}",
                sourcePath, instance.Id, remotePath);

            // Ensure remote directory exists
            var remoteDir = Path.GetDirectoryName(remotePath)?.Replace('\\', '/');
            if (!string.IsNullOrEmpty(remoteDir))
            {
                await fileService.CreateDirectoryAsync(instance, remoteDir);
            }

            // The source may be a folder or a single file. A folder is copied with its progress
            // reporting; a single file copy reports only when finished.
            if (Directory.Exists(sourcePath))
            {
                return await fileService.CopyFolderToInstanceAsync(instance, sourcePath, remotePath, progress);
            }
            else if (File.Exists(sourcePath))
            {
                var result = await fileService.CopyToInstanceAsync(instance, sourcePath, remotePath);
                progress?.Report(100);
                return result;
            }
            else
            {
                _logger.LogError("Source path does not exist: {SourcePath}", sourcePath);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to transfer from local to instance");
            return false;
        }
    }

    /// <summary>
    /// Transfers from HuggingFace using remote download on the instance.
    /// </summary>
    private async Task<bool> TransferFromHuggingFaceAsync(
        MLModel source,
        Instance instance,
        IHostFileService fileService,
        string remotePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var repoId = source.ProviderModelLocator; // e.g., "Qwen/Qwen-Image-Edit-2511"
            _logger.LogInformation("HuggingFace remote pull: {RepoId} -> {InstanceId}:{RemotePath}",
                repoId, instance.Id, remotePath);

            // Sync the HF token onto the instance BEFORE the download. Without
            // a token HF rate-limits / 401s on most repos and the download
            // silently fails or stalls. Logged-in users get this for free.
            var apiToken = await _secureStorage.RetrieveProviderCredentialAsync("HuggingFaceHub");
            // With no stored token the download runs unauthenticated, and any token file already
            // on the instance is left as it is.
            if (!string.IsNullOrEmpty(apiToken))
            {
                // Ensure cache dir exists (HF tools create it on first save
                // but the explicit mkdir avoids any race).
                await fileService.ExecuteCommandAsync(instance, "mkdir -p /root/.cache/huggingface", null, RetryProfile.Provisioning);
                // Write the token to the `token` file that huggingface_hub reads.
                var wrote = await fileService.WriteFileContentAsync(instance, "/root/.cache/huggingface/token", apiToken);
                // A failed token write does not abort the transfer; the download is still tried
                // without authentication.
                if (!wrote)
                {
                    // Without the token the download may hit HF rate limits
                    // and stall silently; surface it loudly so the user can
                    // see why a previously-working transfer stopped.
                    _logger.LogError("Failed to write HF token file to {InstanceId}:{TokenPath} — falling back to unauthenticated request, downloads may rate-limit or stall.",
                        instance.Id, "/root/.cache/huggingface/token");
                }
                else
                {
                    // Restricts the token file to its owner. This runs only when the write
                    // succeeded, so chmod never targets a missing file.
                    await fileService.ExecuteCommandAsync(instance, "chmod 600 /root/.cache/huggingface/token", null, RetryProfile.Provisioning);
                    _logger.LogDebug("HF token written to instance {InstanceId} ({TokenPath})", instance.Id, "/root/.cache/huggingface/token");
                }
            }

            // Newer huggingface_hub releases rename `huggingface-cli` to `hf`
            // (the legacy entrypoint is removed in ≥1.0). Pick whichever the
            // instance has — preferring `hf`, falling back to the legacy name
            // for installs that haven't upgraded. `command -v` is POSIX-sh;
            // `sh -c "..."` keeps the inner expression isolated from our
            // SSH wrapper so the substitution actually resolves.
            var cliPick = "$(command -v hf || command -v huggingface-cli)";

            string command;
            var includeFlags = string.Empty;
            if (source.SelectedFiles != null && source.SelectedFiles.Count > 0)
            {
                // Each selected file becomes its own --include flag, so only those files are
                // downloaded. With no selection the whole repo is downloaded.
                var escaped = source.SelectedFiles.Select(f => QuoteForShell(f)).Select(f => $"--include {f}");
                includeFlags = " " + string.Join(' ', escaped);
            }
            // The CLI, the repo id, every --include pattern and the target path are each quoted as
            // one shell word, so spaces or shell characters in them cannot split the command or
            // run anything.
            command = $"sh -c \"{cliPick} download {QuoteForShell(repoId)}{includeFlags} --local-dir {QuoteForShell(remotePath)}\"";

            progress?.Report(10);
            // A large repo can take a long time, hence the 30 minute limit. Progress jumps from 10
            // to 100 because the command reports nothing in between.
            var (success, output, error) = await fileService.ExecuteCommandAsync(instance, command, TimeSpan.FromMinutes(30), RetryProfile.Provisioning);

            if (success)
            {
                _logger.LogInformation("HuggingFace download completed on instance {InstanceId}", instance.Id);
                progress?.Report(100);
                return true;
            }
            else
            {
                _logger.LogError("HuggingFace download failed on instance {InstanceId}: {Error}", instance.Id, error);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to transfer from HuggingFace to instance");
            return false;
        }
    }

    /// <summary>
    /// Transfers from Civitai by downloading the model on the instance using wget.
    /// </summary>
    private async Task<bool> TransferFromCivitaiAsync(
        MLModel source,
        Instance instance,
        IHostFileService fileService,
        string remotePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var downloadUrl = source.FolderPath;
            // The URL is taken from FolderPath and must start with "http". Anything else is
            // refused before any command reaches the instance.
            if (string.IsNullOrEmpty(downloadUrl) || !downloadUrl.StartsWith("http"))
            {
                _logger.LogError("Invalid Civitai download URL: {Url}", downloadUrl);
                return false;
            }

            _logger.LogInformation("Civitai remote pull: {Url} -> {InstanceId}:{RemotePath}",
                downloadUrl, instance.Id, remotePath);

            // Get Civitai API key for authenticated download. A missing key leads to the
            // unauthenticated wget form.
            var apiKey = await _secureStorage.RetrieveProviderCredentialAsync("Civitai");

            // Ensure remote directory exists first
            var remoteDir = Path.GetDirectoryName(remotePath)?.Replace('\\', '/');
            if (!string.IsNullOrEmpty(remoteDir))
            {
                await fileService.CreateDirectoryAsync(instance, remoteDir);
            }

            // Build wget command with optional auth header
            string command;
            if (!string.IsNullOrEmpty(apiKey))
            {
                // The whole header, key included, is one quoted word, so a key with spaces or
                // shell characters stays a single --header argument.
                command = $"sh -c \"wget -q --show-progress --header={QuoteForShell("Authorization: Bearer " + apiKey)} -O {QuoteForShell(remotePath)} {QuoteForShell(downloadUrl)}\"";
            }
            else
            {
                command = $"sh -c \"wget -q --show-progress -O {QuoteForShell(remotePath)} {QuoteForShell(downloadUrl)}\"";
            }

            progress?.Report(10);
            var (success, output, error) = await fileService.ExecuteCommandAsync(instance, command, TimeSpan.FromMinutes(30), RetryProfile.Provisioning);

            if (success)
            {
                _logger.LogInformation("Civitai download completed on instance {InstanceId}", instance.Id);
                progress?.Report(100);
                return true;
            }
            else
            {
                _logger.LogError("Civitai download failed on instance {InstanceId}: {Error}", instance.Id, error);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to transfer from Civitai to instance");
            return false;
        }
    }

    /// <summary>
    /// Transfers from another Instance by downloading to temp, then uploading to destination.
    /// This enables instance-to-instance model/LoRA sync.
    /// </summary>
    private async Task<bool> TransferFromInstanceAsync(
        MLModel source,
        Instance destInstance,
        IHostFileService destFileService,
        string remotePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // A bad source locator throws here and is caught by the outer handler, which turns it
            // into false.
            var (sourceInstanceId, sourcePath) = ParseLocator(source.ProviderModelLocator);
            
            // Find source instance
            var sourceInstance = _hostingService.Instances.FirstOrDefault(i => i.Id == sourceInstanceId);
            if (sourceInstance == null)
            {
                _logger.LogError("Source instance {InstanceId} not found", sourceInstanceId);
                return false;
            }

            if (string.IsNullOrEmpty(sourceInstance.SshHost))
            {
                _logger.LogError("Source instance {InstanceId} has no SSH host", sourceInstanceId);
                return false;
            }

            var sourceFileService = sourceInstance.HostingProvider?.FileService;
            if (sourceFileService == null)
            {
                _logger.LogError("Source instance {InstanceId} has no FileService configured", sourceInstanceId);
                return false;
            }

            _logger.LogInformation("Instance-to-instance transfer: {SourceInstance}:{SourcePath} -> {DestInstance}:{DestPath}",
                sourceInstanceId, sourcePath, destInstance.Id, remotePath);

            // Create temp directory for intermediate download
            var tempDir = Path.Combine(Path.GetTempPath(), "BrileVoInstanceTransfer", Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            // The finally block deletes the temp copy on every exit, including early failures and
            // exceptions, so large model files are not left on the local disk.
            try
            {
                progress?.Report(5);

                // Step 1: Download from source instance
                _logger.LogDebug("Downloading from source instance to temp: {TempDir}", tempDir);
                // The file keeps the last segment of the source path, so a folder source lands as
                // a folder inside tempDir and is uploaded as a folder below.
                var tempPath = Path.Combine(tempDir, Path.GetFileName(sourcePath));
                var downloadSuccess = await sourceFileService.CopyFromInstanceAsync(sourceInstance, sourcePath, tempPath);

                if (!downloadSuccess)
                {
                    _logger.LogError("Failed to download from source instance");
                    return false;
                }

                // The download counts for the first half of the progress bar. The folder upload is
                // scaled into the second half, so 0–100 becomes 50–100.
                progress?.Report(50);

                // Step 2: Upload to destination instance
                _logger.LogDebug("Uploading from temp to destination instance");

                // Ensure remote directory exists
                var remoteDir = Path.GetDirectoryName(remotePath)?.Replace('\\', '/');
                if (!string.IsNullOrEmpty(remoteDir))
                {
                    await destFileService.CreateDirectoryAsync(destInstance, remoteDir);
                }

                bool uploadSuccess;
                // The download's result decides the upload method, because the source may have
                // been either a single file or a folder.
                if (Directory.Exists(tempPath))
                {
                    uploadSuccess = await destFileService.CopyFolderToInstanceAsync(
                        destInstance, tempPath, remotePath,
                        new Progress<double>(p => progress?.Report(50 + p / 2)));
                }
                else
                {
                    // A single-file upload gives no progress of its own, so progress stays at 50
                    // until it finishes.
                    uploadSuccess = await destFileService.CopyToInstanceAsync(destInstance, tempPath, remotePath);
                }

                if (uploadSuccess)
                {
                    _logger.LogInformation("Instance-to-instance transfer completed");
                    progress?.Report(100);
                    return true;
                }
                else
                {
                    _logger.LogError("Failed to upload to destination instance");
                    return false;
                }
            }
            finally
            {
                // Cleanup temp directory
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to cleanup temp directory: {TempDir}", tempDir);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to transfer from instance to instance");
            return false;
        }
    }

    #endregion
}
