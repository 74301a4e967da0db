using CaldaDex.Models.Hosting;
using CaldaDex.Models.Templates;
using CaldaDex.Models.Account;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Configuration;

namespace CaldaDex.Services.Hosts;

/// <summary>
/// High-level hosting service that coordinates deployments across providers
/// </summary>
public interface IHostingService
{
    /// <summary>
    /// Search offers from all configured providers
    /// </summary>
    Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria);
        
    /// <summary>
    /// Get all instances from all providers
    /// </summary>
    IReadOnlyList<Instance> Instances { get; }
        
    /// <summary>
    /// Raised when the Instances list changes, with the kind of change given by InstanceChangeType.
    /// Handlers that touch the UI may need to marshal onto the UI thread.
    /// </summary>
    event EventHandler<InstancesChangedEventArgs> InstancesChanged;

    /// <summary>
    /// Deploy BrileVo to an instance
    /// </summary>
    /// <param name="template">Template to deploy</param>
    /// <param name="offer">Offer specification (hardware, pricing, etc.)</param>
    /// <param name="machineAccount">Machine account for client authentication</param>
    /// <returns>Created instance</returns>
    StatusTask<Instance> DeployBrileVoTemplateAsync(
        BrileVoTemplate template,
        Offer offer,
        AccountInfo machineAccount);

    /// <summary>
    /// Delete an instance completely
    /// </summary>
    Task<Boolean> DestroyInstanceAsync(Instance instance);

    /// <summary>
    /// Refresh instances from all providers
    /// </summary>
    Task RefreshInstancesAsync(CancellationToken ctx);
    
    /// <summary>
    /// Start an instance
    /// </summary>
    Task<bool> StartInstanceAsync(Instance instance);

    /// <summary>
    /// Stop an instance
    /// </summary>
    Task<bool> StopInstanceAsync(Instance instance);

    /// <summary>
    /// Reinject environment variables into a running instance and restart the service
    /// </summary>
    StatusTask<bool> ReinjectEnvironmentAsync(Instance instance);
    
    /// <summary>
    /// Gets the configuration from an instance node (strict mode - errors if unavailable)
    /// </summary>
    Task<BrileVoConfiguration> GetInstanceConfigurationAsync(Instance instance);
    
    /// <summary>
    /// Saves configuration to an instance node and saves the configuration id + modification timestamp on AccountInfo)
    /// </summary>
    Task<Boolean> SaveInstanceConfigurationAsync(Instance instance, BrileVoConfiguration config);

    /// <summary>
    /// Restores the original configuration from template (called when instance is destroyed)
    /// </summary>
    Task<bool> RestoreInstanceConfigurationAsync(Instance instance);
}

/// <summary>
/// Provisioning operations interface consumed by state-machine-based tasks.
/// Hosting providers implement this to delegate SDK calls to the task.
/// </summary>
public interface IProvisioningOperations
{
    /// <summary>
    /// Calls nodesClient.Request().PostAsync() and returns the provider instance ID.
    /// </summary>
    Task<string> CreateInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken);

    /// <summary>
    /// GET instance, extract status, POST start if status needs it.
    /// </summary>
    Task StartExistingInstanceAsync(InstanceProvisioningState state, CancellationToken cancellationToken);

    /// <summary>
    /// Poll GET instance until "running". Returns true if reached, false on timeout/error.
    /// </summary>
    Task<bool> WaitForRunningAsync(InstanceProvisioningState state, CancellationToken cancellationToken);

    /// <summary>
    /// Call sshClient.Keys().AttachPublicKeyAsync().
    /// </summary>
    Task<bool> AttachSshKeyAsync(InstanceProvisioningState state, string publicKey, CancellationToken cancellationToken);

    /// <summary>
    /// Upload content to instance via provider's file service.
    /// </summary>
    Task<bool> UploadFileAsync(InstanceProvisioningState state, string remotePath, byte[] content, CancellationToken cancellationToken);

    /// <summary>
    /// Download content from instance. Returns file content as string.
    /// </summary>
    Task<string?> DownloadFileAsync(InstanceProvisioningState state, string remotePath, CancellationToken cancellationToken);

    /// <summary>
    /// Execute command via provider's SSH service.
    /// </summary>
    Task<(bool success, string output, string error)> ExecuteCommandAsync(InstanceProvisioningState state, string command, CancellationToken cancellationToken);

    /// <summary>
    /// Create directory on remote instance (mkdir -p).
    /// </summary>
    Task<bool> CreateDirectoryAsync(InstanceProvisioningState state, string remotePath, CancellationToken cancellationToken);

    /// <summary>
    /// Return the Instance object from provider state.
    /// </summary>
    Instance GetInstance(InstanceProvisioningState state);
}
