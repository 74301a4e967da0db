namespace CaldaDex.Models.Tasks;

/// <summary>
/// Phases of provisioning an AI service instance. Modelled on DeploymentPhase.
/// </summary>
public enum ProvisioningPhase
{
    /// <summary>
    /// Task created but not yet started.
    /// </summary>
    NotStarted,

    /// <summary>
    /// Preparing the ED25519-to-SSH signing key for the instance payment gateway.
    /// </summary>
    PreparingSigningKey,

    /// <summary>
    /// Creating the Vast.ai instance (rent offer + poll until running).
    /// </summary>
    CreatingInstance,

    /// <summary>
    /// Waiting for the instance to reach running state (included in CreatingInstance).
    /// Tracked separately for progress reporting granularity.
    /// </summary>
    WaitingForRunning,

    /// <summary>
    /// Attaching the SSH key to the instance via host API.
    /// </summary>
    AttachingSshKey,

    /// <summary>
    /// Generating a self-signed X.509 certificate on the outer side.
    /// </summary>
    GeneratingCertificate,

    /// <summary>
    /// Uploading the certificate + external_base_url to the instance as nginx.def.json.
    /// </summary>
    UploadingCertificate,

    /// <summary>
    /// Downloading the service configuration from the instance.
    /// </summary>
    DownloadingConfiguration,

    /// <summary>
    /// Modifying the configuration (port mapping, etc.) for the target service.
    /// </summary>
    ModifyingConfiguration,

    /// <summary>
    /// Uploading the modified configuration back to the instance.
    /// </summary>
    UploadingConfiguration,

    /// <summary>
    /// Executing the service startup script on the instance.
    /// </summary>
    ExecutingStartupScript,

    /// <summary>
    /// Provisioning completed successfully.
    /// </summary>
    Completed,

    /// <summary>
    /// Provisioning failed.
    /// </summary>
    Failed
}
