/*
 * Provisions an instance on a remote host as a resumable state machine. A persisted state object
 * holds the current phase and per-step flags, and ResumeAsync loops, dispatching on that phase
 * until it reaches Completed or Failed. Each phase method does its work through the operations
 * backend, the SSH key, certificate and wallet services and the template lookup, then sets the
 * next phase and calls CheckpointAsync, so a restart re-enters at the last saved phase and the
 * flags skip steps already done. Pause, abort and failure are told apart by which token was
 * cancelled and by the abort flag. The later phases rewrite the downloaded JSON settings and
 * launch a startup script with base64-encoded exports.
 */
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Certificates;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Status;
using CaldaDex.Services.Hosts;
using CaldaDex.Models.Templates;
using CaldaDex.Services.BrileVo;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Tasks;

/// <summary>
/// A persisted task that provisions an BrileVo instance on a remote host.
/// This task can be paused at any phase and resumed later, surviving app restarts.
/// </summary>
public class InstanceProvisioningTask : PersistedTask<Instance>
{
    /// <summary>
    /// Backend for creating or starting the instance, polling, attaching the SSH key, file transfer
    /// and remote commands; every call receives _state, which carries the instance and connection
    /// details.
    /// </summary>
    private readonly IProvisioningOperations _operations;
    private readonly SshKeyService _sshKeyService;
    private readonly CertificateService _certificateService;
    /// <summary>
    /// Resolves a template from _state.TemplateId. Each phase that needs it calls it again rather
    /// than caching it, so it may return null and every caller checks for that.
    /// </summary>
    private readonly Func<string, Task<BrileVoTemplate>> _templateLookup;
    private readonly IWalletService _walletService;
    private readonly IBrileVoService _brileVoService;
    private readonly ILogger? _logger;
    /// <summary>
    /// Exists only while ResumeAsync runs and is nulled in its finally block; PauseAsync and
    /// AbortAsync cancel it, and it is linked to the caller's token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written by AbortAsync, possibly on another thread, and read in ResumeAsync's catch filter;
    /// it is what separates an abort from a pause when both cancel _cts.
    /// </summary>
    private volatile bool _abortRequested;

    /// <summary>
    /// Shared by every phase method, which read and update it; GetTaskSpecificState hands this same
    /// object to the base class for persistence.
    /// </summary>
    private InstanceProvisioningState _state;

    // Polling interval for checking instance status
    private const int PollIntervalMs = 10000;
    /// <summary>
    /// Budget for one run of the waiting phase; the start time is not persisted, so a resume gets a
    /// fresh ten minutes.
    /// </summary>
    private const int WaitTimeoutMinutes = 10;

    public InstanceProvisioningTask(
        InstanceProvisioningState state,
        IProvisioningOperations operations,
        SshKeyService sshKeyService,
        CertificateService certificateService,
        Func<string, Task<BrileVoTemplate>> templateLookup,
        IWalletService walletService,
        IBrileVoService brileVoService,
        ILogger? logger = null)
        : base(state.Id, "Provision instance")
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _operations = operations ?? throw new ArgumentNullException(nameof(operations));
        _sshKeyService = sshKeyService ?? throw new ArgumentNullException(nameof(sshKeyService));
        _certificateService = certificateService ?? throw new ArgumentNullException(nameof(certificateService));
        _templateLookup = templateLookup ?? throw new ArgumentNullException(nameof(templateLookup));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _brileVoService = brileVoService ?? throw new ArgumentNullException(nameof(brileVoService));
        _logger = logger;

