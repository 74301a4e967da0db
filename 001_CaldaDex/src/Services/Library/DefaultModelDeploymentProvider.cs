/*
 * Deploys models to hosted instances and keeps each instance's serving framework in step with what
 * is on disk. It first checks that an instance and its template can take a model. It finds
 * existing models by searching the instance for model-metadata.json files, and it starts a
 * resumable transfer task that calls back into finalization once the files have landed.
 * Finalization and removal both update the serving framework: for TensorFlow Serving they rewrite
 * /config/models.config under a per-instance lock, and for TorchServe they call its management API
 * with curl. All remote work runs through the instance's file service as shell commands or file
 * reads.
 */
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Tasks;
using CaldaDex.Services.Transfer;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CaldaDex.Services.Library;

/// <summary>
/// Default implementation of model deployment provider
/// </summary>
public class DefaultModelDeploymentProvider : IModelDeploymentProvider
{
    /// <summary>
    /// Used only by the deployment task's instance resolver, which looks up the current Instance
    /// object by id when the task resumes.
    /// </summary>
    private readonly IHostingService _hostingService;
    private readonly IBrileVoTemplateService _templateService;
    private readonly ITransferService _transferService;
    private readonly InstanceModelFileProvider _instanceProvider;
    private readonly ILogger<DefaultModelDeploymentProvider> _logger;
    /// <summary>
    /// Used to deserialize model-metadata.json into MLModel; case-insensitive matching lets keys in
    /// either camel or Pascal case bind to the same properties.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    // One lock per instance id around each read-merge-write of /config/models.config. The provider
    // is registered as a singleton, so every deployment in the process shares these locks.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _configLocks = new();

    /// <summary>
    /// The template, transfer and instance-file services throw ArgumentNullException when null,
    /// while the hosting service and logger are stored as given.
    /// </summary>
    public DefaultModelDeploymentProvider(
        IHostingService hostingService,
        IBrileVoTemplateService templateService,
        ITransferService transferService,
        InstanceModelFileProvider instanceProvider,
        ISecureStorage secureStorage,
        ILogger<DefaultModelDeploymentProvider> logger)
    {
        _hostingService = hostingService;
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _transferService = transferService ?? throw new ArgumentNullException(nameof(transferService));
        _instanceProvider = instanceProvider ?? throw new ArgumentNullException(nameof(instanceProvider));
        _logger = logger;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }

    public string Name => "Default Model Deployment Provider";

    

    /// <summary>
    /// Check if this provider can handle the specified instance
    /// </summary>
    public bool SupportsInstance(Instance instance)
    {
        // Check if instance has hosting capability
        if (instance.HostingProvider?.FileService == null)
        {
            // Without a file service nothing on the instance can be searched, read or written, so
            // the instance is rejected before the template is looked at.
            _logger.LogDebug("Instance {InstanceId} not supported: HostingProvider or FileService is null", instance.Id);
            return false;
        }

        // Check template has model deployment capability
        var result = SupportsTemplate(instance.BrileVoTemplate);
        if (!result)
        {
            // The log records each part of the template check separately, so a missing template, a
            // missing config or an Unknown framework can be told apart.
            _logger.LogDebug("Instance {InstanceId} not supported: Template={TemplateName}, ModelDeployConfig={HasConfig}, ServingFramework={Framework}",
                instance.Id,
                instance.BrileVoTemplate?.Name ?? "null",
                instance.BrileVoTemplate?.ModelDeploymentConfiguration != null,
                instance.BrileVoTemplate?.ModelDeploymentConfiguration?.ServingFramework?.Id ?? "null");
        }
        return result;
    }

    /// <summary>
    /// Only a non-null template with a ModelDeploymentConfiguration and a framework other than
    /// Unknown passes. A framework that is neither TensorFlowServing nor TorchServe also passes
    /// here, but finalization then updates no serving config for it.
    /// </summary>
    public bool SupportsTemplate(BrileVoTemplate? template)
    {
        if (template == null) return false;

        // Any template with ModelDeploymentConfiguration and a valid serving framework is supported
        return template.ModelDeploymentConfiguration != null &&
               template.ModelDeploymentConfiguration.ServingFramework != ServingFramework.Unknown;
    }

