using CaldaDex.Services.Hosts;
using CaldaDex.Services.Library;
using CaldaDex.Services.Tasks;
using CaldaDex.Services.Transfer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// Saved progress of a ModelDeploymentTask: which model goes to which instance and the phase
/// reached, so a deployment can resume after a restart.
/// </summary>
public class ModelDeploymentState : PersistedTaskStateBase
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Library id of the model ("Provider:Locator").
    /// </summary>
    public string ModelId { get; set; } = string.Empty;

    public string InstanceId { get; set; } = string.Empty;

    public DeploymentPhase Phase { get; set; } = DeploymentPhase.WaitingForInstance;

    /// <summary>
    /// Estimated bytes on the instance so far.
    /// </summary>
    public long TransferredBytes { get; set; }

    /// <summary>
    /// Id of the file transfer task running the copy, if any.
    /// </summary>
    public string? TransferTaskId { get; set; }

    public override bool IsTerminal => Phase == DeploymentPhase.Completed || Phase == DeploymentPhase.Failed;

    /// <summary>
    /// Rebuilds the paused task, finding the instance and the model the way the deployment
    /// provider does when it starts one.
    /// </summary>
    public override StatusTaskBase? CreateTask(IServiceProvider serviceProvider)
    {
        var hostingService = serviceProvider.GetRequiredService<IHostingService>();
        var libraryService = serviceProvider.GetRequiredService<ILibraryService>();
        var deploymentProvider = serviceProvider.GetRequiredService<IModelDeploymentProvider>();

        return ModelDeploymentTask.FromPersistedState(
            this,
            serviceProvider.GetRequiredService<ITransferService>(),
            instanceId => hostingService.Instances.FirstOrDefault(i => i.Id == instanceId),
            modelId => libraryService.Library.Models.FirstOrDefault(m => m.Id == modelId),
            deploymentProvider.FinalizeDeploymentAsync,
            serviceProvider.GetService<ILoggerFactory>()?.CreateLogger<ModelDeploymentTask>(),
            serviceProvider.GetRequiredService<InstanceModelFileProvider>());
    }
}