        WithPauseSupport(true);
        WithAbortSupport(true);
    }

    /// <summary>
    /// Create a task from a persisted state for resumption after app restart.
    /// </summary>
    public static InstanceProvisioningTask FromPersistedState(
        InstanceProvisioningState state,
        IProvisioningOperations operations,
        SshKeyService sshKeyService,
        CertificateService certificateService,
        Func<string, Task<BrileVoTemplate>> templateLookup,
        IWalletService walletService,
        IBrileVoService brileVoService,
        ILogger? logger = null)
    {
        // The constructor leaves the task unstarted, so the state is forced to Paused here; that
        // makes ResumeAsync take its ResumeTask branch, and Description shows the phase that was
        // saved.
        var task = new InstanceProvisioningTask(state, operations, sshKeyService, certificateService, templateLookup, walletService, brileVoService, logger);
        task.State = StatusTaskState.Paused;
        task.IsPaused = true;
        task.Description = $"Paused at {state.Phase}";

        // Replays the persisted message log so the restored task shows the history recorded before
        // the restart.
        foreach (var msg in state.Messages)
        {
            task.Messages.Add(msg.ToStatusMessage());
        }

        return task;
    }

    protected override string GetTaskType() => "InstanceProvisioning";

    protected override object GetTaskSpecificState()
    {
        // Each checkpoint stamps the time before returning the state object for persistence.
        _state.LastCheckpoint = DateTime.UtcNow;
        return _state;
    }

    protected override Instance? BuildResult()
    {
        // A missing instance is turned into an exception, so the result is never null even though
        // the signature allows it.
        var instance = _operations.GetInstance(_state);
        if (instance == null)
            throw new InvalidOperationException($"Instance {_state.InstanceId} not found after provisioning");

        return instance;
    }

    public override async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        // Phases get the linked token, so either the caller's token or _cts can stop them, while
        // PauseAsync and AbortAsync cancel only _cts.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cleared on every run so that an abort from an earlier run cannot turn a later pause into
        // an abort.
        _abortRequested = false;

        try
        {
            // IsPaused is true after FromPersistedState or an earlier pause, and then the base
            // ResumeTask is used instead of StartTask.
            if (IsPaused)
                ResumeTask($"Resuming provisioning at {_state.Phase}");
            else
                StartTask("Provisioning instance");

            _logger?.LogInformation("Starting/resuming provisioning {ProvisioningId} at phase {Phase}",
                _state.Id, _state.Phase);

            // Execute phases one by one, checkpointing after each
            while (_state.Phase != ProvisioningPhase.Completed && _state.Phase != ProvisioningPhase.Failed)
            {
                // Checked between phases, so a pause that lands while a phase is finishing stops
                // the loop before the next phase begins.
                _cts.Token.ThrowIfCancellationRequested();

                // Every phase method sets the following phase before it returns, so each pass runs
                // one phase; a phase that throws leaves Phase at the step that failed.
                switch (_state.Phase)
                {
                    // NotStarted shares a handler with PreparingSigningKey, which sets the phase
                    // to PreparingSigningKey first.
                    case ProvisioningPhase.NotStarted:
                    case ProvisioningPhase.PreparingSigningKey:
                        await ExecutePreparingSigningKeyPhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.CreatingInstance:
                        await ExecuteCreatingInstancePhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.WaitingForRunning:
                        await ExecuteWaitingForRunningPhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.AttachingSshKey:
                        await ExecuteAttachingSshKeyPhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.GeneratingCertificate:
                        await ExecuteGeneratingCertificatePhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.UploadingCertificate:
                        await ExecuteUploadingCertificatePhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.DownloadingConfiguration:
                        await ExecuteDownloadingConfigurationPhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.ModifyingConfiguration:
                        await ExecuteModifyingConfigurationPhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.UploadingConfiguration:
                        await ExecuteUploadingConfigurationPhaseAsync(_cts.Token);
                        break;

                    case ProvisioningPhase.ExecutingStartupScript:
                        await ExecuteStartupScriptPhaseAsync(_cts.Token);
                        break;
                }
            }

            // The loop also exits when a state that was already persisted as Failed is resumed; in
            // that case nothing is reported here.
            if (_state.Phase == ProvisioningPhase.Completed)
            {
                CompleteWithCleanup("Instance provisioned successfully");
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested && !_abortRequested)
        {
            // Paused by user
            await CheckpointAsync();
            // Reached only when _cts was cancelled while the caller's token was not and no abort
            // was requested, which is what PauseAsync does. The phase is left as it was, so a
            // resume re-runs the interrupted phase.
            PauseTask($"Paused at {_state.Phase}");
        }
        catch (OperationCanceledException)
        {
            // Aborted
            _state.Phase = ProvisioningPhase.Failed;
            // Caller cancellation and abort both end here; the phase becomes Failed in memory, and
            // this branch does not call CheckpointAsync.
            AbortWithCleanup("Provisioning cancelled");
        }
        catch (Exception ex)
        {
            // Any other exception lands here, including the TimeoutException from the waiting
            // phase and the InvalidOperationExceptions the phases throw.
            _logger?.LogError(ex, "Provisioning {ProvisioningId} failed at phase {Phase}",
                _state.Id, _state.Phase);
            _state.Phase = ProvisioningPhase.Failed;
            // The message is checkpointed together with Failed, so it survives a restart; resuming
            // that state exits the loop at once.
            _state.ErrorMessage = ex.Message;
            await CheckpointAsync();
            FailWith(ex, $"Provisioning failed: {ex.Message}");
        }
        finally
        {
            _cts?.Dispose();
            // Clearing the field turns a later PauseAsync call into a no-op, because that method
            // checks for a live source.
            _cts = null;
        }
    }

    public override async Task PauseAsync()
    {
        // Does nothing when no run is active or a pause is already pending, so repeated calls add
        // only one warning.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            AddMessage("Pausing provisioning...", StatusType.Warning);
            // Cancels _cts only, so the running phase throws OperationCanceledException and
            // ResumeAsync's filter sends it down the pause path.
            await _cts.CancelAsync();
        }
    }

    public override Task AbortAsync()
    {
        // Set before cancelling, so when the cancellation reaches ResumeAsync its filter already
        // sees an abort and skips the pause branch.
        _abortRequested = true;
        _cts?.Cancel();
        // Runs right away and does not wait for ResumeAsync to stop.
        AbortWithCleanup("Provisioning aborted by user");
        return Task.CompletedTask;
    }

    #region Phase Execution Methods

    private async Task ExecutePreparingSigningKeyPhaseAsync(CancellationToken cancellationToken)
    {
        // Set explicitly because NotStarted is dispatched to this method too.
        _state.Phase = ProvisioningPhase.PreparingSigningKey;
        AddMessage("Preparing signing key...", StatusType.Info);
        UpdateProgress(2, "Preparing signing key...");

        // Derive signing key from machine account
        if (!_state.SigningKeyDerived)
        {
            // A machine account is required; without one the exception goes to ResumeAsync's
            // general catch and the task fails.
            if (!string.IsNullOrEmpty(_state.MachineAccountPublicKey))
            {
                // The log shows only the first eight characters; a key shorter than eight
                // characters makes this range throw.
                _logger?.LogInformation("Deriving signing key from machine account {PublicKey}",
                    _state.MachineAccountPublicKey[..8] + "...");

                // Get the signing key from wallet service
                var keyPair = await _walletService.GetKeyPairAsync(_state.MachineAccountPublicKey);
                // A missing key pair fails the task rather than going on without a signing key.
                if (keyPair == null)
                {
                    throw new InvalidOperationException(
                        $"Failed to retrieve secret key for machine account {_state.MachineAccountPublicKey}");
                }

                // Kept in state for the startup phase, which exports it through
                // BuildEnvironmentVariables.
                _state.SigningKey = keyPair.SecretSeed;
                _logger?.LogInformation("Successfully derived signing key from machine account");
            }
            else
            {
                throw new InvalidOperationException(
                    "Cannot provision instance without a machine account. Select a funded machine account before deploying.");
            }

            // The flag and checkpoint let a resume skip the wallet lookup.
            _state.SigningKeyDerived = true;
            await CheckpointAsync();
        }

        _state.Phase = ProvisioningPhase.CreatingInstance;
        await CheckpointAsync();
    }

    private async Task ExecuteCreatingInstancePhaseAsync(CancellationToken cancellationToken)
    {
        // The phase is already CreatingInstance when dispatched here; it is set again so the
        // method does not depend on the caller.
        _state.Phase = ProvisioningPhase.CreatingInstance;

        // Branch based on whether this is a fresh deployment or re-deployment
        if (_state.IsFirstDeployment)
        {
            // Fresh deployment - create new instance
            AddMessage("Creating instance...", StatusType.Info);
            UpdateProgress(5, "Creating instance...");

            // The new ID enters _state only after the call returns; SSH key generation and
            // BuildResult both use it.
            var instanceId = await _operations.CreateInstanceAsync(_state, cancellationToken);
            _state.InstanceId = instanceId;

            _logger?.LogInformation("Instance created with ID {InstanceId}", instanceId);
        }
        else
        {
            // Re-deployment - start existing (suspended) instance
            AddMessage("Starting instance...", StatusType.Info);
            UpdateProgress(5, "Starting instance...");

            // Re-deployment relies on the InstanceId already stored in state from an earlier
            // deployment.
            await _operations.StartExistingInstanceAsync(_state, cancellationToken);
            _logger?.LogInformation("Instance {InstanceId} start requested", _state.InstanceId);
        }

        _state.Phase = ProvisioningPhase.WaitingForRunning;
        // If the run stops before this checkpoint, this phase runs again on resume.
        await CheckpointAsync();
    }

    private async Task ExecuteWaitingForRunningPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Waiting for instance to be ready...", StatusType.Info);

        // Not persisted, so a pause or restart resets the elapsed time to zero.
        var startTime = DateTime.UtcNow;
        var timeout = TimeSpan.FromMinutes(WaitTimeoutMinutes);

        while (DateTime.UtcNow - startTime < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // After this returns true, the log reads SshHost and SshPort from _state, which later
            // phases also use.
            var isRunning = await _operations.WaitForRunningAsync(_state, cancellationToken);

            if (isRunning)
            {
                _logger?.LogInformation("Instance {InstanceId} is running at {SshHost}:{SshPort}",
                    _state.InstanceId, _state.SshHost, _state.SshPort);

                _state.Phase = ProvisioningPhase.AttachingSshKey;
                await CheckpointAsync();
                return;
            }

            var elapsed = DateTime.UtcNow - startTime;
            // Maps elapsed time onto 10–30 percent: at 0 s it gives 10, at 5 of 10 minutes 10 +
            // 0.5 × 20 = 20, and the cap keeps it at 30.
            var progress = Math.Min(30, 10 + (elapsed.TotalSeconds / timeout.TotalSeconds * 20));
            // The escaped colon is needed by the TimeSpan custom format; 2 minutes 5 seconds
            // prints as "02:05".
            UpdateProgress(progress, $"Waiting for instance... ({elapsed:mm\\:ss})");

            // The delay takes the token, so a pause interrupts the wait instead of sleeping the
            // full ten seconds.
            await Task.Delay(PollIntervalMs, cancellationToken);
        }

        // The timeout is treated like any other failure in ResumeAsync and sets the phase to
        // Failed.
        throw new TimeoutException("Timeout waiting for instance to be ready");
    }

    private async Task ExecuteAttachingSshKeyPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Configuring SSH access...", StatusType.Info);
        UpdateProgress(35, "Configuring SSH access...");

        // SshKeyGenerated is checkpointed before the attach call. On resume, the block runs again
        // until the key has been attached.
        if (!_state.SshKeyAttached)
        {
            // Generate SSH key pair
            var (privateKeyFile, publicKey) = await _sshKeyService.GenerateKeyPairAsync(_state.InstanceId!);
            // GenerateKeyPairAsync receives the instance ID set in CreatingInstance; the
            // null-forgiving operator assumes that phase ran.
            _state.SshKeyGenerated = true;
            await CheckpointAsync();

            // Attach public key to instance
            var attached = await _operations.AttachSshKeyAsync(_state, publicKey, cancellationToken);
            // The result is saved before the check, so after a failure the saved state still
            // records the key as not attached.
            _state.SshKeyAttached = attached;
            await CheckpointAsync();
            if (!attached)
            {
                throw new InvalidOperationException("Failed to attach SSH key");
            }
        }

        // For re-deployment (existing instance), skip certificate and configuration phases
        // The instance already has certs, configs, and machine account
        if (!_state.IsFirstDeployment)
        {
            // Re-deployment jumps straight to the startup script; the certificate and
            // configuration phases between are never dispatched.
            _state.Phase = ProvisioningPhase.ExecutingStartupScript;
        }
        else
        {
            _state.Phase = ProvisioningPhase.GeneratingCertificate;
        }
        await CheckpointAsync();
    }

    private async Task ExecuteGeneratingCertificatePhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Generating certificate...", StatusType.Info);
        UpdateProgress(40, "Generating certificate...");

        if (!_state.CertificateGenerated)
        {
            var template = await _templateLookup(_state.TemplateId);
            // A missing template or certificate path skips both generation and upload;
            // CertificateUploaded then stays false, so the configuration rewrite leaves Kestrel
            // untouched.
            if (template?.StandardPaths?.Certificates == null)
            {
                _logger?.LogWarning("No certificate path configured in template, skipping certificate generation");
                _state.Phase = ProvisioningPhase.DownloadingConfiguration;
                await CheckpointAsync();
                return;
            }

            // Subject fallback order: SSH host, then instance ID, then the literal "brilevo".
            var certSubject = _state.SshHost ?? _state.InstanceId ?? "brilevo";
            // The password is kept in state and later written into the Kestrel certificate
            // settings.
            var (certBytes, password) = await _certificateService.GenerateSelfSignedCertificateAsync(certSubject);

            // Store the certificate path and password
            _state.CertificatePassword = password;
            // Path.Combine uses '\' on Windows, while the remote path must use '/'. For example,
            // "certs" combined with "brilevo.pfx" becomes "certs/brilevo.pfx".
            _state.CertificatePath = Path.Combine(
                template.StandardPaths.Certificates,
                "brilevo.pfx"
            ).Replace('\\', '/');

            _state.CertificateGenerated = true;

            // Store certificate bytes temporarily - they'll be uploaded in next phase
            var tempCertPath = Path.Combine(TasksDirectory, $"cert-{Id}.pfx");
            // The bytes are kept only in this temp file, named by task Id, and not in the
            // persisted state; the upload phase rebuilds the same path to read them.
            await File.WriteAllBytesAsync(tempCertPath, certBytes, cancellationToken);

            await CheckpointAsync();
        }

        _state.Phase = ProvisioningPhase.UploadingCertificate;
        await CheckpointAsync();
    }

    private async Task ExecuteUploadingCertificatePhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Uploading certificate...", StatusType.Info);
        UpdateProgress(50, "Uploading certificate...");

        // Skipped when generation was skipped and no path was stored.
        if (!_state.CertificateUploaded && _state.CertificatePath != null)
        {
            // Ensure directory exists
            var certDir = Path.GetDirectoryName(_state.CertificatePath)!.Replace('\\', '/');
            // GetDirectoryName returns backslashes on Windows, which the Replace reverts:
            // "/app/certs/brilevo.pfx" becomes "\app\certs" and then "/app/certs".
            await _operations.CreateDirectoryAsync(_state, certDir, cancellationToken);

            // Read and upload the certificate
            var tempCertPath = Path.Combine(TasksDirectory, $"cert-{Id}.pfx");
            // If the temp file is gone, nothing is uploaded, CertificateUploaded stays false, and
            // the phase still advances.
            if (File.Exists(tempCertPath))
            {
                var certBytes = await File.ReadAllBytesAsync(tempCertPath, cancellationToken);
                var success = await _operations.UploadFileAsync(
                    _state,
                    _state.CertificatePath,
                    certBytes,
                    cancellationToken);

                if (success)
                {
                    _state.CertificateUploaded = true;
                    // Deleted only after a successful upload, so a failed upload leaves the bytes
                    // on disk.
                    File.Delete(tempCertPath); // Clean up temp file
                    await CheckpointAsync();
                }
                else
                {
                    throw new InvalidOperationException("Failed to upload certificate");
                }
            }
        }

        _state.Phase = ProvisioningPhase.DownloadingConfiguration;
        await CheckpointAsync();
    }

    private async Task ExecuteDownloadingConfigurationPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Downloading configuration...", StatusType.Info);
        UpdateProgress(60, "Downloading configuration...");

        if (!_state.ConfigurationDownloaded)
        {
            var template = await _templateLookup(_state.TemplateId);
            // Without an appsettings path, this jumps straight to the startup script and bypasses
            // both the modify and upload phases.
            if (template?.StandardPaths?.AppSettings == null)
            {
                _logger?.LogWarning("No appsettings path configured in template, skipping configuration");
                _state.Phase = ProvisioningPhase.ExecutingStartupScript;
                await CheckpointAsync();
                return;
            }

            // Try instance first, fall back to image default
            var config = await _operations.DownloadFileAsync(
                _state,
                template.StandardPaths.AppSettings,
                cancellationToken);

            // A null or empty result triggers the fallback to the image's default path. The
            // fallback is only read from; the upload goes to the template path.
            if (string.IsNullOrEmpty(config))
            {
                _logger?.LogInformation("Config not found at {Path}, trying image default at {FallbackPath}",
                    template.StandardPaths.AppSettings, "/app/appsettings.json");
                config = await _operations.DownloadFileAsync(
                    _state,
                    "/app/appsettings.json",
                    cancellationToken);
            }

            // If both downloads come back empty, the snapshot stays empty and the next two phases
            // do nothing.
            if (!string.IsNullOrEmpty(config))
            {
                _state.ConfigurationSnapshot = config;
                _state.ConfigurationDownloaded = true;
                await CheckpointAsync();
            }
            else
            {
                _logger?.LogWarning("Configuration file not found at {Path} or image default", template.StandardPaths.AppSettings);
            }
        }

        _state.Phase = ProvisioningPhase.ModifyingConfiguration;
        await CheckpointAsync();
    }

    private async Task ExecuteModifyingConfigurationPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Configuring instance...", StatusType.Info);
        UpdateProgress(70, "Configuring instance...");

        // ConfigurationModified stops the rewrite from being applied twice after a resume; an
        // empty snapshot skips this step.
        if (!_state.ConfigurationModified && !string.IsNullOrEmpty(_state.ConfigurationSnapshot))
        {
            try
            {
                // The template may be null here; ModifyConfiguration accepts null.
                var template = await _templateLookup(_state.TemplateId);
                // An invalid JSON snapshot throws here, and the catch below keeps the snapshot as
                // it was.
                using var doc = System.Text.Json.JsonDocument.Parse(_state.ConfigurationSnapshot);
                var root = doc.RootElement;

                // Create modified configuration
                var modifiedConfig = ModifyConfiguration(root, template);
                // The original text is overwritten, so the upload phase sends the rewritten
                // version and the downloaded one is not kept.
                _state.ConfigurationSnapshot = modifiedConfig;
                _state.ConfigurationModified = true;
                await CheckpointAsync();
            }
            catch (Exception ex)
            {
                // Any error, including a non-object root or unexpected section shapes, leaves the
                // original snapshot in place and the phase still advances.
                _logger?.LogWarning(ex, "Failed to modify configuration, continuing with original");
            }
        }

        _state.Phase = ProvisioningPhase.UploadingConfiguration;
        await CheckpointAsync();
    }

    /// <summary>
    /// This copies the root object property by property in its original order, rewriting only
    /// Kestrel and BrileVoProxy. If either section is absent from the source file, it is not
    /// added.
    /// </summary>
    private string ModifyConfiguration(System.Text.Json.JsonElement root, BrileVoTemplate? template)
    {
        // The writer is disposed in the inner block, and ms is read only after that block ends.
        using var ms = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();

            // Copy all existing properties except those we need to modify
            foreach (var prop in root.EnumerateObject())
            {
                // Kestrel is rewritten only when the certificate was uploaded; otherwise it is
                // copied as it is.
                if (prop.Name == "Kestrel" && _state.CertificateUploaded)
                {
                    // Add/modify Kestrel HTTPS configuration
                    WriteKestrelConfig(writer, prop.Value, template);
                }
                else if (prop.Name == "BrileVoProxy")
                {
                    // Add/modify BrileVoProxy configuration
                    WriteBrileVoConfig(writer, prop.Value);
                }
                else
                {
                    // Copy other properties as-is
                    prop.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
            // Flush pushes the writer's buffered bytes into ms so ToArray below sees the complete
            // document.
            writer.Flush();
        }

        // The result is indented UTF-8 JSON text that replaces the stored snapshot.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    private void WriteKestrelConfig(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonElement original, BrileVoTemplate? template)
    {
        writer.WritePropertyName("Kestrel");
        writer.WriteStartObject();

        // Only Endpoints is descended into; every other Kestrel property is copied unchanged.
        foreach (var prop in original.EnumerateObject())
        {
            if (prop.Name == "Endpoints")
            {
                writer.WritePropertyName("Endpoints");
                writer.WriteStartObject();

                // Each endpoint value must be an object, or EnumerateObject throws.
                foreach (var endpoint in prop.Value.EnumerateObject())
                {
                    writer.WritePropertyName(endpoint.Name);
                    writer.WriteStartObject();

                    // Copy endpoint properties, modifying certificate
                    foreach (var endpointProp in endpoint.Value.EnumerateObject())
                    {
                        // Only endpoints that already have a Certificate property get one; the
                        // whole object is replaced, so {"Path":"old.pfx","KeyPath":"k"} becomes
                        // just Path and Password, dropping KeyPath.
                        if (endpointProp.Name == "Certificate" && _state.CertificatePath != null)
                        {
                            // Update certificate configuration
                            writer.WritePropertyName("Certificate");
                            writer.WriteStartObject();
                            writer.WriteString("Path", _state.CertificatePath);
                            writer.WriteString("Password", _state.CertificatePassword);
                            writer.WriteEndObject();
                        }
                        else
                        {
                            endpointProp.WriteTo(writer);
                        }
                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
            }
            else
            {
                // Copy non-endpoint Kestrel properties
                prop.WriteTo(writer);
            }
        }

        writer.WriteEndObject();
    }

    private void WriteBrileVoConfig(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonElement original)
    {
        writer.WritePropertyName("BrileVoProxy");
        writer.WriteStartObject();

        foreach (var prop in original.EnumerateObject())
        {
            // The whole array is replaced by one recipient with a 100 share; for example, two
            // recipients at 60 and 40 become a single entry.
            if (prop.Name == "MachineAccountRecipients" && !string.IsNullOrEmpty(_state.MachineAccountPublicKey))
            {
                // Update with machine account and 100% share
                writer.WritePropertyName("MachineAccountRecipients");
                writer.WriteStartArray();
                writer.WriteStartObject();
                writer.WriteString("PublicKey", _state.MachineAccountPublicKey);
                writer.WriteNumber("SharePercentage", 100);
                writer.WriteEndObject();
                writer.WriteEndArray();
            }
            else if (prop.Name == "Routes" && !string.IsNullOrEmpty(_state.MachineAccountPublicKey))
            {
                // Update route quote recipients with machine account
                WriteRoutesWithUpdatedRecipient(writer, prop.Value);
            }
            else
            {
                // Also reached for both sections when no machine account key is set, so they are
                // then copied unchanged.
                prop.WriteTo(writer);
            }
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Rebuilds the Routes object route by route. Inside each route's Quotes array, every
    /// ServerFundsRecipient is set to the machine account key and all other properties are kept.
    /// Quotes without that field do not gain one. Route values and quote elements must be objects,
    /// and Quotes must be an array, or enumeration throws into ModifyingConfiguration's catch.
    /// </summary>
    private void WriteRoutesWithUpdatedRecipient(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonElement routes)
    {
        writer.WritePropertyName("Routes");
        writer.WriteStartObject();

        foreach (var route in routes.EnumerateObject())
        {
            writer.WritePropertyName(route.Name);
            writer.WriteStartObject();

            foreach (var routeProp in route.Value.EnumerateObject())
            {
                if (routeProp.Name == "Quotes")
                {
                    writer.WritePropertyName("Quotes");
                    writer.WriteStartArray();

                    foreach (var quote in routeProp.Value.EnumerateArray())
                    {
                        writer.WriteStartObject();

                        foreach (var quoteProp in quote.EnumerateObject())
                        {
                            if (quoteProp.Name == "ServerFundsRecipient")
                            {
                                // Update recipient with machine account
                                writer.WriteString("ServerFundsRecipient", _state.MachineAccountPublicKey);
                            }
                            else
                            {
                                quoteProp.WriteTo(writer);
                            }
                        }

                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                }
                else
                {
                    routeProp.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }

    private async Task ExecuteUploadingConfigurationPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Uploading configuration...", StatusType.Info);
        UpdateProgress(80, "Uploading configuration...");

        // Uploads whatever the snapshot holds: the rewritten JSON if modification succeeded, or
        // the downloaded original otherwise.
        if (!_state.ConfigurationUploaded && !string.IsNullOrEmpty(_state.ConfigurationSnapshot))
        {
            var template = await _templateLookup(_state.TemplateId);
            // Uploads to the template path even when the content came from the fallback default
            // path.
            if (template?.StandardPaths?.AppSettings != null)
            {
                var configBytes = System.Text.Encoding.UTF8.GetBytes(_state.ConfigurationSnapshot);
                var success = await _operations.UploadFileAsync(
                    _state,
                    template.StandardPaths.AppSettings,
                    configBytes,
                    cancellationToken);

                if (success)
                {
                    _state.ConfigurationUploaded = true;
                    await CheckpointAsync();
                }
                else
                {
                    // An upload failure is not fatal; the flag stays false and the phase still
                    // advances.
                    _logger?.LogWarning("Failed to upload configuration, continuing anyway");
                }
            }
        }

        _state.Phase = ProvisioningPhase.ExecutingStartupScript;
        await CheckpointAsync();
    }

    private async Task ExecuteStartupScriptPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Starting services...", StatusType.Info);
        UpdateProgress(90, "Starting services...");

        if (!_state.StartupExecuted)
        {
            // The template may be null; the builder then emits only the ASPNETCORE_ENVIRONMENT
            // line.
            var template = await _templateLookup(_state.TemplateId);

            // Build environment variables - start with SigningKey
            var envVars = BuildEnvironmentVariables(template);

            // Execute startup script with environment variables
            // The env vars are base64-encoded to avoid shell escaping issues
            var startupScript = "/startup.sh";

            var command = BuildStartupCommand(envVars, startupScript);

            // Only the success flag and the error text are used.
            var (success, output, error) = await _operations.ExecuteCommandAsync(_state, command, cancellationToken);

            if (!success)
            {
                // A failing startup command is only logged; provisioning still completes.
                _logger?.LogWarning("Startup script returned error: {Error}", error);
            }

            // Marked executed whether or not the command succeeded, so a resume does not run it
            // again.
            _state.StartupExecuted = true;
            await CheckpointAsync();
        }

        _state.Phase = ProvisioningPhase.Completed;
        UpdateProgress(100, "Provisioning complete");
        await CheckpointAsync();
    }


    private string BuildEnvironmentVariables(BrileVoTemplate? template)
    {
        // Passes the signing key stored in state to the static builder.
        return BuildEnvironmentVariables(_state.SigningKey, template);
    }

    /// <summary>
    /// Builds newline-separated export statements for the startup script.
    /// Always uses Unix LF line endings because the result is base64-encoded and
    /// decoded on the remote host; a CRLF here would leave a stray \r inside
    /// exported values.
    /// </summary>
    internal static string BuildEnvironmentVariables(string? signingKey, BrileVoTemplate? template)
    {
        // For example, with env var name "KEY", signing key "abc" and one extra variable FOO=bar,
        // the result is export KEY="abc", then export ASPNETCORE_ENVIRONMENT=Production, then
        // export FOO="bar", one per line.
        var envLines = new System.Text.StringBuilder();

        // Always include signing key if available
        if (!string.IsNullOrEmpty(signingKey) && template?.BrileVoSigningKeyEnvVar != null)
        {
            envLines.AppendLine($"export {template.BrileVoSigningKeyEnvVar}=\"{signingKey}\"");
        }

        // Production environment
        envLines.AppendLine("export ASPNETCORE_ENVIRONMENT=Production");

        // Template additional variables
        if (template?.AdditionalEnvironmentVariables != null)
        {
            // Lines follow the enumeration order of the template's collection; each value is
            // wrapped in double quotes.
            foreach (var (key, value) in template.AdditionalEnvironmentVariables)
            {
                envLines.AppendLine($"export {key}=\"{value}\"");
            }
        }

        // AppendLine uses Environment.NewLine, which is "\r\n" on Windows, hence the replace.
        return envLines.ToString().Replace("\r\n", "\n");
    }

    /// <summary>
    /// Builds the single shell command used to start the service after env vars
    /// have been written. Backgrounding with (&amp;... &amp;) detaches the process
    /// from the SSH session group; without it, if the startup script spawns
    /// children, SIGHUP on SSH disconnect would propagate to the whole process
    /// group and kill the service whenever the SSH call returned or the
    /// connection dropped.
    /// </summary>
    internal static string BuildStartupCommand(string envVars, string startupScript)
    {
        // Base64 output uses only letters, digits, '+', '/' and '=', so it needs no quoting on the
        // command line; remotely, echo and base64 -d restore the export lines.
        var envBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(envVars));
        // eval runs the exports in the same shell, so the startup script inherits them. The &&
        // chain launches the script only if eval and chmod succeed. Its output goes to
        // /var/log/startup.log, and stdin is /dev/null. The subshell returns as soon as the script
        // is backgrounded, so the command's success covers eval, chmod and the launch, not the
        // script's own result.
        return
            $"eval \"$(echo {envBase64} | base64 -d)\" && " +
            $"chmod +x {startupScript} && " +
            $"(nohup {startupScript} > /var/log/startup.log 2>&1 </dev/null &)";
    }

    #endregion
}