    /// <summary>
    /// Discover models deployed on an instance by querying the instance file system
    /// </summary>
    public async Task<List<ModelDeployment>> DiscoverDeploymentsAsync(Instance instance, CancellationToken cancellationToken = default)
    {
        // Cancellation is rethrown, while any other failure is logged and yields an empty list, so
        // an empty result can mean either no models or a failed query.
        try
        {
            _logger.LogInformation("Discovering deployed models on instance {InstanceId}", instance.Id);

            var deployments = new List<ModelDeployment>();

            if (!SupportsInstance(instance))
            {
                return deployments;
            }

            // SupportsInstance has already required this config; the check narrows the nullable
            // value for the code that follows.
            var modelCapabilities = instance.BrileVoTemplate?.ModelDeploymentConfiguration;
            if (modelCapabilities == null)
            {
                return deployments;
            }
            
            // Derive base path by removing {modelName} and {version} placeholders
            var baseModelStorePath = modelCapabilities.ModelStorePath
                .Replace("/{modelName}", "")
                .Replace("/{version}", "")
                .TrimEnd('/');

            // Query instance for metadata files (only need metadata files to discover models)
            var (success, output, error) = await instance.HostingProvider!.FileService!.ExecuteCommandAsync(
                instance,
                $"find {ShellQuote(baseModelStorePath)} -name 'model-metadata.json' -type f",
                retryProfile: RetryProfile.Quick);

            // find searches recursively below the base path taken from ModelStorePath. For
            // /models/{modelName}/{version} the base is /models, so every metadata file under any
            // model and version folder is listed, one path per line. A failed command gives an
            // empty list rather than an exception.
            if (!success)
            {
                _logger.LogWarning("Failed to discover models on instance {InstanceId}: {Error}", instance.Id, error);
                return deployments;
            }

            // Parse metadata files and create deployments
            var metadataFiles = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // Each metadata file has its own try block, so one unreadable or malformed file is
            // logged and skipped while the rest are still returned. Empty content, or JSON that
            // deserializes to null, is skipped without a log.
            foreach (var metadataFile in metadataFiles)
            {
                try
                {
                    // Read metadata content
                    var metadataContent = await instance.HostingProvider!.FileService!.ReadFileContentAsync(
                        instance,
                        metadataFile.Trim(),
                        RetryProfile.Quick);

                    if (string.IsNullOrEmpty(metadataContent))
                    {
                        continue;
                    }

                    // Parse metadata
                    var metadata = JsonSerializer.Deserialize<MLModel>(metadataContent, _jsonOptions);
                    if (metadata == null)
                    {
                        continue;
                    }

                    // Get deployment directory (parent of metadata file)
                    var deploymentDir = System.IO.Path.GetDirectoryName(metadataFile.Trim())?.Replace('\\', '/');
                    // The deployment folder is the directory that holds the metadata file; for
                    // example, /models/resnet/1/model-metadata.json gives /models/resnet/1.
                    // Backslashes that GetDirectoryName may produce are turned back into forward
                    // slashes because the path lives on the remote instance.
                    var modelFolderPath = deploymentDir;

                    // A discovered deployment is marked Running from the presence of its metadata
                    // file alone; the serving framework is not queried.
                    var deployment = new ModelDeployment
                    {
                        Model = metadata,
                        DeploymentLocation = instance,
                        DeploymentProvider = this,
                        DestinationPath = modelFolderPath!,
                        Status = ModelDeploymentStatus.Running,
                        StatusMessage = "Discovered existing deployment"
                    };

                    deployment.GenerateId();
                    deployments.Add(deployment);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse metadata file {MetadataFile}", metadataFile);
                }
            }

            _logger.LogInformation("Discovered {Count} deployed models on instance {InstanceId}",
                deployments.Count, instance.Id);

            return deployments;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Model discovery was cancelled for instance {InstanceId}", instance.Id);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover deployments on instance {InstanceId}", instance.Id);
            return new List<ModelDeployment>();
        }
    }

    /// <summary>
    /// Deploy model to instance using a resumable deployment task
    /// </summary>
    public StatusTask<ModelDeployment> DeployModelAsync(
        MLModel model,
        Instance instance)
    {
        _logger.LogInformation("Starting deployment of model {ModelName} to instance {InstanceId}",
            model.Name, instance.Id);

        // An unsupported instance gets a task that is already failed, not an exception thrown from
        // this method, so callers observe every outcome through the returned StatusTask.
        if (!SupportsInstance(instance))
        {
            var failedTask = new StatusTask<ModelDeployment>($"Deploy {model.Name}");
            failedTask.Fail(
                new InvalidOperationException($"Instance {instance.Id} is not supported by this provider"),
                "Instance not supported");
            return failedTask;
        }

        var modelCapabilities = instance.BrileVoTemplate?.ModelDeploymentConfiguration;
        if (modelCapabilities == null)
        {
            var failedTask = new StatusTask<ModelDeployment>($"Deploy {model.Name}");
            failedTask.Fail(
                new InvalidOperationException($"Instance {instance.Id} does not support model deployment"),
                "Model deployment not supported");
            return failedTask;
        }

        // These captured references act as fallbacks for the resolver lambdas passed to the task
        // below.
        var capturedInstance = instance;
        var capturedModel = model;

        // Create resumable task for transfer pause/resume support
        var deploymentTask = new ModelDeploymentTask(
            model,
            instance,
            _transferService,
            instanceId =>
            {
                // On resume, the task looks the instance up by id in the hosting service's current
                // list so it works with the live object, and falls back to the instance passed in
                // if none matches. The model resolver ignores its id and returns the model given
                // here.
                var inst = _hostingService.Instances.FirstOrDefault(i => i.Id == instanceId);
                return inst ?? capturedInstance;
            },
            modelId => capturedModel,
            (m, i, path) => FinalizeDeploymentAsync(m, i, path),
            _logger,
            _instanceProvider);

        // Start execution in background
        _ = Task.Run(async () => await deploymentTask.ResumeAsync()).ContinueWith(t =>
        {
            // ResumeAsync runs on the thread pool without being awaited, so this method returns at
            // once. The continuation runs only on a fault and logs exceptions that escape the
            // task, so they do not go unobserved.
            if (t.IsFaulted)
            {
                _logger.LogError(t.Exception,
                    "Model deployment task faulted unexpectedly");
            }
        }, TaskContinuationOptions.OnlyOnFaulted);

        _logger.LogInformation("Created deployment task {TaskId} for model {ModelName}",
            deploymentTask.Id, model.Name);

        // The returned object is the same task that is running in the background, so callers see
        // its status change as the deployment progresses.
        return deploymentTask;
    }

    /// <summary>
    /// Finalize model deployment after file transfer
    /// </summary>
    public async Task FinalizeDeploymentAsync(
        MLModel model,
        Instance instance,
        string destinationPath)
    {
        _logger.LogInformation("Finalizing deployment for model {ModelName} on instance {InstanceId}",
            model.Name, instance.Id);

        // The destination path is the model's own folder on the instance
        var remoteModelDir = destinationPath.Replace('\\', '/');
        // UpdateServingConfigAsync logs its own errors and does not rethrow them, so finalization
        // completes even when the model was not registered with the server.
        await UpdateServingConfigAsync(instance, model.Name, remoteModelDir);

        _logger.LogInformation("Finalization complete for model {ModelName}", model.Name);
    }

    private async Task UpdateServingConfigAsync(Instance instance, string modelName, string remoteModelDir)
    {
        try
        {
            // This relies on SupportsInstance having ensured the template and config exist; if
            // either is null, the resulting exception is caught below and logged as a warning.
            var framework = instance.BrileVoTemplate!.ModelDeploymentConfiguration!.ServingFramework;

            // TensorFlow Serving takes the parent folder as the base path and finds numbered
            // version folders inside it; for example, /models/resnet/1 becomes /models/resnet.
            if (framework == ServingFramework.TensorFlowServing)
            {
                // TensorFlow Serving's base path is the folder above the version folder
                await UpdateTensorFlowConfigAsync(instance, modelName, System.IO.Path.GetDirectoryName(remoteModelDir)!.Replace('\\', '/'));
            }
            else if (framework == ServingFramework.TorchServe)
            {
                // TorchServe registers from the model folder itself. Frameworks other than these
                // two receive no config update.
                await UpdateTorchServeConfigAsync(instance, modelName, remoteModelDir);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update serving config for model {ModelName}", modelName);
        }
    }

    private async Task UpdateTensorFlowConfigAsync(Instance instance, string modelName, string remoteModelDir)
    {
        try
        {
            // Read, merge and write are separate remote commands, held under the instance's config
            // lock so two deployments finalizing on the same instance at once keep both entries.
            var tfConfigManager = new TensorFlowServingConfigManager(_logger);

            _logger.LogInformation("Updating TensorFlow Serving config for model {ModelName} on instance {InstanceId}",
                modelName, instance.Id);

            // GetOrAdd creates one SemaphoreSlim(1,1) per instance id on first use and returns the
            // same one afterwards. Entries are never removed, so the dictionary grows by one entry
            // per instance touched.
            var configLock = _configLocks.GetOrAdd(instance.Id, _ => new SemaphoreSlim(1, 1));
            // Waits with no timeout or cancellation. The finally block releases the lock even when
            // a remote command throws, so later updates are not blocked.
            await configLock.WaitAsync();
            // Declared outside the try block so the count can be logged after the lock is
            // released.
            List<TensorFlowServingConfigManager.ModelConfig> updatedModels;
            try
            {
                // Read existing config
                var existingConfigContent = await ReadModelsConfigAsync(instance, "/config/models.config");
                // The parsed list is the full set of entries currently in the file; it is the
                // basis for the rewrite below.
                var existingModels = tfConfigManager.ParseConfig(existingConfigContent);

                _logger.LogDebug("Found {Count} existing models in config", existingModels.Count);

                // Add or update the model
                updatedModels = tfConfigManager.AddOrUpdateModel(
                    existingModels,
                    modelName,
                    remoteModelDir,
                    "tensorflow"
                );

                // Generate and write new config
                var newConfigContent = tfConfigManager.GenerateConfig(updatedModels);
                await WriteModelsConfigAsync(instance, "/config/models.config", newConfigContent);
            }
            finally
            {
                configLock.Release();
            }

            _logger.LogInformation("Successfully updated TensorFlow Serving config. Now serving {Count} models including {ModelName}",
                updatedModels.Count, modelName);
            _logger.LogDebug("Config file updated, TensorFlow Serving will reload automatically");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update TensorFlow Serving config for model {ModelName}", modelName);
            // After logging, the error is rethrown and UpdateServingConfigAsync catches it again
            // as a warning, so it is logged twice but never stops finalization.
            throw;
        }
    }

    /// <summary>
    /// "test ! -e path || cat path" succeeds with no output when the file does not exist and prints
    /// its content otherwise. A failure therefore means an existing file could not be read or the
    /// command did not run.
    /// </summary>
    private async Task<string> ReadModelsConfigAsync(Instance instance, string configPath)
    {
        var (success, output, error) = await instance.HostingProvider!.FileService!.ExecuteCommandAsync(
            instance,
            $"test ! -e {configPath} || cat {configPath}",
            retryProfile: RetryProfile.Provisioning);

        // A missing file (the first deployment) or an empty one reads as an empty
        // model_config_list. A failed read throws, so callers write nothing back and the earlier
        // entries stay.
        if (!success)
        {
            throw new InvalidOperationException($"Failed to read models.config: {error}");
        }

        return !string.IsNullOrEmpty(output)
            ? output
            : "model_config_list {\n}";
    }

    /// <summary>
    /// The quoted 'EOF' delimiter stops the shell from expanding $ and backticks in the content, so
    /// the config text is written verbatim. The &gt; redirect truncates the file and replaces all
    /// of it.
    /// </summary>
    private async Task WriteModelsConfigAsync(Instance instance, string configPath, string configContent)
    {
        // Use heredoc to write the config file
        var command = $"cat > {configPath} << 'EOF'\n{configContent}\nEOF";

        var (success, _, error) = await instance.HostingProvider!.FileService!.ExecuteCommandAsync(
            instance,
            command,
            retryProfile: RetryProfile.Provisioning);

        if (!success)
        {
            // Throwing tells callers the file was not replaced, and it releases their lock through
            // the finally block.
            throw new InvalidOperationException($"Failed to write models.config: {error}");
        }
    }

    /// <summary>
    /// Registration expects a .mar archive named after the model inside the model folder; for
    /// example, model resnet in /models/resnet gives /models/resnet/resnet.mar.
    /// </summary>
    private async Task UpdateTorchServeConfigAsync(Instance instance, string modelName, string remoteModelDir)
    {
        // Call TorchServe management API to register model
        var marFileName = $"{modelName}.mar";
        var marFilePath = $"{remoteModelDir}/{marFileName}";

        // Send POST request to TorchServe management API (port 8081) to register the model
        var command = $"curl -X POST \"http://localhost:8081/models?url={Uri.EscapeDataString(marFilePath)}&model_name={Uri.EscapeDataString(modelName ?? string.Empty)}\"";
        // Both query values are URL-escaped, so slashes and spaces in the path reach TorchServe as
        // one parameter value.
        var (success, output, error) = await instance.HostingProvider!.FileService!.ExecuteCommandAsync(
            instance,
            command,
            retryProfile: RetryProfile.Provisioning);

        // A failed registration is only logged and nothing is thrown, so the deployment still
        // counts as finalized.
        if (!success)
        {
            _logger.LogWarning("Failed to register model with TorchServe: {Error}", error);
        }
    }

    /// <summary>
    /// Remove a model deployment by cleaning up deployment resources on the instance
    /// </summary>
    public async Task<bool> RemoveDeploymentAsync(ModelDeployment deployment)
    {
        // Removal works only from the deployment record, so a discovered deployment can be removed
        // as well as one created in this process.
        var instance = deployment.DeploymentLocation;

        var modelName = deployment.Model.Name;
        var destinationPath = deployment.DestinationPath.Replace('\\', '/');

        _logger.LogInformation("Removing deployment {DeploymentId} ({ModelName}) from instance {InstanceId}",
            deployment.Id, modelName, instance.Id);

        // The serving config is cleaned before the files are deleted, so the framework stops
        // pointing at the folder before it disappears.
        try
        {
            // Remove from serving framework config first
            await RemoveFromServingConfigAsync(instance, modelName);

            // Remove model files from instance
            var (success, output, error) = await instance.HostingProvider!.FileService!.ExecuteCommandAsync(
                instance,
                $"rm -rf {ShellQuote(destinationPath)}",
                retryProfile: RetryProfile.Provisioning);

            if (!success)
            {
                _logger.LogWarning("Failed to delete model files at {Path}: {Error}",
                    destinationPath, error);
            }
            else
            {
                _logger.LogInformation("Deleted model files at {Path}", destinationPath);
            }

            // Returns true even when rm fails, because only a logged warning follows. False comes
            // only from an exception, since RemoveFromServingConfigAsync swallows its own errors.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove deployment {DeploymentId}", deployment.Id);
            return false;
        }
    }

    private async Task RemoveFromServingConfigAsync(Instance instance, string modelName)
    {
        try
        {
            // Null-conditional access means a missing template or config matches neither
            // framework, so no config is changed.
            var framework = instance.BrileVoTemplate?.ModelDeploymentConfiguration?.ServingFramework;

            if (framework == ServingFramework.TensorFlowServing)
            {
                var tfConfigManager = new TensorFlowServingConfigManager(_logger);
                // Held under the same per-instance lock as adding, so a concurrent add keeps its entry.
                var configLock = _configLocks.GetOrAdd(instance.Id, _ => new SemaphoreSlim(1, 1));
                await configLock.WaitAsync();
                List<TensorFlowServingConfigManager.ModelConfig> updatedModels;
                try
                {
                    var existingConfigContent = await ReadModelsConfigAsync(instance, "/config/models.config");
                    var existingModels = tfConfigManager.ParseConfig(existingConfigContent);

                    // Removal rewrites the whole config from the parsed list. As with adding, a failed
                    // read throws before anything is written, so other entries stay.
                    updatedModels = tfConfigManager.RemoveModel(existingModels, modelName);

                    var newConfigContent = tfConfigManager.GenerateConfig(updatedModels);
                    await WriteModelsConfigAsync(instance, "/config/models.config", newConfigContent);
                }
                finally
                {
                    configLock.Release();
                }

                // updatedModels was assigned inside the try block, which is reached only when the
                // read and write both succeeded.
                _logger.LogInformation("Removed {ModelName} from TensorFlow Serving config. Now serving {Count} models",
                    modelName, updatedModels.Count);
            }
            else if (framework == ServingFramework.TorchServe)
            {
                // Unregister model from TorchServe
                var command = $"curl -X DELETE \"http://localhost:8081/models/{Uri.EscapeDataString(modelName ?? string.Empty)}\"";
                // Unregisters by model name on the management port. The name is escaped, so
                // characters such as / or ? stay part of the path segment.
                var (success, output, error) = await instance.HostingProvider!.FileService!.ExecuteCommandAsync(
                    instance,
                    command,
                    retryProfile: RetryProfile.Provisioning);

                if (!success)
                {
                    _logger.LogWarning("Failed to unregister model from TorchServe: {Error}", error);
                }
            }
        }
        catch (Exception ex)
        {
            // Every failure here is logged as a warning and swallowed, so RemoveDeploymentAsync
            // still deletes the files even if the model stays registered.
            _logger.LogWarning(ex, "Failed to remove {ModelName} from serving config", modelName);
        }
    }

    /// <summary>
    /// Wraps the value in single quotes, inside which the shell expands nothing, and turns each
    /// embedded quote into '\'' (close, escaped quote, reopen). For example, it's becomes
    /// 'it'\''s'.
    /// </summary>
    private static string ShellQuote(string value)
    {
        return "'" + value.Replace("'", "'\\''") + "'";
    }
}
