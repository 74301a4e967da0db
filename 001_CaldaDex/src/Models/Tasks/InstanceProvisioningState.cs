using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Certificates;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Models.Tasks;

/// <summary>
/// Saved progress of an InstanceProvisioningTask: which phase it reached and what each phase
/// produced, so provisioning can resume after a restart.
/// </summary>
public class InstanceProvisioningState : PersistedTaskStateBase
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Provider's id of the instance; empty until the instance is created.
    /// </summary>
    public string InstanceId { get; set; } = string.Empty;

    public string TemplateId { get; set; } = string.Empty;

    public string OfferId { get; set; } = string.Empty;

    /// <summary>
    /// Wallet account whose key signs for the instance and receives its payments.
    /// </summary>
    public string? MachineAccountPublicKey { get; set; }

    public ProvisioningPhase Phase { get; set; } = ProvisioningPhase.NotStarted;

    public bool IsFirstDeployment { get; set; }

    /// <summary>
    /// IHostingProvider.ProviderType of the provider that runs the instance.
    /// </summary>
    public string ProviderTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Provider-specific values such as "docker_image", "offer_id", "container_name".
    /// </summary>
    public Dictionary<string, string> ProviderSpecificData { get; set; } = new();

    public string? SigningKey { get; set; }

    public bool SigningKeyDerived { get; set; }

    public string? SshHost { get; set; }

    public int? SshPort { get; set; }

    public bool SshKeyGenerated { get; set; }

    public bool SshKeyAttached { get; set; }

    public bool CertificateGenerated { get; set; }

    public string? CertificatePath { get; set; }

    public string? CertificatePassword { get; set; }

    public bool CertificateUploaded { get; set; }

    public bool ConfigurationDownloaded { get; set; }

    /// <summary>
    /// appsettings.json as downloaded, then as modified.
    /// </summary>
    public string? ConfigurationSnapshot { get; set; }

    public bool ConfigurationModified { get; set; }

    public bool ConfigurationUploaded { get; set; }

    public bool StartupExecuted { get; set; }

    public string? ErrorMessage { get; set; }

    public DateTime LastCheckpoint { get; set; }

    public override bool IsTerminal => Phase == ProvisioningPhase.Completed || Phase == ProvisioningPhase.Failed;

    /// <summary>
    /// Rebuilds the paused task with the hosting provider named by ProviderTypeName; null when
    /// that provider is not registered.
    /// </summary>
    public override StatusTaskBase? CreateTask(IServiceProvider serviceProvider)
    {
        var operations = serviceProvider.GetServices<IHostingProvider>()
            .FirstOrDefault(p => p.ProviderType == ProviderTypeName) as IProvisioningOperations;
        if (operations == null)
            return null;

        var templateService = serviceProvider.GetRequiredService<IBrileVoTemplateService>();

        return InstanceProvisioningTask.FromPersistedState(
            this,
            operations,
            serviceProvider.GetRequiredService<SshKeyService>(),
            serviceProvider.GetRequiredService<CertificateService>(),
            templateId => templateService.GetTemplateAsync(templateId),
            serviceProvider.GetRequiredService<IWalletService>(),
            serviceProvider.GetRequiredService<IBrileVoService>(),
            serviceProvider.GetService<ILoggerFactory>()?.CreateLogger<InstanceProvisioningTask>());
    }
}
