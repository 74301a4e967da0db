using Microsoft.Extensions.Logging;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;
using CaldaDex.Models.Templates;
using System.Collections.Generic;
using System.Linq;

namespace CaldaDex.Services.Library;

/// <summary>
/// Vast.ai-optimized model deployment provider for running instances.
/// Handles model deployment via the instance file service and configuration updates for model serving.
/// </summary>
public class VastAiModelDeploymentProvider : IModelDeploymentProvider
{
    private readonly IHostingService _hostingService;
    private readonly IBrileVoTemplateService _templateService;
    private readonly ILogger<VastAiModelDeploymentProvider> _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Constructor injection for VastAiModelDeploymentProvider.
    /// </summary>
    /// <param name="hostingService">HostingService for provider selection and instance management</param>
    /// <param name="templateService">BrileVoTemplateService for dynamic template resolution by ID and availability</param>
    /// <param name="secureStorage">Secure storage for API keys</param>
    /// <param name="logger">Logger for operations tracking</param>
    public VastAiModelDeploymentProvider(
        IHostingService hostingService,
        IBrileVoTemplateService templateService,
        ISecureStorage secureStorage,
        ILogger<VastAiModelDeploymentProvider> logger)
    {
        _hostingService = hostingService;
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _logger = logger;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
    }

    public string Name => "Vast.ai library Provider";

    /// <summary>
    /// Determines if this provider supports deploying models to the specified Vast.ai instance.
    /// Checks if the instance is hosted by a Vast.ai provider and if the instance's template
    /// supports model deployment.
    /// </summary>
    /// <param name="instance">The instance to check</param>
    /// <returns>True if the provider can deploy models to the instance, false otherwise</returns>
    public bool SupportsInstance(Instance instance)
    {
        if (instance.HostingProvider is not VastAiHostingProvider)
            return false;
        
        return SupportsTemplate(instance?.BrileVoTemplate);
    }

    public bool SupportsTemplate(BrileVoTemplate template)
    {
        if (template == null) return false;
        if (template.ModelDeploymentConfiguration == null) return false;
        if (!template.ModelDeploymentConfiguration.SupportedFileFormats.Any()) return false;
        if (!template.ModelDeploymentConfiguration.SupportedModelTypes.Any()) return false;

        return true;
    }

    /// <summary>
    /// Discovers existing model deployments on a running Vast.ai instance.
    /// Checks for metadata files at expected model storage paths using instance file service.
    /// </summary>
    /// <param name="instance">The running instance to scan for deployed models</param>
    /// <param name="cancellationToken">Cancellation token to cancel the discovery operation</param>
    /// <returns>List of discovered ModelDeployment objects with Running status</returns>
    public async Task<List<ModelDeployment>> DiscoverDeploymentsAsync(Instance instance, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Discovering deployed models on instance {InstanceId}", instance.Id);
            
            var deployments = new List<ModelDeployment>();

            if (!SupportsInstance(instance))
            {
                return deployments;
            }

            var modelCapabilities = instance.BrileVoTemplate?.ModelDeploymentConfiguration;
            if (modelCapabilities == null)
            {
                return deployments;
            }

            // The placeholder segments are stripped to get the common root, e.g.
            // "/models/{modelName}/{version}" becomes "/models", so find searches every deployed
            // model and version beneath it.
            var baseModelStorePath = modelCapabilities.ModelStorePath.Replace("/{modelName}", "").Replace("/{version}", "").TrimEnd('/');
            
            // Use instance file service to execute find command directly
            var (success, output, error) = await instance.HostingProvider.FileService.ExecuteCommandAsync(
                instance, $"find {ShellQuote(baseModelStorePath)} -name 'model-metadata.json' -type f");

            if (!success)
            {
                _logger.LogWarning("Failed to discover models on instance {InstanceId}: {Error}", instance.Id, error);
                return deployments;
            }

            // Each line of find output is one metadata path; empty entries are dropped so a
            // trailing newline produces no bogus read.
            var metadataFiles = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var metadataFile in metadataFiles)
            {
                // A bad or unreadable metadata file is logged and skipped, so one corrupt
                // deployment does not hide the others.
                try
                {
                    // Use instance file service to read file content directly
                    var content = await instance.HostingProvider.FileService.ReadFileContentAsync(instance, metadataFile.Trim());
                    
                    if (!string.IsNullOrEmpty(content))
                    {
                        var metadata = System.Text.Json.JsonSerializer.Deserialize<MLModel>(content, _jsonOptions);
                        if (metadata != null)
                        {
                            var deploymentDir = Path.GetDirectoryName(metadataFile.Trim())!.Replace('\\', '/');
                            // The model file is expected beside its metadata, so only the file
                            // name from the stored FilePath is kept and rejoined with the
                            // directory where the metadata was found.
                            var modelFilePath = $"{deploymentDir}/{Path.GetFileName(metadata.FilePath)}";
                            
                            var deployment = new ModelDeployment
                            {
                                Model = metadata,
                                DeploymentLocation = instance,
                                DestinationPath = modelFilePath,
                                Status = ModelDeploymentStatus.Running,
                                StatusMessage = "Discovered existing deployment"
                            };
                            
                            // Discovered deployments get a fresh Id here, so the same remote model
                            // can get a different Id on each discovery.
                            deployment.GenerateId();
                            deployments.Add(deployment);
                        }
                    }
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
            // Cancellation is rethrown rather than swallowed, unlike other failures, which return
            // an empty list.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover deployments on instance {InstanceId}", instance.Id);
            return new List<ModelDeployment>();
        }
    }

