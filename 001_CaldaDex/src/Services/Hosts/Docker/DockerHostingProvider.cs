using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Certificates;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Tasks;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Hosts.Docker;

/// <summary>
/// Hosting provider for Docker containers (local or remote).
/// </summary>
public class DockerHostingProvider : HostingProviderBase, IProvisioningOperations
{
    private readonly DockerFileService _fileService;
    private readonly IBrileVoTemplateService _templateService;
    private readonly CertificateService _certificateService;
    private readonly SshKeyService _sshKeyService;
    private readonly IWalletService _walletService;
    private readonly IBrileVoService _brileVoService;

    /// <summary>
    /// Stores Instance objects during provisioning by instance ID.
    /// </summary>
    private readonly ConcurrentDictionary<string, Instance> _provisioningInstances = new();

    public override string ProviderType => "Docker";
    public override string ProviderDisplayName => "Local Docker";
    public override string ProviderDescription => "Use containers running on your local Docker Desktop or a remote Docker daemon.";
    public override IHostFileService FileService => _fileService;

    public DockerHostingProvider(
        DockerFileService fileService,
        ISecureStorage secureStorage,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        IBrileVoTemplateService templateService,
        CertificateService certificateService,
        SshKeyService sshKeyService,
        IWalletService walletService,
        IBrileVoService brileVoService,
        ILogger<HostingProviderBase> logger)
        : base(secureStorage, masterPasswordService, appSettingsService, logger)
    {
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _certificateService = certificateService ?? throw new ArgumentNullException(nameof(certificateService));
        _sshKeyService = sshKeyService ?? throw new ArgumentNullException(nameof(sshKeyService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _brileVoService = brileVoService ?? throw new ArgumentNullException(nameof(brileVoService));

        // Set the provider reference
        _fileService.SetProvider(this);
    }

    /// <summary>
    /// Creates a Docker client configured for the current settings.
    /// </summary>
    internal async Task<DockerClient?> CreateDockerClientAsync()
    {
        try
        {
            var settings = await GetSettingsAsync<DockerAppSettings>();
            if (settings == null || !settings.IsEnabled)
            {
                return null;
            }

            DockerClientConfiguration config;

            // The remote endpoint is used only when a host is set. Remote with an empty host falls
            // back to the local endpoint. The connection is plain tcp with no TLS configured.
            if (settings.EndpointType == DockerEndpointType.Remote && !string.IsNullOrEmpty(settings.RemoteHost))
            {
                // Remote Docker daemon
                var endpoint = new Uri($"tcp://{settings.RemoteHost}:{settings.RemotePort}");
                config = new DockerClientConfiguration(endpoint);
            }
            else
            {
                // Local Docker (platform-specific)
                var endpoint = GetLocalDockerEndpoint();
                config = new DockerClientConfiguration(endpoint);
            }

            return config.CreateClient();
        }
        catch (Exception ex)
        {
            // Every failure, including a settings read error, becomes a null client. Callers must
            // check for null.
            _logger?.LogError(ex, "Failed to create Docker client");
            return null;
        }
    }

    /// <summary>
    /// Gets the platform-specific Docker socket/pipe endpoint.
    /// </summary>
    private static Uri GetLocalDockerEndpoint()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Windows: Named pipe
            return new Uri("npipe://./pipe/docker_engine");
        }
        else
        {
            // Unix/Linux/Mac: Unix socket
            return new Uri("unix:///var/run/docker.sock");
        }
    }

