/*
 * Deploys BrileVo Docker containers onto virtual machines that users register with an SSH host,
 * port, user and private key, and shows each registered VM as a zero-cost offer. Registered VMs
 * live in provider settings and their keys in secure storage. Docker commands on the host open a
 * fresh SSH connection per call, while commands inside a container go through the file service.
 * Creating or starting an instance records it in two in-memory maps keyed by instance ID and hands
 * a provisioning state to a background task, which calls back through the explicit
 * IProvisioningOperations members. Discovery and single lookups rebuild instances from docker ps
 * and docker inspect output, not from those maps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Templates;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Certificates;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Tasks;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace CaldaDex.Services.Hosts.PrivateVM;

/// <summary>
/// Private VM hosting provider implementation that deploys to user-managed virtual machines.
/// Each VM is registered with an SSH connection; BrileVo is deployed as Docker containers.
/// </summary>
public class PrivateVMHostingProvider : HostingProviderBase, IProvisioningOperations
{
    /// <summary>
    /// Also returned by FileService. It runs commands and file transfers inside a container for a
    /// given Instance, and the constructor links it back to this provider.
    /// </summary>
    private readonly PrivateVMFileService _fileService;
    private readonly IBrileVoTemplateService _templateService;
    private readonly SshKeyService _sshKeyService;
    private readonly CertificateService _certificateService;
    private readonly IWalletService _walletService;
    private readonly IBrileVoService _brileVoService;
    
    public override string ProviderType => "PrivateVM";
    public override string ProviderDisplayName => "Private VMs";
    public override string ProviderDescription => "Deploy to your own virtual machines with SSH access. Your SSH keys are stored securely.";
    public override IHostFileService FileService => _fileService;
    
    // Track provisioning instances for file operations
    private readonly ConcurrentDictionary<string, Instance> _provisioningInstances = new();
    /// <summary>
    /// Both maps use the same instance ID as key. The first holds the Instance objects that the
    /// IProvisioningOperations file and command members need. The second caches the VM so
    /// WaitForRunningAsync can skip a settings lookup. CreateInstanceAsync and StartInstanceAsync
    /// fill both maps, and destroying an instance removes both entries. Instances found only
    /// through ListInstancesAsync or GetInstanceAsync are never added, so provisioning file calls
    /// for them report not found.
    /// </summary>
    private readonly ConcurrentDictionary<string, PrivateVMEntry> _vmEntries = new(); // instanceId -> VM entry
    
    public PrivateVMHostingProvider(
        PrivateVMFileService fileService,
        ISecureStorage secureStorage,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        IBrileVoTemplateService templateService,
        SshKeyService sshKeyService,
        CertificateService certificateService,
        IWalletService walletService,
        IBrileVoService brileVoService,
        ILogger<HostingProviderBase>? logger) 
        : base(secureStorage, masterPasswordService, appSettingsService, logger)
    {
        // Each injected service is rejected when null. The logger parameter is nullable, which is
        // why every log call in this class uses the null-conditional operator. After these checks
        // the file service is handed this provider.
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _sshKeyService = sshKeyService ?? throw new ArgumentNullException(nameof(sshKeyService));
        _certificateService = certificateService ?? throw new ArgumentNullException(nameof(certificateService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _brileVoService = brileVoService ?? throw new ArgumentNullException(nameof(brileVoService));
        
        // Set provider reference in file service to avoid circular dependency
        _fileService.SetProvider(this);
    }
    
    #region Core Hosting Operations
    
    /// <summary>
    /// Turns every registered VM into one Offer whose Id is the VM Id. CreateInstanceAsync later
    /// passes that Id to GetVMByIdAsync to find the VM again. Hardware fields are zero, the rate is
    /// free and every offer is marked compatible.
    /// </summary>
    public override async Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria)
    {
        try
        {
            _logger?.LogDebug("Searching for offers from private VMs");
            
            // Get registered VMs from settings
            var settings = await GetSettingsAsync<PrivateVMAppSettings>();
            // Null settings, a null VM list and an empty list all end here with an empty result.
            if (settings?.VMs == null || settings.VMs.Count == 0)
            {
                _logger?.LogDebug("No private VMs registered");
                return new List<Offer>();
            }
            
            // Transform VMs to offers
            var offers = settings.VMs.Select(vm => new Offer
            {
                Id = vm.Id, // Use VM Id as offer ID
                Provider = this,
                GpuModel = "N/A", // VMs don't have a fixed GPU model
                GpuMemoryGB = 0,
                MemoryGB = 0,
                VCpuCount = 0,
                StorageGB = 0,
                HourlyRate = 0.0m, // VMs have no inherent hourly rate
                Location = vm.Name,
                ReliabilityScore = 1.0f,
                IsCompatible = true,
                Metadata = new Dictionary<string, object>
                {
                    ["private_vm_id"] = vm.Id,
                    ["vm_name"] = vm.Name,
                    ["vm_host"] = vm.SshHost,
                    ["vm_port"] = vm.SshPort,
                    ["vm_username"] = vm.SshUsername
                }
            }).ToList();
            
            _logger?.LogInformation("Found {Count} private VM offers", offers.Count);
            return offers;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to search private VM offers");
            // Any exception while reading settings is logged and becomes an empty list instead of
            // propagating.
            return new List<Offer>();
        }
    }
    
    /// <summary>
    /// Returns at once with a StatusTask while the real work runs in the background provisioning
    /// task. The VM lookup blocks the calling thread while settings load. An unknown offer Id
    /// produces a task that is already failed rather than an exception.
    /// </summary>
    public override StatusTask<Instance> CreateInstanceAsync(Offer offer, BrileVoTemplate template, string? machineAccountPublicKey = null)
    {
        // For private VMs, creating an instance means deploying BrileVo on the VM (starting a container).
        // We need the VM entry from the offer.
        var vm = GetVMByIdAsync(offer.Id).GetAwaiter().GetResult(); // Synchronous for simplicity
        // The task name is built from the template alone because no VM is known on this path.
        if (vm == null)
        {
            var errorStatusTask = new StatusTask<Instance>($"Create {template.Name}");
            errorStatusTask.Fail(new InvalidOperationException($"VM not found: {offer.Id}"), $"VM not found");
            return errorStatusTask;
        }
        
        // Generate instance ID (will be used for container name)
        var containerName = $"brilevo_{template.Id}_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
        // The container name combines the template Id with the UTC time to the second, in the form
        // brilevo_{templateId}_{yyyyMMdd_HHmmss}. The instance ID adds privatevm_ and the VM Id in
        // front, and the VM Id itself is privatevm_ plus 32 hex digits. GetInstanceAsync relies on
        // this layout to split the ID back into VM Id and container name.
        var instanceId = $"privatevm_{vm.Id}_{containerName}";
        
        // Create pending instance
        var instance = new Instance
        {
            Id = instanceId,
            Name = $"{template.Name} on VM '{vm.Name}'",
            Status = InstanceStatus.Creating,
            StatusMessage = "Deployment starting...",
            BrileVoTemplate = template,
            HostingProvider = this,
            SshHost = vm.SshHost,
            SshPort = vm.SshPort,
            PublicIpAddress = vm.SshHost,
            CreatedAt = DateTime.UtcNow,
            HourlyRate = 0.0m, // VMs have no inherent hourly rate
            MachineAccountPublicKey = machineAccountPublicKey,
            Metadata = new Dictionary<string, object>
            {
                ["private_vm_id"] = vm.Id,
                ["container_name"] = containerName,
                ["ssh_username"] = vm.SshUsername
            }
        };
        
        // Store in tracking
        _provisioningInstances[instanceId] = instance;
        // Both entries must exist before the task starts, because the provisioning callbacks for
        // upload, download, commands and GetInstance look the instance up in these maps by ID.
        _vmEntries[instanceId] = vm;
        
        // Create provisioning state
        var state = new InstanceProvisioningState
        {
            Id = Guid.NewGuid().ToString(),
            InstanceId = instanceId,
            TemplateId = template.Id,
            OfferId = offer.Id,
            MachineAccountPublicKey = machineAccountPublicKey,
            Phase = ProvisioningPhase.NotStarted,
            IsFirstDeployment = true,
            SshHost = vm.SshHost,
            SshPort = vm.SshPort,
            ProviderTypeName = ProviderType,
            ProviderSpecificData = new Dictionary<string, string>
            {
                ["container_name"] = containerName,
                ["docker_image"] = template.DockerImage,
                ["vm_id"] = vm.Id,
                ["ssh_username"] = vm.SshUsername
            }
        };
        
        // Create and start provisioning task
        var task = new InstanceProvisioningTask(state, this, _sshKeyService, _certificateService, 
            templateId => _templateService.GetTemplateAsync(templateId), _walletService, _brileVoService, _logger);
        // The task is started without being awaited, and callers follow progress through the
        // returned object. ProviderSpecificData carries container_name, docker_image, vm_id and
        // ssh_username. The IProvisioningOperations members read these keys with the indexer, so a
        // missing key there throws KeyNotFoundException.
        _ = task.ResumeAsync();
        return task;
    }
    
    /// <summary>
    /// Collects instances from every registered VM by listing Docker containers over SSH and
    /// keeping only those whose image matches a known template. A failure on one VM is logged and
    /// skipped so the other VMs are still scanned.
    /// </summary>
    public override async Task<List<Instance>> ListInstancesAsync(CancellationToken cancellationToken = default)
    {
        var instances = new List<Instance>();
        
        try
        {
            _logger?.LogDebug("Discovering containers on private VMs");
            
            // Get registered VMs from settings
            var settings = await GetSettingsAsync<PrivateVMAppSettings>();
            if (settings?.VMs == null || settings.VMs.Count == 0)
            {
                _logger?.LogDebug("No private VMs configured");
                return instances;
            }
            
            // Get all available templates to identify BrileVo containers
            var templates = await _templateService.GetTemplatesAsync();
            // Templates sharing the same DockerImage, even differing only by case, map to the
            // first such template.
            var templatesByImage = templates
                .GroupBy(t => t.DockerImage, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            
            // For each registered VM, query Docker over SSH for containers
            foreach (var vm in settings.VMs)
            {
                // Checked before each VM so a cancelled scan opens no further SSH connections.
                cancellationToken.ThrowIfCancellationRequested();
                
                try
                {
                    var vmInstances = await DiscoverContainersOnVMAsync(vm, templatesByImage, cancellationToken);
                    instances.AddRange(vmInstances);
                }
                catch (OperationCanceledException)
                {
                    // The per-VM handler lets OperationCanceledException through, but the outer
                    // catch below catches every Exception. Cancellation therefore ends the loop,
                    // is logged as an error, and the method still returns the instances gathered
                    // so far.
                    throw; // Re-throw cancellation
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to discover containers on VM {VmId} ({Host})", vm.Id, vm.SshHost);
                    // Continue with other VMs
                }
            }
            
            _logger?.LogInformation("Discovered {Count} private VM instances", instances.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to list private VM instances");
        }
        
        // Always returns a list, which may be empty or partial. No error escapes this method.
        return instances;
    }
    
    /// <summary>
    /// Discovers BrileVo containers on a specific VM by querying Docker over SSH.
    /// </summary>
    private async Task<List<Instance>> DiscoverContainersOnVMAsync(
        PrivateVMEntry vm,
        Dictionary<string, BrileVoTemplate> templatesByImage,
        CancellationToken cancellationToken)
    {
        // One SSH call lists every container on the VM. Each output line becomes an Instance when
        // its image matches a template. Each running container costs one more call to read its
        // machine account.
        var instances = new List<Instance>();
        
        // Execute Docker command to list all containers (running or stopped)
        var (success, output, error) = await ExecuteHostSshCommandAsync(vm, "docker ps -a --format '{{.ID}}|{{.Names}}|{{.Image}}|{{.Status}}|{{.CreatedAt}}'");
        
        // A failed command, including a failed SSH connection, is logged and treated as a VM with
        // no containers rather than as an error.
        if (!success)
        {
            _logger?.LogWarning("Failed to list containers on VM {VmId}: {Error}", vm.Id, error);
            return instances;
        }
        
        if (string.IsNullOrWhiteSpace(output))
        {
            _logger?.LogDebug("No containers found on VM {VmId}", vm.Id);
            return instances;
        }
        
        // Parse each line of output
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // Parse format: ID|Names|Image|Status|CreatedAt
            var parts = line.Trim().Split('|', StringSplitOptions.None);
            // Split with None keeps empty fields, so every field stays at its position. A line
            // with fewer than four fields is skipped.
            if (parts.Length < 4)
            {
                continue; // Not enough parts
            }
            
            // By position the fields are container ID, name, image and status text. The status is
            // docker's readable form, such as Up 2 hours.
            var containerId = parts[0];
            var containerName = parts[1];
            var imageName = parts[2];
            var statusText = parts[3];
            
            // Check if this container is an BrileVo container by matching image
            if (!templatesByImage.TryGetValue(imageName, out var template))
            {
                // The image lookup ignores case but is otherwise exact. A container run from an
                // image string that differs from a template's DockerImage, for example by an added
                // tag, is not treated as a BrileVo container.
                _logger?.LogDebug("Container {ContainerName} on VM {VmId} uses unknown image {Image}, skipping", 
                    containerName, vm.Id, imageName);
                continue;
            }
            
            // The instance ID built below follows the same pattern as CreateInstanceAsync, so a
            // container that method started is reported under the same ID. GetInstanceAsync can
            // split any such ID back into VM Id and container name.
            _logger?.LogDebug("Found BrileVo container {ContainerName} on VM {VmId} using template {TemplateId}", 
                containerName, vm.Id, template.Id);
            
            // Determine instance status based on container status
            var status = ParseDockerStatus(statusText);
            
            // Generate instance ID for discovered container (different from provisioning instance ID)
            var instanceId = $"privatevm_{vm.Id}_{containerName}";
            
            // Create instance object
            var instance = new Instance
            {
                Id = instanceId,
                Name = $"{template.Name} on VM '{vm.Name}'",
                Status = status,
                StatusMessage = statusText,
                BrileVoTemplate = template,
                HostingProvider = this,
                SshHost = vm.SshHost,
                SshPort = vm.SshPort,
                PublicIpAddress = vm.SshHost,
                HourlyRate = 0.0m, // VMs have no inherent hourly rate
                Metadata = new Dictionary<string, object>
                {
                    ["private_vm_id"] = vm.Id,
                    ["container_name"] = containerName,
                    ["container_id"] = containerId,
                    ["ssh_username"] = vm.SshUsername
                }
            };
            
            // Try to get machine account public key from container environment
            if (status == InstanceStatus.Running)
            {
                // Reading the variable runs printenv inside the container, so it is only tried for
                // running containers. Any failure leaves the key unset and still keeps the
                // instance.
                try
                {
                    var machineAccount = await GetMachineAccountFromContainerAsync(instance);
                    if (!string.IsNullOrEmpty(machineAccount))
                    {
                        instance.MachineAccountPublicKey = machineAccount;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogDebug(ex, "Could not retrieve machine account from container {ContainerName}", containerName);
                    // Continue without machine account
                }
            }
            
            // Stopped, created and unknown-status containers are still listed, only without a
            // machine account.
            instances.Add(instance);
        }
        
        return instances;
    }
    
    /// <summary>
    /// Lowercasing first lets docker ps text such as Up 2 hours or Exited (0) and docker inspect
    /// states such as running or exited share one mapping. The tests run in order. Text starting
    /// with up, or equal to running, is Running, so Up 3 days becomes Running. Restarting maps to
    /// Creating. Exited, created and paused map to Stopped. Anything else, such as dead or
    /// removing, is Unknown.
    /// </summary>
    private InstanceStatus ParseDockerStatus(string statusText)
    {
        // Docker status examples: "Up 2 hours", "Exited (0) 3 days ago", "Created", "Restarting", "Paused"
        var lower = statusText.ToLowerInvariant();
        
        if (lower.StartsWith("up") || lower == "running")
            return InstanceStatus.Running;
        else if (lower.StartsWith("exited"))
            return InstanceStatus.Stopped;
        else if (lower.Contains("restarting"))
            return InstanceStatus.Creating; // Transitional
        else if (lower.Contains("created"))
            return InstanceStatus.Stopped; // Container exists but never started
        else if (lower.Contains("paused"))
            return InstanceStatus.Stopped;
        else
            return InstanceStatus.Unknown;
    }
    
    /// <summary>
    /// Returns the container's BRILEVO_MACHINE_ACCOUNT value only when it passes a shape check, and
    /// null otherwise. Exceptions are swallowed, so a stopped container, a failed command and an
    /// unset variable all give null.
    /// </summary>
    private async Task<string?> GetMachineAccountFromContainerAsync(Instance instance)
    {
        try
        {
            // Execute command in container to get environment variable
            var (success, output, _) = await _fileService.ExecuteCommandAsync(instance, "printenv BRILEVO_MACHINE_ACCOUNT", null, RetryProfile.Provisioning);
            if (success && !string.IsNullOrWhiteSpace(output))
            {
                // Trim strips the newline that printenv prints after the value. Without it, a
                // 56-character key would be measured as 57 characters and rejected.
                var machineAccount = output.Trim();
                // Validate it looks like a Stellar public key (starts with 'G' and 56 chars)
                if (machineAccount.StartsWith("G") && machineAccount.Length == 56)
                {
                    return machineAccount;
                }
            }
            return null;
        }
        catch
        {
            return null; // Container may be stopped or command failed
        }
    }
    
    /// <summary>
    /// Rebuilds an instance from its ID alone by asking Docker on the VM for the container's state
    /// and image. A malformed ID, an unknown VM, a failed inspect or any exception all give null.
    /// </summary>
    public override async Task<Instance?> GetInstanceAsync(string instanceId)
    {
        try
        {
            // Instance ID format: privatevm_{vmId}_{containerName}, where vmId is privatevm_{guid}
            var parts = instanceId.Split('_', 4, StringSplitOptions.None);
            // Fewer than four parts, or a first part other than privatevm, means the ID does not
            // follow this provider's pattern.
            if (parts.Length < 4 || parts[0] != "privatevm")
            {
                _logger?.LogWarning("Invalid private VM instance ID format: {InstanceId}", instanceId);
                return null;
            }
            
            // The split limit of 4 keeps underscores inside the container name. For example,
            // privatevm_privatevm_abc123_brilevo_t1_{stamp} splits into privatevm, privatevm,
            // abc123 and brilevo_t1_{stamp}, which gives VM Id privatevm_abc123. This works
            // because VM Ids made by RegisterVMAsync contain exactly one underscore.
            var vmId = parts[1] + "_" + parts[2];
            var containerName = parts[3];
            
            // Find the VM entry
            var vm = await GetVMByIdAsync(vmId);
            if (vm == null)
            {
                _logger?.LogWarning("VM not found for instance {InstanceId}", instanceId);
                return null;
            }
            
            // Query Docker for container status
            var (success, output, _) = await ExecuteHostSshCommandAsync(vm, $"docker inspect --format='{{{{.State.Status}}}}|{{{{.Config.Image}}}}' {QuoteShellArgument(containerName)}");
            
            // In the interpolated command, {{{{ and }}}} come out as {{ and }}, the Go template
            // braces docker inspect expects. A container that does not exist makes docker inspect
            // exit with a nonzero status, so failure here is reported as not found.
            if (!success)
            {
                _logger?.LogWarning("Container {ContainerName} not found on VM {VmId}", containerName, vmId);
                return null;
            }
            
            // Parse output
            var statusParts = output.Trim().Split('|', StringSplitOptions.None);
            // Missing fields fall back to unknown and an empty image. Odd output therefore still
            // produces an instance, whose status ParseDockerStatus sets to Unknown.
            var statusText = statusParts.Length > 0 ? statusParts[0] : "unknown";
            var imageName = statusParts.Length > 1 ? statusParts[1] : string.Empty;
            
            // Find matching template
            var template = await _templateService.GetTemplateByImageIdAsync(imageName);
            
            // Unlike discovery, an image with no matching template still yields an instance, with
            // a null template and a generic name. No machine account is read on this path.
            var instance = new Instance
            {
                Id = instanceId,
                Name = template != null ? $"{template.Name} on VM '{vm.Name}'" : $"Container on VM '{vm.Name}'",
                Status = ParseDockerStatus(statusText),
                StatusMessage = statusText,
                BrileVoTemplate = template,
                HostingProvider = this,
                SshHost = vm.SshHost,
                SshPort = vm.SshPort,
                PublicIpAddress = vm.SshHost,
                HourlyRate = 0.0m,
                Metadata = new Dictionary<string, object>
                {
                    ["private_vm_id"] = vm.Id,
                    ["container_name"] = containerName,
                    ["ssh_username"] = vm.SshUsername
                }
            };
            
            // The instance is built fresh on every call and is not added to the tracking maps.
            return instance;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get private VM instance {InstanceId}", instanceId);
            return null;
        }
    }
    
    
    /// <summary>
    /// Restarts an existing container through the same background provisioning task used for
    /// creation. The state carries the given signing key, the CreatingInstance phase and
    /// IsFirstDeployment false. The method fails at once when the metadata lacks a VM or container,
    /// or the VM is no longer registered.
    /// </summary>
    public override StatusTask<Instance> StartInstanceAsync(Instance instance, string signingKey, string? machineAccountPublicKey = null)
    {
        var (vm, containerName) = GetVMAndContainerFromInstance(instance);
        if (vm == null || string.IsNullOrEmpty(containerName))
        {
            var errorStatusTask = new StatusTask<Instance>($"Start {instance.Name}");
            errorStatusTask.Fail(new InvalidOperationException("VM or container not found"), "VM or container not found");
            return errorStatusTask;
        }
        
        // Store instance and VM for file operations
        _provisioningInstances[instance.Id] = instance;
        // Registering here, before the task starts, lets the provisioning file and command
        // callbacks find the instance. A discovered instance gains map entries only through this
        // call.
        _vmEntries[instance.Id] = vm;
        
        // Create provisioning state
        var state = new InstanceProvisioningState
        {
            Id = Guid.NewGuid().ToString(),
            InstanceId = instance.Id,
            TemplateId = instance.BrileVoTemplate?.Id ?? "",
            SigningKey = signingKey,
            SigningKeyDerived = true,
            MachineAccountPublicKey = machineAccountPublicKey ?? instance.MachineAccountPublicKey,
            Phase = ProvisioningPhase.CreatingInstance, // Start at beginning
            IsFirstDeployment = false,
            SshHost = vm.SshHost,
            SshPort = vm.SshPort,
            ProviderTypeName = ProviderType,
            ProviderSpecificData = new Dictionary<string, string>
            {
                ["container_name"] = containerName,
                ["docker_image"] = instance.BrileVoTemplate?.DockerImage ?? "",
                ["vm_id"] = vm.Id,
                ["ssh_username"] = vm.SshUsername
            }
        };
        
        // Create and start provisioning task
            var task = new InstanceProvisioningTask(state, this, _sshKeyService, _certificateService,
            templateId => _templateService.GetTemplateAsync(templateId), _walletService, _brileVoService, _logger);
        // When no machine account is passed, the one stored on the instance is reused; for
        // discovered instances that comes from the container environment. The template Id and
        // image become empty strings when the instance has no template, as happens for instances
        // GetInstanceAsync builds from unmatched images.
        _ = task.ResumeAsync();
        return task;
    }
    
    /// <summary>
    /// Returns a started StatusTask at once. ExecuteStopInstanceAsync later completes or fails it
    /// in the background.
    /// </summary>
    public override StatusTask<bool> StopInstanceAsync(Instance instance)
    {
        var statusTask = new StatusTask<bool>($"Stop {instance.Name}");
        statusTask.Start("Stopping container...");
        
        // Execute stop in background
        _ = ExecuteStopInstanceAsync(statusTask, instance);
        
        return statusTask;
    }
    
    /// <summary>
    /// Runs docker stop on the host. The shared Instance is marked Stopped only on exit status 0,
    /// so a failed stop leaves its status unchanged. Exceptions are reported through the task and
    /// never thrown, because nothing awaits this method.
    /// </summary>
    private async Task ExecuteStopInstanceAsync(StatusTask<bool> statusTask, Instance instance)
    {
        try
        {
            var (vm, containerName) = GetVMAndContainerFromInstance(instance);
            if (vm == null || string.IsNullOrEmpty(containerName))
            {
                statusTask.Fail(new InvalidOperationException("VM or container not found"), "VM or container not found");
                return;
            }
            
            _logger?.LogInformation("Stopping container {ContainerName} on VM {VmId}", containerName, vm.Id);
            // The single SSH call is the whole operation, so progress is reported once, at 50,
            // before it runs.
            statusTask.UpdateProgress(50, "Stopping container...");
            
            // SSH to VM and stop Docker container
            var (success, _, error) = await ExecuteHostSshCommandAsync(vm, $"docker stop {QuoteShellArgument(containerName)}");
            
            if (!success)
            {
                // The failure message carries docker's standard error text, or the exception
                // message when SSH itself failed.
                statusTask.Fail(new InvalidOperationException($"Failed to stop container: {error}"), $"Failed to stop: {error}");
                return;
            }
            
            // Update instance status
            instance.UpdateStatusAndMessage(InstanceStatus.Stopped, "Container stopped");
            
            // Complete task
            statusTask.Complete(true, "Container stopped successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to stop instance {InstanceId}", instance.Id);
            statusTask.Fail(ex, $"Failed to stop: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Same pattern as stopping: the started task is returned immediately and finished by
    /// ExecuteDestroyInstanceAsync.
    /// </summary>
    public override StatusTask<bool> DestroyInstanceAsync(Instance instance)
    {
        var statusTask = new StatusTask<bool>($"Destroy {instance.Name}");
        statusTask.Start("Destroying container...");
        
        // Execute destroy in background
        _ = ExecuteDestroyInstanceAsync(statusTask, instance);
        
        return statusTask;
    }
    
    /// <summary>
    /// Removes the container with docker rm -f, which also stops it if it is running. A failed
    /// removal is only logged. The tracking entries are dropped and the task completes with true
    /// either way, so a container that was already gone still counts as destroyed.
    /// </summary>
    private async Task ExecuteDestroyInstanceAsync(StatusTask<bool> statusTask, Instance instance)
    {
        try
        {
            var (vm, containerName) = GetVMAndContainerFromInstance(instance);
            if (vm == null || string.IsNullOrEmpty(containerName))
            {
                statusTask.Fail(new InvalidOperationException("VM or container not found"), "VM or container not found");
                return;
            }
            
            _logger?.LogInformation("Destroying container {ContainerName} on VM {VmId}", containerName, vm.Id);
            statusTask.UpdateProgress(50, "Destroying container...");
            
            // SSH to VM and remove Docker container
            var (success, _, error) = await ExecuteHostSshCommandAsync(vm, $"docker rm -f {QuoteShellArgument(containerName)}");
            
            if (!success)
            {
                // Container might not exist, check error
                _logger?.LogWarning("Failed to remove container (may not exist): {Error}", error);
                // Continue anyway - maybe container already removed
            }
            
            // Remove from tracking
            _provisioningInstances.TryRemove(instance.Id, out _);
            // With both map entries gone, later provisioning callbacks for this ID return not
            // found.
            _vmEntries.TryRemove(instance.Id, out _);
            
            _logger?.LogInformation("Container {ContainerName} destroyed on VM {VmId}", containerName, vm.Id);
            
            // Complete task
            statusTask.Complete(true, "Container destroyed successfully");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to destroy instance {InstanceId}", instance.Id);
            statusTask.Fail(ex, $"Failed to destroy: {ex.Message}");
        }
    }
    
    
    #endregion
    
    #region IProvisioningOperations Implementation
    
    /// <summary>
    /// Called by the provisioning task to create the container. It reads vm_id, container_name and
    /// docker_image from ProviderSpecificData with the indexer, so a missing key throws
    /// KeyNotFoundException. A missing template or VM, or a failed pull or run, throws
    /// InvalidOperationException, so the caller sees every failure as an exception.
    /// </summary>
    async Task<string> IProvisioningOperations.CreateInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Creating container for provisioning {ProvisioningId}", state.Id);
        
        // ProviderSpecificData is required (non-nullable property)
        // Get VM entry and container name from provider-specific data
        var vmId = state.ProviderSpecificData["vm_id"];
        var containerName = state.ProviderSpecificData["container_name"];
        var dockerImage = state.ProviderSpecificData["docker_image"];
        
        // Get template (to access environment variables and ports)
        var template = await _templateService.GetTemplateAsync(state.TemplateId);
        if (template == null)
        {
            throw new InvalidOperationException($"Template not found: {state.TemplateId}");
        }
        
        // Get VM entry
        var vm = await GetVMByIdAsync(vmId);
        if (vm == null)
        {
            throw new InvalidOperationException($"VM not found: {vmId}");
        }
        
        // Pull Docker image on VM (ensure latest version)
        _logger?.LogDebug("Pulling Docker image {Image} on VM {VmId}", dockerImage, vmId);
        // The pull runs before docker run, so the container starts from the image currently
        // published under that name. A failed pull stops here before anything is created on the
        // VM.
        var (pullSuccess, _, pullError) = await ExecuteHostSshCommandAsync(vm, $"docker pull {QuoteShellArgument(dockerImage)}");
        if (!pullSuccess)
        {
            throw new InvalidOperationException($"Failed to pull Docker image: {pullError}");
        }
        
        // Generate SSH keypair for instance management (same pattern as Vast.ai)
        var (privateKeyFile, publicKey) = await _sshKeyService.GenerateKeyPairAsync(state.InstanceId);
        
        // Build Docker run command with environment variables and port mappings
        // Default environment variables
        var envVars = new Dictionary<string, string>
        {
            [template.BrileVoSigningKeyEnvVar] = state.SigningKey!,
            ["ASPNETCORE_ENVIRONMENT"] = template.AspNetCoreEnvironment,
            ["BRILEVO_USE_EMBEDDED_RPC"] = template.UseEmbeddedRpc.ToString().ToLowerInvariant(),
            ["BRILEVO_USE_EMBEDDED_REDIS"] = template.UseEmbeddedRedis.ToString().ToLowerInvariant(),
            ["BRILEVO_SSH_PUBKEY"] = publicKey // Same as Vast.ai
        };
        
        // Add machine account if available
        if (!string.IsNullOrEmpty(state.MachineAccountPublicKey))
        {
            // Added only when a machine account is known. Otherwise
            // GetMachineAccountFromContainerAsync later finds the variable unset and returns null.
            envVars["BRILEVO_MACHINE_ACCOUNT"] = state.MachineAccountPublicKey!;
        }
        
        // Add additional environment variables from template
        foreach (var kvp in template.AdditionalEnvironmentVariables)
        {
            // Assigned after the defaults, so a template entry with the same key replaces a
            // default value, including the signing key variable or BRILEVO_SSH_PUBKEY.
            envVars[kvp.Key] = kvp.Value;
        }
        
        // Build port mapping arguments
        var portMappings = template.DefaultConfiguration.DefaultPorts
            .Select(p => $"-p {p}:{p}")
            .ToList();
        
        // Build environment variable arguments
        var envArgs = string.Join(" ", envVars.Select(kv => $"-e {kv.Key}='{kv.Value.Replace("'", "'\"'\"'")}'"));
        
        // Build complete Docker run command
        var portArgs = string.Join(" ", portMappings);
        // Each environment value is single-quoted with the same close, escape and reopen trick as
        // QuoteShellArgument, so the value a'b becomes 'a'"'"'b'. Keys are inserted without
        // quotes. Every value must be non-null because Replace is called on each. Ports use the
        // same number on host and container, so port 8080 gives -p 8080:8080.
        var runCmd = $"docker run -d --name {QuoteShellArgument(containerName)} {portArgs} {envArgs} {QuoteShellArgument(dockerImage)}";
        
        // Execute Docker run command on VM
        var (runSuccess, _, runError) = await ExecuteHostSshCommandAsync(vm, runCmd);
        
        if (!runSuccess)
        {
            throw new InvalidOperationException($"Failed to start container: {runError}");
        }
        
        // Store VM entry for this instance
        _vmEntries[state.InstanceId] = vm;
        
        // The VM was cached just above so WaitForRunningAsync can skip the settings lookup. The
        // returned ID is the one CreateInstanceAsync already chose, not Docker's container ID.
        _logger?.LogInformation("Container {ContainerName} created on VM {VmId}", containerName, vmId);
        return state.InstanceId;
    }
    
    /// <summary>
    /// Starts the container by name with docker start. It throws on an unknown VM or a nonzero
    /// exit, including when the container no longer exists.
    /// </summary>
    async Task IProvisioningOperations.StartExistingInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Starting existing container on VM for provisioning {ProvisioningId}", state.Id);
        
        // ProviderSpecificData is required (non-nullable property)
        var vmId = state.ProviderSpecificData["vm_id"];
        var containerName = state.ProviderSpecificData["container_name"];
        
        var vm = await GetVMByIdAsync(vmId);
        if (vm == null)
        {
            throw new InvalidOperationException($"VM not found: {vmId}");
        }
        
        // Start existing Docker container
        var (success, _, error) = await ExecuteHostSshCommandAsync(vm, $"docker start {QuoteShellArgument(containerName)}");
        
        if (!success)
        {
            // The error text comes from docker's standard error, or from the exception message
            // when SSH itself failed.
            throw new InvalidOperationException($"Failed to start container on VM: {error}");
        }
    }
    
    /// <summary>
    /// Makes one status check and returns whether the container's State.Status is exactly running;
    /// it does not wait or retry on its own. The VM comes from the cache when present, and
    /// otherwise is looked up in settings and then cached. On success the tracked Instance, if
    /// there is one, is set to Running.
    /// </summary>
    async Task<bool> IProvisioningOperations.WaitForRunningAsync(InstanceProvisioningState state, CancellationToken cancellationToken)
    {
        // Docker containers start quickly; check status
        var containerName = state.ProviderSpecificData["container_name"];
        
        // Get VM entry
        if (!_vmEntries.TryGetValue(state.InstanceId, out var vm))
        {
            vm = await GetVMByIdAsync(state.ProviderSpecificData["vm_id"]);
            if (vm == null)
            {
                throw new InvalidOperationException($"VM not found");
            }
            _vmEntries[state.InstanceId] = vm;
        }
        
        var (success, output, _) = await ExecuteHostSshCommandAsync(vm, $"docker inspect --format='{{{{.State.Status}}}}' {QuoteShellArgument(containerName)}");
        // A failed inspect, such as for a container that does not exist yet, gives false rather
        // than an exception.
        if (success && output.Trim() == "running")
        {
            // Update instance status
            if (_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
            {
                instance.Status = InstanceStatus.Running;
            }
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Nothing needs to happen on the VM: the container received BRILEVO_SSH_PUBKEY when it was
    /// run, so this always reports success.
    /// </summary>
    Task<bool> IProvisioningOperations.AttachSshKeyAsync(InstanceProvisioningState state, string publicKey, CancellationToken cancellationToken)
    {
        // Already attached via environment variable BRILEVO_SSH_PUBKEY in container
        return Task.FromResult(true);
    }
    
    /// <summary>
    /// Uploads through the file service into the container. Only instances tracked by
    /// CreateInstanceAsync or StartInstanceAsync can be reached; any other ID returns false.
    /// </summary>
    async Task<bool> IProvisioningOperations.UploadFileAsync(
        InstanceProvisioningState state,
        string remotePath,
        byte[] content,
        CancellationToken cancellationToken)
    {
        // Get instance from tracking
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return false;
        }
        
        // Upload file using our file service
        return await _fileService.WriteFileBytesAsync(instance, remotePath, content);
    }
    
    /// <summary>
    /// Downloads through the file service using the provisioning retry profile. An untracked
    /// instance gives null, the same value a missing file would give the caller.
    /// </summary>
    async Task<string?> IProvisioningOperations.DownloadFileAsync(
        InstanceProvisioningState state,
        string remotePath,
        CancellationToken cancellationToken)
    {
        // Get instance from tracking
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return null;
        }
        
        // Download file using our file service
        return await _fileService.ReadFileContentAsync(instance, remotePath, RetryProfile.Provisioning);
    }
    
    /// <summary>
    /// Runs the command inside the container, unlike ExecuteHostSshCommandAsync, which runs on the
    /// VM host. An untracked instance gives a failed result with the message Instance not found.
    /// </summary>
    async Task<(bool success, string output, string error)> IProvisioningOperations.ExecuteCommandAsync(
        InstanceProvisioningState state,
        string command,
        CancellationToken cancellationToken)
    {
        // Get instance from tracking
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return (false, "", "Instance not found");
        }
        
        // Execute command in container
        return await _fileService.ExecuteCommandAsync(instance, command, null, RetryProfile.Provisioning);
    }
    
    /// <summary>
    /// Uses mkdir -p inside the container, which also succeeds when the directory already exists or
    /// parent directories are missing.
    /// </summary>
    async Task<bool> IProvisioningOperations.CreateDirectoryAsync(
        InstanceProvisioningState state,
        string remotePath,
        CancellationToken cancellationToken)
    {
        // Get instance from tracking
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return false;
        }
        
        // Execute mkdir -p in container
        var (success, _, _) = await _fileService.ExecuteCommandAsync(instance, $"mkdir -p {remotePath}", null, RetryProfile.Provisioning);
        return success;
    }
    
    /// <summary>
    /// Returns null for any ID that is not in the provisioning map.
    /// </summary>
    Instance? IProvisioningOperations.GetInstance(InstanceProvisioningState state)
    {
        _provisioningInstances.TryGetValue(state.InstanceId, out var instance);
        return instance;
    }
    
    #endregion
    
    #region Configuration & Settings
    
    public override List<CredentialField> GetRequiredCredentials()
    {
        // Return empty list because Private VM credentials are per-VM
        // The UI will handle SSH credentials separately via PrivateVMAppSettings.VMs
        return new List<CredentialField>();
    }
    
    /// <summary>
    /// Accepts any settings object, because there is no provider-wide credential to check.
    /// Connectivity is tested per VM in RegisterVMAsync instead.
    /// </summary>
    public override Task<CredentialValidationResult> ValidateSettingsAsync(Models.App.IProviderAppSettings settings)
    {
        return Task.FromResult(new CredentialValidationResult { IsValid = true, Message = "Private VMs use per-VM credentials" });
    }
    
    /// <summary>
    /// Writes the settings into the shared app settings and persists them through secure storage. A
    /// settings object of any other type throws ArgumentException. When app settings are not
    /// loaded, nothing is saved and no error is raised; RegisterVMAsync and UnregisterVMAsync both
    /// save through this method.
    /// </summary>
    public override async Task StoreSettingsAsync(Models.App.IProviderAppSettings settings)
    {
        var privateVMSettings = settings as PrivateVMAppSettings;
        if (privateVMSettings == null)
        {
            throw new ArgumentException("Invalid settings type", nameof(settings));
        }
        
        var appSettings = _appSettingsService.Settings;
        if (appSettings != null)
        {
            appSettings.SetProviderSettings(privateVMSettings);
            await _secureStorage.StoreAppSettingsAsync(appSettings);
            _logger?.LogInformation("Private VM settings stored");
        }
    }
    
    /// <summary>
    /// Reports a single status entry, for example 2 VM(s) configured for two VMs. Null settings or
    /// a null list count as zero, and a read failure gives Error loading.
    /// </summary>
    public override async Task<Dictionary<string, string>> LoadCredentialStatusAsync()
    {
        var status = new Dictionary<string, string>();
        
        try
        {
            var settings = await GetSettingsAsync<PrivateVMAppSettings>();
            var vmCount = settings?.VMs?.Count ?? 0;
            status["status"] = vmCount > 0 ? $"{vmCount} VM(s) configured" : "No VMs configured";
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to load private VM credential status");
            status["status"] = "Error loading";
        }
        
        return status;
    }
    
    /// <summary>
    /// Replaces the provider settings with an empty PrivateVMAppSettings, which removes every VM
    /// registration from settings. Failures are logged and rethrown.
    /// </summary>
    public override async Task ClearSettingsAsync()
    {
        try
        {
            var appSettings = _appSettingsService.Settings;
            if (appSettings != null)
            {
                appSettings.SetProviderSettings(new PrivateVMAppSettings());
                await _secureStorage.StoreAppSettingsAsync(appSettings);
                _logger?.LogInformation("Private VM settings cleared");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to clear private VM settings");
            throw;
        }
    }
    
    #endregion
    
    #region Helper Methods
    
    /// <summary>
    /// Get VM entry by its ID from app settings.
    /// </summary>
    internal async Task<PrivateVMEntry?> GetVMByIdAsync(string vmId)
    {
        // Settings are read on every call. VM Ids are compared with exact ordinal equality, and
        // missing settings or a missing list give null.
        var settings = await GetSettingsAsync<PrivateVMAppSettings>();
        return settings?.VMs?.FirstOrDefault(v => v.Id == vmId);
    }
    
    /// <summary>
    /// Extract VM entry and container name from instance metadata.
    /// </summary>
    private (PrivateVMEntry? vm, string? containerName) GetVMAndContainerFromInstance(Instance instance)
    {
        // Both metadata keys must exist and be non-empty. The VM lookup can still return null
        // alongside a valid container name, so callers test both parts. The lookup blocks the
        // calling thread while settings load.
        if (!instance.Metadata.TryGetValue("private_vm_id", out var vmIdObj) ||
            !instance.Metadata.TryGetValue("container_name", out var containerNameObj))
        {
            return (null, null);
        }
        
        var vmId = vmIdObj?.ToString();
        var containerName = containerNameObj?.ToString();
        
        if (string.IsNullOrEmpty(vmId) || string.IsNullOrEmpty(containerName))
        {
            return (null, null);
        }
        
        var vm = GetVMByIdAsync(vmId).GetAwaiter().GetResult(); // Synchronous for simplicity
        return (vm, containerName);
    }
    
    /// <summary>
    /// Wrap a value in single quotes so the remote shell treats it as one literal argument.
    /// </summary>
    private static string QuoteShellArgument(string? value)
    {
        // Each embedded single quote becomes '"'"', which closes the quoted text, adds a
        // double-quoted single quote and reopens. For example, it's becomes 'it'"'"'s'. Null and
        // empty both become '', which the shell passes as one empty argument.
        return "'" + (value ?? string.Empty).Replace("'", "'\"'\"'") + "'";
    }
    
    /// <summary>
    /// Execute SSH command on a VM host (not inside container).
    /// Uses SshHost, SshPort, SshUsername from VM entry and private key from secure storage.
    /// </summary>
    /// <returns>Tuple of (success, standardOutput, standardError)</returns>
    internal async Task<(bool success, string output, string error)> ExecuteHostSshCommandAsync(
        PrivateVMEntry vm, 
        string command)
    {
        // Opens a new SSH connection for every command and disconnects in finally, so nothing is
        // reused between calls. Success means exit status 0. Standard output is returned
        // untouched, trailing newline included, which is why callers trim it. Any exception, from
        // connecting, a host key mismatch or the command timeout, is logged and returned as
        // failure with the exception message.
        try
        {
            // Create SSH client with VM's credentials
            using var sshClient = await CreateSshClientForVMAsync(vm);
            if (sshClient == null)
            {
                // A null client means the key was missing or could not be loaded; that cause is
                // logged in CreateSshClientForVMAsync.
                return (false, "", "Failed to create SSH client");
            }
            
            // Connect runs synchronously and blocks the calling thread; only Execute is moved to
            // the thread pool below.
            sshClient.Connect();
            
            try
            {
                // Execute command
                using var cmd = sshClient.CreateCommand(command);
                // A command that runs longer than five minutes raises a timeout exception, which
                // the outer catch turns into a failed result.
                cmd.CommandTimeout = TimeSpan.FromMinutes(5);
                
                var output = await Task.Run(() => cmd.Execute());
                var error = cmd.Error;
                var exitStatus = cmd.ExitStatus;
                
                return (exitStatus == 0, output, error);
            }
            finally
            {
                sshClient.Disconnect();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to execute SSH command on VM {VmId}", vm.Id);
            return (false, "", ex.Message);
        }
    }
    
    /// <summary>
    /// Create and configure SSH client for a specific VM.
    /// </summary>
    private async Task<SshClient?> CreateSshClientForVMAsync(PrivateVMEntry vm)
    {
        // Builds a client that authenticates with the VM's stored private key, but does not
        // connect it. A missing key or a key that fails to parse gives null.
        try
        {
            // Get SSH private key from secure storage
            var privateKeyPem = await GetSshPrivateKeyAsync(vm.Id);
            if (string.IsNullOrEmpty(privateKeyPem))
            {
                _logger?.LogWarning("No SSH private key found for VM {VmId}", vm.Id);
                return null;
            }
            
            // Create PrivateKeyFile from PEM string
            using var keyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(privateKeyPem));
            var privateKeyFile = new PrivateKeyFile(keyStream);
            
            // Create connection info
            var connectionInfo = new ConnectionInfo(
                vm.SshHost,
                vm.SshPort,
                vm.SshUsername,
                new PrivateKeyAuthenticationMethod(vm.SshUsername, privateKeyFile));
            
            // For a VM whose HostKeyFingerprint is null, the ??= stores the presented SHA-256
            // fingerprint, so the comparison is true. With a stored value, only an identical
            // fingerprint string sets CanTrust true; otherwise Connect fails and the caller's
            // catch reports the failure.
            var sshClient = new SshClient(connectionInfo);
            // Only the pinned host key is trusted; a VM with no pin yet is pinned by this connection.
            sshClient.HostKeyReceived += (_, e) => e.CanTrust = e.FingerPrintSHA256 == (vm.HostKeyFingerprint ??= e.FingerPrintSHA256);
            return sshClient;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to create SSH client for VM {VmId}", vm.Id);
            return null;
        }
    }
    
    /// <summary>
    /// Register a new private VM with SSH connectivity.
    /// </summary>
    public async Task<PrivateVMEntry> RegisterVMAsync(string name, string sshHost, int sshPort, string sshUsername, string sshPrivateKey)
    {
        // The steps run in a fixed order: test the connection with the given key, store the key
        // under the new VM Id, then add the entry to settings and save. A failed test or key store
        // throws before settings change. The Guid N format gives 32 hex digits with no hyphens or
        // underscores, which keeps exactly one underscore in the VM Id, as GetInstanceAsync
        // requires.
        _logger?.LogInformation("Registering VM {Name} at {Host}:{Port}", name, sshHost, sshPort);
        
        // Generate unique ID for VM
        var vmId = $"privatevm_{Guid.NewGuid():N}";
        
        // Create VM entry
        var vmEntry = new PrivateVMEntry
        {
            Id = vmId,
            Name = name,
            SshHost = sshHost,
            SshPort = sshPort,
            SshUsername = sshUsername
        };
        
        // Test SSH connectivity before saving
        try
        {
            using var keyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sshPrivateKey));
            var privateKeyFile = new PrivateKeyFile(keyStream);
            var connectionInfo = new ConnectionInfo(
                sshHost,
                sshPort,
                sshUsername,
                new PrivateKeyAuthenticationMethod(sshUsername, privateKeyFile));
            
            using var testClient = new SshClient(connectionInfo);
            // The 30-second limit applies to establishing the connection. The echo that follows
            // proves a command channel works, not only authentication.
            testClient.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
            // The host key seen here is pinned; later connections trust only this key.
            testClient.HostKeyReceived += (_, e) => vmEntry.HostKeyFingerprint = e.FingerPrintSHA256;
            testClient.Connect();
            
            // Run a simple command to verify connectivity
            using var cmd = testClient.CreateCommand("echo 'SSH connection test'");
            cmd.Execute();
            
            testClient.Disconnect();
            _logger?.LogDebug("SSH connection test successful for VM {VmId}", vmId);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SSH connection test failed for VM {Name} at {Host}:{Port}", name, sshHost, sshPort);
            // Any connection, authentication or key parsing error is rethrown as
            // InvalidOperationException with the original as inner exception, and nothing has been
            // stored yet.
            throw new InvalidOperationException($"Failed to connect to VM: {ex.Message}", ex);
        }
        
        // Store SSH key in secure storage
        var keyStored = await _secureStorage.StoreSshKeyAsync(vmId, sshPrivateKey);
        // Storage reports failure by returning false. The key is saved under the VM Id, the same
        // key CreateSshClientForVMAsync later uses to fetch it.
        if (!keyStored)
        {
            throw new InvalidOperationException("Failed to store SSH key securely");
        }
        
        // Load current settings
        var settings = await GetSettingsAsync<PrivateVMAppSettings>() ?? new PrivateVMAppSettings();
        // When no settings exist yet, a new object is used. The entry, together with the host key
        // fingerprint captured during the test, is then saved through StoreSettingsAsync.
        settings.VMs.Add(vmEntry);
        
        // Save updated settings
        await StoreSettingsAsync(settings);
        
        _logger?.LogInformation("VM {Name} registered successfully with ID {VmId}", name, vmId);
        return vmEntry;
    }
    
    /// <summary>
    /// Unregister a private VM.
    /// </summary>
    public async Task<bool> UnregisterVMAsync(string vmId)
    {
        // Removes the entry and saves settings before deleting the stored key. It returns false
        // for missing settings, an unknown Id or any exception. Containers on the VM and entries
        // in the in-memory maps are left as they are.
        _logger?.LogInformation("Unregistering VM {VmId}", vmId);
        
        try
        {
            // Load current settings
            var settings = await GetSettingsAsync<PrivateVMAppSettings>();
            if (settings == null)
            {
                _logger?.LogWarning("No settings found when trying to unregister VM {VmId}", vmId);
                return false;
            }
            
            // Remove VM from list
            var vm = settings.VMs.FirstOrDefault(v => v.Id == vmId);
            if (vm == null)
            {
                _logger?.LogWarning("VM {VmId} not found in settings", vmId);
                return false;
            }
            
            // The entry found above is removed by reference, so only that one entry goes even if
            // another shares its Id.
            settings.VMs.Remove(vm);
            
            // Save updated settings
            await StoreSettingsAsync(settings);
            
            // Delete SSH key from secure storage
            await _secureStorage.DeleteSshKeyAsync(vmId);
            
            _logger?.LogInformation("VM {VmId} unregistered successfully", vmId);
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to unregister VM {VmId}", vmId);
            return false;
        }
    }
    
    /// <summary>
    /// Get SSH private key for a VM from secure storage.
    /// </summary>
    public async Task<string?> GetSshPrivateKeyAsync(string vmId)
    {
        // Retrieve SSH private key from secure storage
        return await _secureStorage.RetrieveSshKeyAsync(vmId);
    }
    
    /// <summary>
    /// List all registered private VMs.
    /// </summary>
    public async Task<List<PrivateVMEntry>> ListVMsAsync()
    {
        // Null settings give a new empty list, so callers never receive null.
        var settings = await GetSettingsAsync<PrivateVMAppSettings>();
        return settings?.VMs ?? new List<PrivateVMEntry>();
    }
    
    #endregion
}