    /// <summary>
    /// Deploys a model using instance file service.
    /// Immediately returns a Deploying status deployment and executes deployment in background.
    /// </summary>
    /// <param name="model">MLModel with file path and metadata</param>
    /// <param name="instance">Target instance for deployment</param>
    /// <returns>ModelDeployment object with Deploying status immediately</returns>
    public async Task<ModelDeployment> DeployModelAsync(MLModel model, Instance instance)
    {
        try
        {
            _logger.LogInformation("Starting deployment of model {ModelName} to instance {InstanceId}", 
                model.Name, instance.Id);

            if (!SupportsInstance(instance))
                throw new InvalidOperationException($"Instance {instance.Id} is not supported by this provider");

            var modelCapabilities = instance.BrileVoTemplate?.ModelDeploymentConfiguration;
            if (modelCapabilities == null)
                throw new InvalidOperationException($"Instance {instance.Id} does not support model deployment");

            // Calculate destination path based on template configuration: {modelStorePath}/{modelName}/{version}/{modelFileName}
            var destinationPath = modelCapabilities.ModelStorePath
                .Replace("{modelName}", model.Name)
                .Replace("{version}", "1");
            
            // Append the actual model filename to the directory path
            var modelFileName = Path.GetFileName(model.FilePath);
            // The remote path is joined with a forward slash whatever the local separator is.
            destinationPath = $"{destinationPath.TrimEnd('/')}/{modelFileName}";

            // Create deployment object with Deploying status
            var deployment = ModelDeployment.Deploying(model, instance, destinationPath);
            
            _logger.LogInformation("Created deployment {DeploymentId} for model {ModelName} to {DestinationPath}", 
                deployment.Id, model.Name, destinationPath);

            // Immediately return deployment with Deploying status, but execute deployment in background
            _ = Task.Run(async () => await ExecuteDeploymentAsync(deployment));
            
            return deployment;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initiate deployment of model {ModelName}", model.Name);
            throw;
        }
    }

