using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;

namespace CaldaDex.Services.Hosts;
/// <summary>
/// A hosting provider that rents hosts and drives their lifecycle. Its settings come from
/// IProviderSettings, and file and shell access go through FileService.
/// </summary>
public interface IHostingProvider : IProviderSettings
{
    /// <summary>
    /// Identifies which provider owns an instance, so keep it stable once instances have been
    /// created under it.
    /// </summary>
    string ProviderType { get; }
    /// <summary>
    /// Search for available cluster offers from the provider
    /// </summary>
    /// <param name="criteria">Search criteria including CPU, RAM, region, duration, etc.</param>
    /// <returns>List of available cluster offers/nodes</returns>
    Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria);

    /// <summary>
    /// Create a new node instance at the provider
    /// </summary>
    /// <param name="offer">Offer to use for node creation</param>
    /// <param name="template">BrileVo template containing model, services, and configuration</param>
    /// <param name="machineAccountPublicKey">Optional public key to use specific machine account</param>
    /// <returns>Created node instance information</returns>
    StatusTask<Instance> CreateInstanceAsync(Offer offer, BrileVoTemplate template, string? machineAccountPublicKey = null);

    /// <summary>
    /// List all active node instances
    /// </summary>
    /// <returns>List of all instances at the provider</returns>
    Task<List<Instance>> ListInstancesAsync(CancellationToken token);

    /// <summary>
    /// Get information about a specific node
    /// </summary>
    /// <param name="instanceId">Provider's instance identifier</param>
    /// <returns>Instance information or null if not found</returns>
    Task<Instance?> GetInstanceAsync(string instanceId);

    /// <summary>
    /// Start a node (if stopped/provisioned)
    /// </summary>
    StatusTask<Instance> StartInstanceAsync(Instance instance, string signingKey, string? machineAccountPublicKey = null);

    /// <summary>
    /// Stop a node (without destroying it)
    /// </summary>
    StatusTask<bool> StopInstanceAsync(Instance instance);

    /// <summary>
    /// Destroy/terminate a node completely
    /// </summary>
    StatusTask<bool> DestroyInstanceAsync(Instance instance);

    /// <summary>
    /// File Service
    /// </summary>
    IHostFileService FileService { get; }
}