    /// <summary>
    /// Searches for available Docker container offers.
    /// Since Docker provider runs one persistent container, there's a single "offer".
    /// </summary>
    public override async Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria)
    {
        try
        {
            _logger?.LogDebug("Searching for Docker offers");

            var settings = await GetSettingsAsync<DockerAppSettings>();
            if (settings == null || !settings.IsEnabled)
            {
                _logger?.LogDebug("Docker provider not enabled");
                return new List<Offer>();
            }

            // Return a single offer representing local Docker (persistent container)
            var offers = new List<Offer>
            {
                new()
                {
                    // The offer ID is always this fixed value, and every numeric resource field is
                    // 0, because the host's resources are not measured.
                    Id = "docker_local",
                    Provider = this,
                    GpuModel = "N/A",
                    GpuMemoryGB = 0,
                    MemoryGB = 0,
                    VCpuCount = 0,
                    StorageGB = 0,
                    HourlyRate = 0m, // Included in your system costs
                    Location = settings.EndpointType == DockerEndpointType.Remote
                        ? $"Remote: {settings.RemoteHost}"
                        : "Local Docker",
                    ReliabilityScore = 1.0f,
                    IsCompatible = true,
                    Metadata = new Dictionary<string, object>
                    {
                        ["endpoint_type"] = settings.EndpointType.ToString(),
                        ["remote_host"] = settings.RemoteHost ?? ""
                    }
                }
            };

            _logger?.LogInformation("Found {Count} Docker offer(s)", offers.Count);
            return offers;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to search Docker offers");
            return new List<Offer>();
        }
    }

    /// <summary>
    /// Creates a new BrileVo instance by provisioning a Docker container.
    /// </summary>
    public override StatusTask<Instance> CreateInstanceAsync(Offer offer, BrileVoTemplate template, string? machineAccountPublicKey = null)
    {
        // Generate container name based on template and timestamp
        var containerName = $"brilevo_{template.Id}_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
        // The instance ID is "docker_" plus the container name, and GetInstanceAsync and
        // GetContainerName recover the name by dropping the first 7 characters, so this prefix and
        // its length must stay as they are. The name uses the UTC time to the second, so two
        // deployments of the same template started within one second get the same name, and Docker
        // refuses to create the second container.
        var instanceId = $"docker_{containerName}";

        // Create instance that will be populated during provisioning
        var instance = new Instance
        {
            Id = instanceId,
            Name = $"{template.Name} (Docker)",
            Status = InstanceStatus.Creating,
            StatusMessage = "Deployment starting...",
            BrileVoTemplate = template,
            HostingProvider = this,
            SshHost = "localhost",
            PublicIpAddress = "localhost",
            CreatedAt = DateTime.UtcNow,
            HourlyRate = 0, // Built into system costs
            MachineAccountPublicKey = machineAccountPublicKey,
            Metadata = new Dictionary<string, object>
            {
                ["container_name"] = containerName
            }
        };

        // Store instance for IProvisioningOperations callbacks
        _provisioningInstances[instanceId] = instance;

        // Create provisioning state - all configuration comes from Instance.Metadata and ProviderSpecificData
        var provisioningState = new InstanceProvisioningState
        {
            Id = Guid.NewGuid().ToString(),
            InstanceId = instanceId,
            TemplateId = template.Id,
            OfferId = offer.Id,
            MachineAccountPublicKey = machineAccountPublicKey,

            // Initial state
            Phase = ProvisioningPhase.NotStarted,
            IsFirstDeployment = true,
            SshHost = "localhost",

            // Docker-specific data
            ProviderTypeName = ProviderType,
            ProviderSpecificData = new Dictionary<string, string>
            {
                ["container_name"] = containerName,
                ["docker_image"] = template.DockerImage
            }
        };

        // Create and start provisioning task
        var provisioningTask = new InstanceProvisioningTask(
            provisioningState,
            this,
            _sshKeyService,
            _certificateService,
            templateId => _templateService.GetTemplateAsync(templateId),
            _walletService,
            _brileVoService,
            _logger);

        // Provisioning runs in the background and its task is discarded. The caller follows
        // progress and failures only through the returned StatusTask, and no exception comes back
        // through this method.
        _ = provisioningTask.ResumeAsync();

        return provisioningTask;
    }

    /// <summary>
    /// Lists all BrileVo Docker containers.
    /// </summary>
    public override async Task<List<Instance>> ListInstancesAsync(CancellationToken cancellationToken = default)
    {
        var instances = new List<Instance>();

        try
        {
            _logger?.LogDebug("Discovering Docker containers");

            // Get editable settings that user can modify
            var settings = await GetSettingsAsync<DockerAppSettings>();
            if (settings == null || !settings.IsEnabled)
            {
                _logger?.LogDebug("Docker provider not enabled");
                return instances;
            }

            using var client = await CreateDockerClientAsync();
            if (client == null)
            {
                _logger?.LogWarning("Failed to create Docker client");
                return instances;
            }

            // Get known templates for matching
            var templates = await _templateService.GetTemplatesAsync();
            // Templates sharing the same DockerImage, even differing only by case, map to the
            // first such template.
            var templatesByImage = templates
                .GroupBy(t => t.DockerImage, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // List running containers
            var listParams = new ContainersListParameters
            {
                All = true // Include stopped containers
            };

            var containers = await client.Containers.ListContainersAsync(listParams, cancellationToken);

            foreach (var container in containers)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Check if this container matches any known BrileVo template
                var imageName = container.Image;
                // Matching uses the exact image string that Docker reports. A container created
                // from the same image under a different tag, or listed by image ID, does not match
                // and is skipped.
                if (!templatesByImage.TryGetValue(imageName, out var template))
                {
                    _logger?.LogDebug("Container {ContainerName} uses unknown image {Image}, skipping",
                        container.Names?.FirstOrDefault(), imageName);
                    continue;
                }

                _logger?.LogDebug("Found BrileVo container {ContainerName} using template {TemplateId}",
                    container.Names?.FirstOrDefault(), template.Id);

                // Parse container state
                var status = ParseContainerStatus(container.State);

                // Get container name (strip leading '/')
                var containerName = container.Names?.FirstOrDefault()?.TrimStart('/') ?? container.ID[..12];
                var instanceId = $"docker_{containerName}";

                // Convert port bindings
                var portMappings = ConvertPortList(container.Ports);

                // Create instance
                var instance = new Instance
                {
                    Id = instanceId,
                    Name = $"{template.Name} (Docker)",
                    Status = status,
                    StatusMessage = container.Status,
                    BrileVoTemplate = template,
                    HostingProvider = this,
                    SshHost = "localhost",
                    PublicIpAddress = "localhost",
                    HourlyRate = 0,
                    PortMappings = portMappings,
                    Metadata = new Dictionary<string, object>
                    {
                        ["container_name"] = containerName,
                        ["container_id"] = container.ID
                    }
                };

                // Extract machine account from container environment variables
                if (status == InstanceStatus.Running)
                {
                    try
                    {
                        // Lookup failures are only logged at debug level, so one unreadable
                        // container never stops the rest of the listing.
                        var machineAccount = await GetMachineAccountFromContainerAsync(instance);
                        if (!string.IsNullOrEmpty(machineAccount))
                        {
                            instance.MachineAccountPublicKey = machineAccount;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogDebug(ex, "Could not retrieve machine account from container {ContainerName}", containerName);
                    }
                }

                instances.Add(instance);
            }

            _logger?.LogInformation("Discovered {Count} Docker instances", instances.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to list Docker instances");
        }

        return instances;
    }

    /// <summary>
    /// Parses Docker container state string to InstanceStatus enum.
    /// </summary>
    private InstanceStatus ParseContainerStatus(string state)
    {
        // Docker's state names map onto instance statuses. Both "paused" and "exited" count as
        // Stopped, and "restarting" counts as Creating. Unknown values give Unknown. A null state
        // throws here.
        return state.ToLowerInvariant() switch
        {
            "running" => InstanceStatus.Running,
            "exited" => InstanceStatus.Stopped,
            "created" => InstanceStatus.Creating,
            "restarting" => InstanceStatus.Creating,
            "paused" => InstanceStatus.Stopped,
            "dead" => InstanceStatus.Failed,
            _ => InstanceStatus.Unknown
        };
    }

    /// <summary>
    /// Retrieves the machine account public key from the BRILEVO_MACHINE_ACCOUNT environment variable in a running container.
    /// </summary>
    /// <param name="instance">The instance to check.</param>
    /// <returns>The machine account public key, or null if not found.</returns>
    private async Task<string?> GetMachineAccountFromContainerAsync(Instance instance)
    {
        try
        {
            var (success, output, _) = await _fileService.ExecuteCommandAsync(
                instance,
                "printenv BRILEVO_MACHINE_ACCOUNT",
                null,
                RetryProfile.Provisioning);

            if (success && !string.IsNullOrWhiteSpace(output))
            {
                var machineAccount = output.Trim();
                // The value is accepted only if it has the expected shape: it starts with "G" and
                // is exactly 56 characters long. Any other output counts as not found.
                if (machineAccount.StartsWith("G") && machineAccount.Length == 56)
                {
                    return machineAccount;
                }
            }

            return null;
        }
        catch
        {
            // Silently fail - this is a best-effort optimization
            return null;
        }
    }

    /// <summary>
    /// Gets a specific instance by ID.
    /// Requires instance ID in format: "docker_<container_name>"
    /// </summary>
    public override async Task<Instance?> GetInstanceAsync(string instanceId)
    {
        try
        {
            // Instance ID format: "docker_<container_name>"
            if (!instanceId.StartsWith("docker_"))
            {
                _logger?.LogWarning("Invalid Docker instance ID format: {InstanceId}", instanceId);
                return null;
            }

            // 7 is the length of "docker_". For example, "docker_brilevo_t1_20240101_120000"
            // gives "brilevo_t1_20240101_120000".
            var containerName = instanceId[7..]; // Remove "docker_" prefix

            using var client = await CreateDockerClientAsync();
            if (client == null)
            {
                return null;
            }

            // The value passed here is the container name, which Docker accepts in place of an ID.
            // If no such container exists, the client throws rather than returning null, and the
            // catch below turns that into a null result.
            var inspectResponse = await client.Containers.InspectContainerAsync(containerName);
            if (inspectResponse == null)
            {
                return null;
            }

            // Try to determine which template this is from
            var imageName = inspectResponse.Config.Image;
            // The template can be null when the image matches no known template. The instance is
            // still returned, with a generic name and a null BrileVoTemplate.
            var template = await _templateService.GetTemplateByImageIdAsync(imageName);

            // Parse state
            var status = ParseContainerStatus(inspectResponse.State.Status);

            return new Instance
            {
                Id = instanceId,
                Name = template != null ? $"{template.Name} (Docker)" : $"Container (Docker)",
                Status = status,
                StatusMessage = inspectResponse.State.Status,
                BrileVoTemplate = template,
                HostingProvider = this,
                SshHost = "localhost",
                PublicIpAddress = "localhost",
                HourlyRate = 0,
                PortMappings = ConvertPortBindings(inspectResponse.NetworkSettings?.Ports),
                Metadata = new Dictionary<string, object>
                {
                    ["container_name"] = containerName,
                    ["container_id"] = inspectResponse.ID
                }
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get Docker instance {InstanceId}", instanceId);
            return null;
        }
    }

    /// <summary>
    /// Starts an existing Docker container, reattaching to it.
    /// </summary>
    public override StatusTask<Instance> StartInstanceAsync(Instance instance, string signingKey, string? machineAccountPublicKey = null)
    {
        // Extract container name from instance metadata
        var containerName = GetContainerName(instance);
        if (string.IsNullOrEmpty(containerName))
        {
            var task = new StatusTask<Instance>($"Start {instance.Name}");
            task.Fail(new InvalidOperationException("Container name not found"), "Container name not found");
            return task;
        }

        // Register instance in _provisioningInstances dictionary
        // This is necessary because IProvisioningOperations.AttachSshKeyAsync and UploadFileAsync
        // look up instances from this dictionary
        _provisioningInstances[instance.Id] = instance;

        // Create provisioning state for resuming
        var state = new InstanceProvisioningState
        {
            Id = Guid.NewGuid().ToString(),
            InstanceId = instance.Id,
            TemplateId = instance.BrileVoTemplate?.Id ?? "",

            // Pass through parameters
            SigningKey = signingKey,
            SigningKeyDerived = true,
            MachineAccountPublicKey = machineAccountPublicKey ?? instance.MachineAccountPublicKey,

            // Initial state - skip to creating/starting
            Phase = ProvisioningPhase.CreatingInstance,
            IsFirstDeployment = false,

            // Set SSH host (localhost for Docker - actual container IP might differ)
            SshHost = "localhost",

            // Docker-specific data
            ProviderTypeName = ProviderType,
            ProviderSpecificData = new Dictionary<string, string>
            {
                ["container_name"] = containerName,
                ["docker_image"] = instance.BrileVoTemplate?.DockerImage ?? ""
            }
        };

        // Create and start provisioning task
        var provisioningTask = new InstanceProvisioningTask(
            state,
            this,
            _sshKeyService,
            _certificateService,
            templateId => _templateService.GetTemplateAsync(templateId),
            _walletService,
            _brileVoService,
            _logger);

        _ = provisioningTask.ResumeAsync();

        return provisioningTask;
    }

    /// <summary>
    /// Stops a Docker container without destroying it.
    /// </summary>
    public override StatusTask<bool> StopInstanceAsync(Instance instance)
    {
        var statusTask = new StatusTask<bool>($"Stop {instance.Name}");
        statusTask.Start("Stopping container...");

        // Execute stop operation in background
        _ = ExecuteStopInstanceAsync(statusTask, instance);

        return statusTask;
    }

    private async Task ExecuteStopInstanceAsync(StatusTask<bool> statusTask, Instance instance)
    {
        try
        {
            var containerName = GetContainerName(instance);

            if (string.IsNullOrEmpty(containerName))
            {
                statusTask.Fail(new InvalidOperationException("Container name not found"), "Container name not found");
                return;
            }

            _logger?.LogInformation("Stopping Docker container {ContainerName}", containerName);
            statusTask.UpdateProgress(50, "Stopping container...");

            using var client = await CreateDockerClientAsync();
            if (client == null)
            {
                statusTask.Fail(new InvalidOperationException("Docker client not available"), "Docker not available");
                return;
            }

            // Docker waits 10 seconds for the container to stop on its own before killing it.
            var stopParams = new ContainerStopParameters
            {
                WaitBeforeKillSeconds = 10 // Graceful shutdown with 10 second timeout
            };

            await client.Containers.StopContainerAsync(containerName, stopParams);
            instance.UpdateStatusAndMessage(InstanceStatus.Stopped, "Container stopped");

            statusTask.Complete(true, "Container stopped successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to stop instance {InstanceId}", instance.Id);
            statusTask.Fail(ex, $"Failed to stop container: {ex.Message}");
        }
    }

    /// <summary>
    /// Destroys (removes) a Docker container and all its data.
    /// </summary>
    public override StatusTask<bool> DestroyInstanceAsync(Instance instance)
    {
        var statusTask = new StatusTask<bool>($"Destroy {instance.Name}");
        statusTask.Start("Destroying container...");

        // Execute destroy operation in background
        _ = ExecuteDestroyInstanceAsync(statusTask, instance);

        return statusTask;
    }

    private async Task ExecuteDestroyInstanceAsync(StatusTask<bool> statusTask, Instance instance)
    {
        try
        {
            var containerName = GetContainerName(instance);

            if (string.IsNullOrEmpty(containerName))
            {
                statusTask.Fail(new InvalidOperationException("Container name not found"), "Container name not found");
                return;
            }

            _logger?.LogInformation("Destroying Docker container {ContainerName}", containerName);
            statusTask.UpdateProgress(50, "Destroying container...");

            using var client = await CreateDockerClientAsync();
            if (client == null)
            {
                statusTask.Fail(new InvalidOperationException("Docker client not available"), "Docker not available");
                return;
            }

            var removeParams = new ContainerRemoveParameters
            {
                Force = true // Force removal even if running
            };

            // Force also removes a running container. The instance leaves the tracking dictionary
            // only after the removal succeeds, so a failed destroy keeps it available to the
            // callbacks.
            await client.Containers.RemoveContainerAsync(containerName, removeParams);

            // Remove from tracking dictionary after successful destruction
            _provisioningInstances.TryRemove(instance.Id, out _);

            _logger?.LogInformation("Container {ContainerName} destroyed", containerName);
            statusTask.Complete(true, "Container destroyed successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to destroy instance {InstanceId}", instance.Id);
            statusTask.Fail(ex, $"Failed to destroy container: {ex.Message}");
        }
    }

    #region IProvisioningOperations Implementation

    /// <summary>
    /// Creates a Docker container for provisioning.
    /// </summary>
    async Task<string> IProvisioningOperations.CreateInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Creating Docker container for provisioning {ProvisioningId}", state.Id);

        using var client = await CreateDockerClientAsync();
        if (client == null)
        {
            throw new InvalidOperationException("Docker client not available");
        }

        // Get container name and image from provider-specific data
        var containerName = state.ProviderSpecificData["container_name"];
        var dockerImage = state.ProviderSpecificData["docker_image"];

        // Get template for environment variables
        var template = await _templateService.GetTemplateAsync(state.TemplateId);
        if (template == null)
        {
            throw new InvalidOperationException($"Template not found: {state.TemplateId}");
        }

        // Pull the Docker image if not present
        _logger?.LogDebug("Pulling Docker image {Image}", dockerImage);
        // The pull waits until it finishes, and cancellation stops it. Progress messages are only
        // logged, and the call is made even when the image is already present locally.
        await client.Images.CreateImageAsync(
            new ImagesCreateParameters { FromImage = dockerImage },
            null,
            new Progress<JSONMessage>(m =>
            {
                if (!string.IsNullOrEmpty(m.Status))
                    _logger?.LogDebug("Docker pull: {Status}", m.Status);
            }),
            cancellationToken);

        // Build environment variables from template
        var envVars = new List<string>
        {
            $"{template.BrileVoSigningKeyEnvVar}={state.SigningKey}",
            $"ASPNETCORE_ENVIRONMENT={template.AspNetCoreEnvironment}",
            $"BRILEVO_USE_EMBEDDED_RPC={template.UseEmbeddedRpc.ToString().ToLowerInvariant()}",
            $"BRILEVO_USE_EMBEDDED_REDIS={template.UseEmbeddedRedis.ToString().ToLowerInvariant()}"
        };

        // Machine account (if provided by parent app)
        if (!string.IsNullOrEmpty(state.MachineAccountPublicKey))
        {
            envVars.Add($"BRILEVO_MACHINE_ACCOUNT={state.MachineAccountPublicKey}");
        }

        // Template-specific environment variables
        foreach (var kvp in template.AdditionalEnvironmentVariables)
        {
            envVars.Add($"{kvp.Key}={kvp.Value}");
        }

        // Port mappings from template
        var portBindings = new Dictionary<string, IList<PortBinding>>();
        var exposedPorts = new Dictionary<string, EmptyStruct>();
        // Each template port is published on the same host port over TCP. For example, port 8080
        // gives the key "8080/tcp" bound to host port "8080". Creating the container fails if that
        // host port is already taken.
        foreach (var port in template.DefaultConfiguration.DefaultPorts)
        {
            var portKey = $"{port}/tcp";
            exposedPorts[portKey] = default;
            portBindings[portKey] = new List<PortBinding> { new() { HostPort = port.ToString() } };
        }

        // Create and start container - use tail to keep it alive
        var createResponse = await client.Containers.CreateContainerAsync(new CreateContainerParameters
        {
            Image = dockerImage,
            Name = containerName,
            Env = envVars,
            ExposedPorts = exposedPorts,
            Entrypoint = new List<string> { "tail", "-f", "/dev/null" },
            HostConfig = new HostConfig
            {
                PortBindings = portBindings
            }
        }, cancellationToken);

        // Store container ID in the Instance object from _provisioningInstances
        if (_provisioningInstances.TryGetValue(state.InstanceId, out var docInstance))
        {
            docInstance.Metadata["container_id"] = createResponse.ID;
        }

        // A false result from StartContainerAsync means Docker reported the container as already
        // started or not started. It is treated as a failure.
        var started = await client.Containers.StartContainerAsync(containerName, new ContainerStartParameters(), cancellationToken);

        if (!started)
        {
            throw new InvalidOperationException($"Failed to start container {containerName}");
        }

        return state.InstanceId;
    }

    /// <summary>
    /// Starts an existing Docker container (resume operation).
    /// </summary>
    async Task IProvisioningOperations.StartExistingInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Starting existing Docker container for provisioning {ProvisioningId}", state.Id);

        using var client = await CreateDockerClientAsync();
        if (client == null)
        {
            throw new InvalidOperationException("Docker client not available");
        }

        var containerName = state.ProviderSpecificData["container_name"];

        // Start the existing container
        var started = await client.Containers.StartContainerAsync(containerName, new ContainerStartParameters(), cancellationToken);

        if (!started)
        {
            throw new InvalidOperationException($"Failed to start Docker container: {containerName}");
        }
    }

    /// <summary>
    /// Waits for the Docker container to be running.
    /// </summary>
    async Task<bool> IProvisioningOperations.WaitForRunningAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
    {
        using var client = await CreateDockerClientAsync();
        if (client == null)
        {
            throw new InvalidOperationException("Docker client not available");
        }

        var containerName = state.ProviderSpecificData["container_name"];

        // Check container status
        var inspect = await client.Containers.InspectContainerAsync(containerName, cancellationToken);
        // A single check with no polling: the method returns false while the container is not yet
        // running. Repeated calls, if any, are up to the caller.
        if (inspect.State.Running)
        {
            // Update port mappings in the Instance object
            if (_provisioningInstances.TryGetValue(state.InstanceId, out var docInstance))
            {
                docInstance.PortMappings = ConvertPortBindings(inspect.NetworkSettings?.Ports);
                docInstance.Status = InstanceStatus.Running;
            }
            return true;
        }

        return false;
    }

    /// <summary>
    /// No-op for Docker - SSH keys not needed for local containers.
    /// </summary>
    Task<bool> IProvisioningOperations.AttachSshKeyAsync(InstanceProvisioningState state, string publicKey, CancellationToken cancellationToken)
    {
        // Docker containers don't need SSH for our use case
        // The container is already running our app
        return Task.FromResult(true);
    }

    /// <summary>
    /// Uploads a file to the container.
    /// </summary>
    async Task<bool> IProvisioningOperations.UploadFileAsync(InstanceProvisioningState state, string remotePath, byte[] content, CancellationToken cancellationToken)
    {
        // Get the actual Instance object from _provisioningInstances
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return false;
        }

        return await _fileService.WriteFileBytesAsync(instance, remotePath, content);
    }

    /// <summary>
    /// Reads a file from the container.
    /// </summary>
    async Task<string?> IProvisioningOperations.DownloadFileAsync(InstanceProvisioningState state, string remotePath, CancellationToken cancellationToken)
    {
        // Get the actual Instance object from _provisioningInstances
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return null;
        }

        return await _fileService.ReadFileContentAsync(instance, remotePath, RetryProfile.Provisioning);
    }

    /// <summary>
    /// Executes a command in the container.
    /// </summary>
    async Task<(bool success, string output, string error)> IProvisioningOperations.ExecuteCommandAsync(InstanceProvisioningState state, string command, CancellationToken cancellationToken)
    {
        // Get the actual Instance object from _provisioningInstances
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return (false, "", "Instance not found");
        }

        return await _fileService.ExecuteCommandAsync(instance, command, null, RetryProfile.Provisioning);
    }

    /// <summary>
    /// Creates a directory in the container.
    /// </summary>
    async Task<bool> IProvisioningOperations.CreateDirectoryAsync(InstanceProvisioningState state, string remotePath, CancellationToken cancellationToken)
    {
        // Get the actual Instance object from _provisioningInstances
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return false;
        }

        // The path is wrapped in single quotes, and each embedded quote becomes '\'' so the shell
        // reads it literally. For example, a'b becomes 'a'\''b'. A null path yields '' as the
        // argument.
        var quotedPath = "'" + remotePath?.Replace("'", "'\\''") + "'";
        var (success, _, _) = await _fileService.ExecuteCommandAsync(instance, $"mkdir -p {quotedPath}", null, RetryProfile.Provisioning);
        return success;
    }

    /// <summary>
    /// Gets the actual Instance object for callbacks that need it.
    /// </summary>
    Instance? IProvisioningOperations.GetInstance(InstanceProvisioningState state)
    {
        _provisioningInstances.TryGetValue(state.InstanceId, out var instance);
        return instance;
    }

    #endregion

    #region Credential Management Implementation

    /// <summary>
    /// Gets the credential fields required by this provider.
    /// Docker provider requires no credentials - just Docker Desktop installed.
    /// </summary>
    public override List<CredentialField> GetRequiredCredentials()
    {
        return new List<CredentialField>();
    }

    /// <summary>
    /// Validates Docker connection.
    /// Checks if local Docker is available or remote connection works.
    /// </summary>
    public override async Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings)
    {
        var dockerSettings = settings as DockerAppSettings;
        if (dockerSettings == null)
        {
            return new CredentialValidationResult { IsValid = false, Message = "Invalid settings type" };
        }

        if (!dockerSettings.IsEnabled)
        {
            return new CredentialValidationResult
            {
                IsValid = true,
                Message = "Docker provider is disabled"
            };
        }

        try
        {
            // Try to connect to Docker
            var config = dockerSettings.EndpointType == DockerEndpointType.Remote && !string.IsNullOrEmpty(dockerSettings.RemoteHost)
                ? new DockerClientConfiguration(new Uri($"tcp://{dockerSettings.RemoteHost}:{dockerSettings.RemotePort}"))
                : new DockerClientConfiguration(GetLocalDockerEndpoint());

            using var client = config.CreateClient();
            // A version request is the connection test. Any transport or daemon error is reported
            // as an invalid result instead of being thrown.
            var version = await client.System.GetVersionAsync();

            return new CredentialValidationResult
            {
                IsValid = true,
                Message = $"Connected to Docker {version.Version}"
            };
        }
        catch (Exception ex)
        {
            return new CredentialValidationResult
            {
                IsValid = false,
                Message = $"Failed to connect to Docker: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Stores Docker settings.
    /// </summary>
    public override async Task StoreSettingsAsync(IProviderAppSettings settings)
    {
        var dockerSettings = settings as DockerAppSettings;
        if (dockerSettings == null)
        {
            throw new ArgumentException("Invalid settings type", nameof(settings));
        }

        var appSettings = _appSettingsService.Settings;
        // When there are no loaded app settings, nothing is saved and no error is raised.
        if (appSettings != null)
        {
            // Store Docker-specific settings
            appSettings.SetProviderSettings(dockerSettings);
            await _secureStorage.StoreAppSettingsAsync(appSettings);

            _logger?.LogInformation("Docker settings stored");
        }
    }

    /// <summary>
    /// Loads credential status for display.
    /// </summary>
    public override Task<Dictionary<string, string>> LoadCredentialStatusAsync()
    {
        var result = new Dictionary<string, string>();

        try
        {
            var settings = _appSettingsService.Settings?.GetProviderSettings<DockerAppSettings>();

            if (settings == null || !settings.IsEnabled)
            {
                result["status"] = "Disabled";
            }
            else
            {
                result["status"] = settings.EndpointType == DockerEndpointType.Remote
                    ? $"Remote: {settings.RemoteHost}:{settings.RemotePort}"
                    : "Local Docker";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to load Docker credential status");
            result["status"] = "Error loading";
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// Clears Docker settings.
    /// </summary>
    public override async Task ClearSettingsAsync()
    {
        try
        {
            var appSettings = _appSettingsService.Settings;
            if (appSettings != null)
            {
                // Reset to default (disabled) settings
                appSettings.SetProviderSettings(new DockerAppSettings());
                await _secureStorage.StoreAppSettingsAsync(appSettings);

                _logger?.LogInformation("Docker settings cleared");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to clear Docker settings");
            // The error is logged and then rethrown, so the caller still sees the failure.
            throw;
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Extracts container name from instance metadata or ID.
    /// </summary>
    private static string? GetContainerName(Instance instance)
    {
        // First try metadata
        if (instance.Metadata.TryGetValue("container_name", out var name))
        {
            return name?.ToString();
        }

        // Try extracting from instance ID (docker_<name>)
        if (instance.Id.StartsWith("docker_"))
        {
            return instance.Id[7..];
        }

        return null;
    }

    /// <summary>
    /// Converts Docker port bindings to our PortMapping format.
    /// </summary>
    private static Dictionary<string, List<PortMapping>> ConvertPortBindings(IDictionary<string, IList<PortBinding>>? portBindings)
    {
        var result = new Dictionary<string, List<PortMapping>>();

        if (portBindings == null)
            return result;

        foreach (var kvp in portBindings)
        {
            var mappings = new List<PortMapping>();
            foreach (var binding in kvp.Value)
            {
                mappings.Add(new PortMapping
                {
                    HostIp = string.IsNullOrEmpty(binding.HostIP) ? "0.0.0.0" : binding.HostIP,
                    HostPort = binding.HostPort
                });
            }
            result[kvp.Key] = mappings;
        }

        return result;
    }

    /// <summary>
    /// Converts port list to our PortMapping format.
    /// </summary>
    private static Dictionary<string, List<PortMapping>> ConvertPortList(IList<Port>? ports)
    {
        var result = new Dictionary<string, List<PortMapping>>();

        if (ports == null)
            return result;

        foreach (var port in ports)
        {
            // The key has the "port/protocol" form, for example "8080/tcp", to match the keys
            // produced by ConvertPortBindings. The same private port bound more than once collects
            // into one list.
            var key = $"{port.PrivatePort}/{port.Type}";
            if (!result.ContainsKey(key))
            {
                result[key] = new List<PortMapping>();
            }

            result[key].Add(new PortMapping
            {
                HostIp = string.IsNullOrEmpty(port.IP) ? "0.0.0.0" : port.IP,
                HostPort = port.PublicPort.ToString()
            });
        }

        return result;
    }

    #endregion
}