    /// <summary>
    /// Executes the actual deployment process in the background.
    /// Waits for instance readiness, transfers files, and updates deployment status.
    /// </summary>
    /// <param name="deployment">Deployment object to track progress</param>
    private async Task ExecuteDeploymentAsync(ModelDeployment deployment)
    {
        try
        {
            _logger.LogInformation("Executing background deployment for {DeploymentId}", deployment.Id);
            
            var instance = deployment.DeploymentLocation;
            var model = deployment.Model;
            
            // Wait for instance to be fully initialized and running
            var maxWaitTime = TimeSpan.FromMinutes(10); // 10 minute timeout for model deployment
            var pollInterval = TimeSpan.FromSeconds(15); // Check every 15 seconds
            var startTime = DateTime.UtcNow;
            
            deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Deploying, "Waiting for instance to be ready...");
            
            // The loop only reads instance.Status and SshHost, so it relies on something else
            // refreshing the instance object while waiting.
            while (DateTime.UtcNow - startTime < maxWaitTime)
            {
                // Check if instance is running and has SSH access
                if (instance.Status == InstanceStatus.Running && 
                    !string.IsNullOrEmpty(instance.SshHost))
                {
                    _logger.LogInformation("Instance {InstanceId} is running and has SSH access, proceeding with model deployment", 
                        instance.Id);
                    break;
                }
                
                // Check for failed states
                if (instance.Status == InstanceStatus.Failed)
                {
                    deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Failed, 
                        $"Instance {instance.Id} failed to start: {instance.StatusMessage}");
                    // A failed instance ends the deployment at once instead of waiting out the
                    // full timeout.
                    return;
                }
                
                deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Deploying, 
                    $"Waiting for instance to be ready... (Status: {instance.Status})");
                await Task.Delay(pollInterval);
            }
            
            // Verify instance is running and ready
            if (instance.Status != InstanceStatus.Running || 
                string.IsNullOrEmpty(instance.SshHost))
            {
                deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Failed, 
                    $"Timeout waiting for instance to be ready for model deployment");
                return;
            }
            
            deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Deploying, 
                "Instance ready, transferring model files...");

            // Create destination directories on remote instance
            var createDirResult = await instance.HostingProvider.FileService.CreateDirectoryAsync(instance, Path.GetDirectoryName(deployment.DestinationPath)!.Replace('\\', '/'));
            if (!createDirResult)
            {
                deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Failed, 
                    $"Failed to create destination directory.");
                return;
            }
            
            // Use instance file service to copy model files
            deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Deploying, "Uploading model file...");
            
            var uploadSuccess = await instance.HostingProvider.FileService.CopyToInstanceAsync(instance, model.FilePath, deployment.DestinationPath);

            if (!uploadSuccess)
            {
                deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Failed, 
                    $"Failed to upload model file to instance");
                return;
            }
            
            // Create and upload metadata file
            deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Deploying, "Creating deployment metadata...");
            
            // The metadata name and location must match what DiscoverDeploymentsAsync searches
            // for, or deployed models will not be found later.
            var remoteMetadataPath = $"{Path.GetDirectoryName(deployment.DestinationPath)!.Replace('\\', '/')}/model-metadata.json";
            // Serialised with the same camelCase options used when reading it back during
            // discovery, so property names round-trip.
            var metadata = JsonSerializer.Serialize(model, _jsonOptions);
            
            // Metadata is written only after the model file uploads, so a metadata file found by
            // discovery implies its model file was copied.
            var metadataUploadSuccess = await instance.HostingProvider.FileService.WriteFileContentAsync(instance, remoteMetadataPath, metadata);

            if (!metadataUploadSuccess)
            {
                deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Failed, 
                    $"Failed to create deployment metadata");
                return;
            }
            
            // Running is set only after the model file and its metadata are both on the instance.
            deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Running, 
                $"Model successfully deployed to {deployment.DestinationPath}");
            
            _logger.LogInformation("Deployment {DeploymentId} completed successfully", deployment.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Background deployment failed for {DeploymentId}", deployment.Id);
            
            // Any exception in the background task is turned into a Failed status, since nothing
            // awaits this task to observe it.
            deployment.UpdateStatusAndMessage(ModelDeploymentStatus.Failed, $"Deployment failed: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Recursively uploads a local model directory to the remote instance preserving structure.
    /// </summary>
    private async Task<bool> UploadModelDirectoryAsync(Instance instance, string hostname, string localModelDir, string remoteModelDir)
    {
        try
        {
            var modelDirInfo = new DirectoryInfo(localModelDir);
            var allFiles = modelDirInfo.GetFiles("*", SearchOption.AllDirectories);
            
            foreach (var file in allFiles)
            {
                var relativePath = Path.GetRelativePath(localModelDir, file.FullName);
                // The relative path keeps the subfolder layout, and backslashes are turned into
                // forward slashes for the remote Linux path, e.g. "sub\\w.bin" becomes
                // "dir/sub/w.bin".
                var remoteFilePath = $"{remoteModelDir}/{relativePath}".Replace('\\', '/');
                
                var uploaded = await instance.HostingProvider.FileService.CopyToInstanceAsync(instance, file.FullName, remoteFilePath);

                if (!uploaded)
                {
                    _logger.LogError("Failed to upload {FileName}", file.Name);
                    // The first failed file stops the upload, leaving any files already copied on
                    // the instance.
                    return false;
                }
                
                _logger.LogTrace("Uploaded {FileName} to {RemotePath}", file.Name, remoteFilePath);
            }
            
            _logger.LogDebug("Successfully uploaded {FileCount} files to {RemoteDir}", 
                allFiles.Length, remoteModelDir);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading directory: {LocalDir} to {RemoteDir}", localModelDir, remoteModelDir);
            return false;
        }
    }
    
    /// <summary>
    /// Updates the model serving configuration to include the newly deployed model.
    /// Handles TensorFlow Serving config and TorchServe model registration.
    /// </summary>
    private async Task UpdateServingConfigAsync(Instance instance, string hostname, string modelName, string remoteModelDir)
    {
        try
        {
            // The framework is matched by substring on the lowercased name, so names like
            // "TensorFlow 2" or "PyTorch" select the matching path; any other framework updates
            // nothing.
            var framework = instance.BrileVoTemplate.ModelDeploymentConfiguration.FrameworkName.ToLowerInvariant();
            
            if (framework.Contains("tensorflow"))
            {
                await UpdateTensorFlowConfigAsync(instance, modelName, remoteModelDir);
            }
            else if (framework.Contains("torch"))
            {
                await UpdateTorchServeConfigAsync(instance, modelName, remoteModelDir);
            }
        }
        catch (Exception ex)
        {
            // Errors here are logged as warnings and not rethrown, so a config failure does not
            // fail the caller.
            _logger.LogWarning(ex, "Failed to update serving config for model {ModelName}", modelName);
        }
    }
    
    /// <summary>
    /// Updates TensorFlow Serving config file.
    /// Reads existing config, parses it, adds new model single time, writes back.
    /// </summary>
    private async Task UpdateTensorFlowConfigAsync(Instance instance, string modelName, string remoteModelDir)
    {
        try
        {
            var configManager = new TensorFlowServingConfigManager(_logger);

            _logger.LogInformation("Updating TensorFlow Serving config for model {ModelName} on instance {InstanceId}", 
                modelName, instance.Id);
            
            // Read existing config file from container path /config/models.config
            var existingConfigContent = await ReadModelsConfigAsync(instance, "/config/models.config");
            // The existing config is read, merged and rewritten as a whole, so models already
            // listed stay served.
            var existingModels = configManager.ParseConfig(existingConfigContent);
            
            _logger.LogDebug("Found {Count} existing models in config", existingModels.Count);
            
            // Add/update model configuration (prevents duplicates)
            var updatedModels = configManager.AddOrUpdateModel(existingModels, modelName, remoteModelDir, "tensorflow");
            
            // Generate updated config file
            var newConfigContent = configManager.GenerateConfig(updatedModels);
            
            // Write updated config back to container path /config/models.config
            await WriteModelsConfigAsync(instance, "/config/models.config", newConfigContent);
            
            _logger.LogInformation("Successfully updated TensorFlow Serving config. " +
                "Now serving {Count} models including {ModelName}", updatedModels.Count, modelName);
            
            _logger.LogDebug("Config file updated, TensorFlow Serving will reload automatically");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update TensorFlow Serving config for model {ModelName}", modelName);
            throw;
        }
    }
    
    /// <summary>
    /// Reads the TensorFlow Serving models.config file from the remote instance container
    /// </summary>
    private async Task<string> ReadModelsConfigAsync(Instance instance, string configPath)
    {
        var (success, output, _) = await instance.HostingProvider.FileService.ExecuteCommandAsync(instance, $"cat {configPath}");
        // A failed or empty read falls back to an empty model_config_list, so a first deployment
        // creates the config from scratch.
        return success && !string.IsNullOrEmpty(output) ? output : "model_config_list {\n}";
    }
    
    /// <summary>
    /// Writes the TensorFlow Serving models.config file to the remote instance container
    /// </summary>
    private async Task WriteModelsConfigAsync(Instance instance, string configPath, string configContent)
    {
        // The quoted 'EOF' delimiter stops the shell expanding $ or backticks in the content; a
        // config line reading exactly EOF would end the heredoc early.
        var command = $"cat > {configPath} << 'EOF'\n{configContent}\nEOF";
        var (success, _, error) = await instance.HostingProvider.FileService.ExecuteCommandAsync(instance, command);

        if (!success)
        {
            throw new InvalidOperationException($"Failed to write models.config: {error}");
        }
    }

    private async Task UpdateTorchServeConfigAsync(Instance instance, string modelName, string remoteModelDir)
    {
        var marFileName = $"{modelName}.mar";
        var marFilePath = $"{remoteModelDir}/{marFileName}";
        
        // Use curl to register the model with TorchServe's management API
        var registerUrl = $"http://localhost:8081/models?url={Uri.EscapeDataString(marFilePath)}&model_name={Uri.EscapeDataString(modelName ?? string.Empty)}";
        // The whole URL is single-quoted so the shell does not treat & in the query string as a
        // background operator.
        var command = $"curl -X POST {ShellQuote(registerUrl)}";
        
        var (success, output, error) = await instance.HostingProvider.FileService.ExecuteCommandAsync(
            instance, command);
            
        // Success here reflects only the remote command's result, not whether TorchServe accepted
        // the registration, and a failure is only logged.
        if (!success)
        {
            _logger.LogWarning("Failed to register model with TorchServe: {Error}", error);
        }
    }

    /// <summary>
    /// Wraps a value in single quotes so the remote shell treats it as one literal argument
    /// </summary>
    private static string ShellQuote(string value)
    {
        // Each embedded single quote becomes '\'' (close quote, escaped quote, reopen), e.g. it's
        // becomes 'it'\''s'; null yields ''.
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }
}
