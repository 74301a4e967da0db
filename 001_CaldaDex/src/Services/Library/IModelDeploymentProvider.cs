using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Models.Templates;
using CaldaDex.Models.Tasks;

namespace CaldaDex.Services.Library;

/// <summary>
/// A strategy for deploying models onto hosts. Callers pick a provider through SupportsTemplate or
/// SupportsInstance before calling DeployModelAsync or DiscoverDeploymentsAsync.
/// </summary>
public interface IModelDeploymentProvider
{
    /// <summary>
    /// Name of this deployment provider, used to tell providers apart.
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// Discovers existing model deployments on a specific host.
    /// </summary>
    Task<List<ModelDeployment>> DiscoverDeploymentsAsync(Instance instance, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deploys a model to a specific host.
    /// </summary>
    StatusTask<ModelDeployment> DeployModelAsync(MLModel model, Instance instance);
    
    /// <summary>
    /// Checks if this provider supports a specific template.
    /// </summary>
    bool SupportsTemplate(BrileVoTemplate template);
    
    /// <summary>
    /// Checks if this provider supports a specific instance/host.
    /// </summary>
    bool SupportsInstance(Instance instance);
    
    /// <summary>
    /// Finalizes model deployment (e.g. validation, ownership transfer) after transfer step.
    /// </summary>
    Task FinalizeDeploymentAsync(MLModel model, Instance instance, string destinationPath);
    
    /// <summary>
    /// Removes a model deployment.
    /// </summary>
    Task<bool> RemoveDeploymentAsync(ModelDeployment deployment);
}
