/*
 * Deploys a model to an instance as a series of phases recorded in a ModelDeploymentState. Each
 * phase does its work, advances _state.Phase and checkpoints, so a task rebuilt by
 * FromPersistedState continues from the last saved phase. ResumeAsync loops over the current phase
 * until it reaches Completed or Failed. It maps its own cancellation to a pause, other
 * cancellation to an abort, and any other exception to a checkpointed failure. The transfer phase
 * picks one of four routes: the destination provider, a direct local copy, HTTP-to-SSH streaming,
 * or a download to a temp folder followed by a copy. Model and instance are looked up again
 * through the callbacks in every phase instead of being held.
 */
using System.ComponentModel;
using System.Text.Json;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services.Library;
using CaldaDex.Services.Status;
using CaldaDex.Services.Transfer;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Tasks;

/// <summary>
/// Resumable task for deploying a model to an instance.
/// Deployment involves:
/// 1. Waiting for instance to be ready
/// 2. Creating destination directory based on model kind
/// 3. Transferring model files (via provider, direct copy, HTTP-to-SSH streaming, or download-then-copy)
/// 4. Creating metadata file
///
/// This task is persistable and can be serialized to pause/abort and resume later.
/// </summary>
public class ModelDeploymentTask : PersistedTask<ModelDeployment>
{
    /// <summary>
    /// Used only by the HTTP-to-SSH and download-then-copy routes, to create the child transfer
    /// tasks that do the actual movement.
    /// </summary>
    private readonly ITransferService _transferService;
    /// <summary>
    /// When set, this takes precedence over the IsRemote-based routing in the transfer phase,
    /// whatever provider the model comes from.
    /// </summary>
    private readonly IModelFileProvider? _destinationProvider;
    private readonly Func<string, Instance?> _instanceLookup;
    private readonly Func<string, MLModel?> _modelLookup;
    /// <summary>
    /// Optional hook that runs last in the metadata phase. It runs after the metadata file and the
    /// post-deploy script, and receives the model, the instance and the destination path.
    /// </summary>
    private readonly Func<MLModel, Instance, string, Task>? _finalizeDeployment;
    private readonly ILogger? _logger;
    /// <summary>
    /// A linked source created for each ResumeAsync call and disposed in its finally block.
    /// PauseAsync cancels it, so it is null whenever no run is active.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by AbortAsync from whatever thread calls it, and read in ResumeAsync's exception filter
    /// to tell an abort apart from a pause. The volatile keyword keeps that cross-thread read
    /// current.
    /// </summary>
    private volatile bool _abortRequested;
    /// <summary>
    /// The only state handed to persistence through GetTaskSpecificState: ids, phase, child
    /// transfer id and byte estimate. Model and instance objects are never stored.
    /// </summary>
    private ModelDeploymentState _state;

    // Instance readiness polling
    private const int InstancePollIntervalMs = 15000; // 15 seconds
    /// <summary>
    /// With the 15 second poll interval, the wait phase makes about 40 polls (600 s / 15 s) before
    /// giving up with a TimeoutException.
    /// </summary>
    private const int InstanceTimeoutMinutes = 10;

    /// <summary>
    /// Resolves the model from the lookup or throws if it cannot be found.
    /// </summary>
    private MLModel GetModel()
    {
        // Throws instead of returning null. The phase therefore ends in ResumeAsync's general
        // catch, which marks the state Failed and checkpoints it.
        return _modelLookup(_state.ModelId)
            ?? throw new InvalidOperationException($"Model {_state.ModelId} not found");
    }

    /// <summary>
    /// Resolves the target instance or throws if it has been removed.
    /// </summary>
    private Instance GetInstance()
    {
        // A removed instance fails the current phase the same way a missing model does.
        return _instanceLookup(_state.InstanceId)
            ?? throw new InvalidOperationException($"Instance {_state.InstanceId} not found");
    }

    /// <summary>
    /// Computes the in-container destination path based on model kind.
    /// </summary>
    private string GetDestinationPath(MLModel model, Instance instance)
    {
        // A template without ModelDeploymentConfiguration makes every phase that computes the path
        // throw. BuildResult also throws in that case when the instance is found.
        var template = instance.BrileVoTemplate?.ModelDeploymentConfiguration
            ?? throw new InvalidOperationException($"Instance {instance.Id} does not support model deployment");

        // Spaces become dashes and both quote kinds are dropped, e.g. "My Model's v2" becomes
        // "My-Models-v2". Slashes and all other characters pass through unchanged.
        var sanitizedName = model.Name.Replace(" ", "-").Replace("'", "").Replace("\"", "");

        // Try framework-aware path routing for specific model kinds
        var frameworkPath = GetKindSubdirectory(model.Kind, template.ServingFramework, sanitizedName);
        // A framework-specific path wins outright. The template's ModelStorePath is used only when
        // this returns null, with {modelName} replaced by the sanitized name and {version} fixed
        // at "1".
        if (frameworkPath != null)
        {
            return frameworkPath;
        }

        // Default: use template's model store path
        return template.ModelStorePath
            .Replace("{modelName}", sanitizedName)
            .Replace("{version}", "1");
    }

    /// <summary>
    /// Maps a model kind to its framework-specific subdirectory path.
    /// Returns null if no framework-specific routing is defined for the given kind/framework combination.
    /// </summary>
    private static string? GetKindSubdirectory(ModelKind kind, ServingFramework framework, string sanitizedName)
    {
        // ComfyUI routes six kinds and HuggingFaceDiffusers routes three. Any other kind or
        // framework returns null. Example: an Adapter named "style-x" on ComfyUI maps to
        // "/models/loras/style-x", an absolute path that ignores ModelStorePath entirely.
        return framework switch
        {
            _ when framework == ServingFramework.ComfyUI => kind switch
            {
                ModelKind.Base => $"/models/checkpoints/{sanitizedName}",
                ModelKind.Adapter => $"/models/loras/{sanitizedName}",
                ModelKind.Vae => $"/models/vae/{sanitizedName}",
                ModelKind.ControlNet => $"/models/controlnet/{sanitizedName}",
                ModelKind.Embedding => $"/models/embeddings/{sanitizedName}",
                ModelKind.Upscaler => $"/models/upscale_models/{sanitizedName}",
                _ => null
            },
            _ when framework == ServingFramework.HuggingFaceDiffusers => kind switch
            {
                ModelKind.Adapter => $"/models/loras/{sanitizedName}",
                ModelKind.Vae => $"/models/vae/{sanitizedName}",
                ModelKind.ControlNet => $"/models/controlnet/{sanitizedName}",
                _ => null
            },
            _ => null
        };
    }

    /// <summary>
    /// A new task gets a fresh Guid id, and its display name is built from the model name. Only the
    /// model and instance ids are kept, and the three required dependencies are checked for null
    /// here.
    /// </summary>
    public ModelDeploymentTask(
        MLModel model,
        Instance instance,
        ITransferService transferService,
        Func<string, Instance?> instanceLookup,
        Func<string, MLModel?> modelLookup,
        Func<MLModel, Instance, string, Task>? finalizeDeployment = null,
        ILogger? logger = null,
        IModelFileProvider? destinationProvider = null)
        : base(Guid.NewGuid().ToString(), $"Deploy {model.Name}")
    {
        // The state's Id copies the base task Id, so a persisted state always reproduces the same
        // task id through the private constructor.
        _state = new ModelDeploymentState
        {
            Id = Id,
            ModelId = model.Id,
            InstanceId = instance.Id
        };
        _transferService = transferService ?? throw new ArgumentNullException(nameof(transferService));
        _destinationProvider = destinationProvider;
        _instanceLookup = instanceLookup ?? throw new ArgumentNullException(nameof(instanceLookup));
        _modelLookup = modelLookup ?? throw new ArgumentNullException(nameof(modelLookup));
        _finalizeDeployment = finalizeDeployment;
        _logger = logger;

        // Both must be enabled for the base task to accept PauseAsync and AbortAsync requests for
        // this task.
        WithPauseSupport(true);
        WithAbortSupport(true);
    }

    /// <summary>
    /// Constructor for resuming from persisted state.
    /// Model and instance are resolved lazily from the lookup callbacks.
    /// </summary>
    private ModelDeploymentTask(
        ModelDeploymentState state,
        ITransferService transferService,
        Func<string, Instance?> instanceLookup,
        Func<string, MLModel?> modelLookup,
        Func<MLModel, Instance, string, Task>? finalizeDeployment,
        ILogger? logger,
        string displayName,
        IModelFileProvider? destinationProvider = null)
        : base(state.Id, displayName)
    {
        // Unlike the public constructor, this one performs no null checks on the dependencies it
        // receives.
        _state = state;
        _transferService = transferService;
        _destinationProvider = destinationProvider;
        _instanceLookup = instanceLookup;
        _modelLookup = modelLookup;
        _finalizeDeployment = finalizeDeployment;
        _logger = logger;

        WithPauseSupport(true);
        WithAbortSupport(true);
    }

    /// <summary>
    /// Creates a model deployment task from persisted state.
    /// Starts in paused state - call ResumeAsync() to continue.
    /// Model and instance are resolved lazily from lookup callbacks.
    /// </summary>
    public static ModelDeploymentTask FromPersistedState(
        ModelDeploymentState state,
        ITransferService transferService,
        Func<string, Instance?> instanceLookup,
        Func<string, MLModel?> modelLookup,
        Func<MLModel, Instance, string, Task>? finalizeDeployment = null,
        ILogger? logger = null,
        IModelFileProvider? destinationProvider = null)
    {
        // The lookup here only chooses the display name. A missing model falls back to its id, and
        // the real failure surfaces later when ResumeAsync calls GetModel.
        var model = modelLookup(state.ModelId);
        var displayName = model != null ? $"Deploy {model.Name}" : $"Deploy {state.ModelId}";

        // Starting in Paused makes ResumeAsync take the ResumeTask branch rather than StartTask.
        var task = new ModelDeploymentTask(
            state, transferService, instanceLookup, modelLookup, finalizeDeployment, logger, displayName, destinationProvider)
        {
            State = StatusTaskState.Paused,
            Description = $"Paused at {state.Phase}"
        };

        // Restore messages
        foreach (var msg in state.Messages)
        {
            // Rebuilds the message history from the persisted entries so that earlier progress
            // notes remain visible after a reload.
            task.Messages.Add(msg.ToStatusMessage());
        }

        return task;
    }

    protected override string GetTaskType() => "ModelDeployment";

    /// <summary>
    /// Returns the live state object, so whatever the phases have written to it is what gets
    /// persisted at the next checkpoint.
    /// </summary>
    protected override object? GetTaskSpecificState()
    {
        return _state;
    }

    /// <summary>
    /// Builds the deployment record after completion. It tolerates a missing model or instance so
    /// that a result can still be displayed.
    /// </summary>
    protected override ModelDeployment BuildResult()
    {
        var instance = _instanceLookup(_state.InstanceId);
        var model = _modelLookup(_state.ModelId);

        // For provider-based models (e.g., LM Studio), the model may not be in the provider's
        // GetModels() list. Construct a minimal model reference from state so the deployment
        // result can be displayed.
        if (model == null)
        {
            // Treats the id as "provider:locator". For example, "prov:some-model" gives ProviderId
            // "prov" and Name "some-model". An id with no colon, or with a colon at index 0, is
            // attributed to "Local" with the whole id as the name.
            var separatorIndex = _state.ModelId.IndexOf(':');
            model = separatorIndex > 0
                ? new MLModel
                {
                    ProviderId = _state.ModelId[..separatorIndex],
                    ProviderModelLocator = _state.ModelId[(separatorIndex + 1)..],
                    Name = _state.ModelId[(separatorIndex + 1)..]
                }
                : new MLModel { ProviderId = "Local", ProviderModelLocator = _state.ModelId, Name = _state.ModelId };
        }

        // A missing instance yields the placeholder path "/unknown" rather than an exception.
        var destinationPath = instance != null ? GetDestinationPath(model, instance) : "/unknown";

        // Status and message are fixed to success values whether or not the lookups above found
        // the real objects.
        var deployment = new ModelDeployment
        {
            Model = model,
            DeploymentLocation = instance,
            DestinationPath = destinationPath,
            Status = ModelDeploymentStatus.Running,
            StatusMessage = "Model successfully deployed"
        };
        deployment.GenerateId();
        return deployment;
    }

    /// <summary>
    /// Resume the deployment task. Will resume from the current phase.
    /// </summary>
    public override async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        // Clears any abort flag left from an earlier run, so that a later pause is not misread as
        // an abort.
        _abortRequested = false;
        // Linking means either the caller's token or PauseAsync's cancel stops the running phase.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // Resolved inside the try block, so a missing model fails the task through the general
            // catch.
            var model = GetModel();

            using var taskContext = TaskContext.SetCurrent(this);

            // A task restored from persistence, or one previously paused, resumes. Any other task
            // starts fresh.
            if (IsPaused)
            {
                ResumeTask($"Resuming deployment of {model.Name}");
            }
            else
            {
                StartTask($"Deploying {model.Name}");
            }

            _logger?.LogInformation("Starting/resuming deployment {DeploymentId} at phase {Phase}",
                _state.Id, _state.Phase);

            // Execute phases based on current state
            while (_state.Phase != DeploymentPhase.Completed && _state.Phase != DeploymentPhase.Failed)
            {
                // Checked between phases so that a pause also takes effect at a phase boundary,
                // even where a phase never observes the token.
                _cts.Token.ThrowIfCancellationRequested();

                switch (_state.Phase)
                {
                    case DeploymentPhase.WaitingForInstance:
                        await ExecuteWaitForInstancePhaseAsync(_cts.Token);
                        break;
                    case DeploymentPhase.CreatingDirectory:
                        await ExecuteCreateDirectoryPhaseAsync(_cts.Token);
                        break;
                    case DeploymentPhase.TransferringFiles:
                        await ExecuteTransferFilesPhaseAsync(_cts.Token);
                        break;
                    case DeploymentPhase.CreatingMetadata:
                        await ExecuteCreateMetadataPhaseAsync(_cts.Token);
                        break;
                }
            }

            // Completion is reported only when the loop left through Completed. Failed states have
            // already been reported by the catch blocks.
            if (_state.Phase == DeploymentPhase.Completed)
            {
                CompleteWithCleanup($"Deployment of {model.Name} completed");
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested && !cancellationToken.IsCancellationRequested && !_abortRequested)
        {
            // Paused by user
            await CheckpointAsync();
            // Reached only when this task's own source was cancelled, the caller's token was not,
            // and no abort was requested; that is, a PauseAsync. The checkpoint keeps the current
            // phase, and a later resume reruns that phase from its start.
            PauseTask($"Paused at {_state.Phase}");
        }
        catch (OperationCanceledException)
        {
            // Aborted
            _state.Phase = DeploymentPhase.Failed;
            // Covers cancellation by the caller's token or by AbortAsync. The phase becomes Failed
            // in memory, but unlike the general catch it is not checkpointed here.
            AbortWithCleanup("Deployment cancelled");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Deployment {DeploymentId} failed at phase {Phase}", _state.Id, _state.Phase);
            _state.Phase = DeploymentPhase.Failed;
            // Saving Failed before reporting means a reloaded copy of this task exits the phase
            // loop immediately instead of retrying.
            await CheckpointAsync();
            FailWith(ex, $"Deployment failed: {ex.Message}");
        }
        finally
        {
            // Nulling the source makes a later PauseAsync a no-op, because no run is active to
            // cancel.
            _cts?.Dispose();
            _cts = null;
        }
    }

    public override async Task PauseAsync()
    {
        // Only acts while a run is active and not already cancelling, so repeated pause requests
        // add a single message.
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            AddMessage("Pausing deployment...", StatusType.Warning);
            // The cancellation surfaces as OperationCanceledException inside the running phase,
            // and ResumeAsync's filter turns it into a checkpointed pause.
            await _cts.CancelAsync();
        }
    }

    public override Task AbortAsync()
    {
        // The flag is set before cancelling so that ResumeAsync's exception filter sees it and
        // takes the abort branch, not the pause branch.
        _abortRequested = true;
        _cts?.Cancel();
        AbortWithCleanup("Deployment aborted by user");
        return Task.CompletedTask;
    }

    #region Phase Execution

    /// <summary>
    /// Waits for the target instance to be ready before proceeding.
    /// Polls the instance lookup until the instance is in Running state with SSH access.
    /// </summary>
    private async Task ExecuteWaitForInstancePhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Waiting for instance to be ready...", StatusType.Info);

        // An instance that is unknown from the outset fails at once, before any polling or delay.
        var instance = _instanceLookup(_state.InstanceId);
        if (instance == null)
        {
            throw new InvalidOperationException($"Instance {_state.InstanceId} not found");
        }

        var startTime = DateTime.UtcNow;
        var timeout = TimeSpan.FromMinutes(InstanceTimeoutMinutes);

        // startTime is local to this call, so each resume of a paused task gets a full new 10
        // minute window.
        while (DateTime.UtcNow - startTime < timeout)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Re-fetch instance to get updated status
            instance = _instanceLookup(_state.InstanceId);
            if (instance == null)
            {
                throw new InvalidOperationException($"Instance {_state.InstanceId} was removed");
            }

            // Check if instance is ready (Running with SSH host available)
            if (instance.Status == InstanceStatus.Running && !string.IsNullOrEmpty(instance.SshHost))
            {
                _logger?.LogInformation("Instance {InstanceId} is ready for deployment", instance.Id);
                // Ready means Running with a non-empty SSH host. Advancing and checkpointing here
                // makes a later resume skip the wait.
                _state.Phase = DeploymentPhase.CreatingDirectory;
                await CheckpointAsync();
                return;
            }

            // Check for failure states
            if (instance.Status == InstanceStatus.Failed)
            {
                // A Failed instance ends the wait immediately instead of polling until the
                // timeout.
                throw new InvalidOperationException($"Instance failed: {instance.StatusMessage}");
            }

            UpdateProgress(10, $"Waiting for instance... ({instance.Status})");
            // The delay observes the token, so a pause or abort during the wait takes effect
            // without sleeping out the full 15 seconds.
            await Task.Delay(InstancePollIntervalMs, cancellationToken);
        }

        throw new TimeoutException("Timeout waiting for instance to be ready");
    }

    private async Task ExecuteCreateDirectoryPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Creating destination directory...", StatusType.Info);
        UpdateProgress(20, "Creating directory...");

        var model = GetModel();
        var instance = GetInstance();
        var destinationPath = GetDestinationPath(model, instance);
        // Only the parent directory is created. For example, "/models/loras/style-x" gives
        // "/models/loras". The backslash replacement handles platforms where GetDirectoryName
        // returns "\models\loras".
        var destDir = Path.GetDirectoryName(destinationPath)!.Replace('\\', '/');

        var success = await instance.HostingProvider.FileService.CreateDirectoryAsync(instance, destDir);
        if (!success)
        {
            throw new InvalidOperationException($"Failed to create directory: {destDir}");
        }

        _logger?.LogInformation("Created directory {Directory} on instance {InstanceId}", destDir, instance.Id);
        // Checkpointing after success means a resume starts at the transfer phase without
        // recreating the directory.
        _state.Phase = DeploymentPhase.TransferringFiles;
        await CheckpointAsync();
    }

    private async Task ExecuteTransferFilesPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Transferring model files...", StatusType.Info);
        UpdateProgress(30, "Starting transfer...");

        var model = GetModel();
        var instance = GetInstance();
        var destinationPath = GetDestinationPath(model, instance);

        // Provider-based transfer: use destination provider to resolve model files
        // regardless of where the source provider stores them
        if (_destinationProvider != null)
        {
            // Route order: a destination provider always wins, then local models copy directly,
            // and remote models go through SSH streaming or download-then-copy.
            await ExecuteProviderBasedTransferAsync(model, instance, destinationPath, cancellationToken);
        }
        else if (!model.IsRemote)
        {
            // Legacy path: local model with direct file access
            await ExecuteLocalModelTransferAsync(model, instance, destinationPath, cancellationToken);
        }
        else
        {
            // Legacy path: remote model is streamed or downloaded to the instance
            await ExecuteRemoteModelTransferAsync(model, instance, destinationPath, cancellationToken);
        }

        _logger?.LogInformation("Transfer completed for deployment {DeploymentId}", _state.Id);
        // The phase advances only after the chosen route returns without throwing. Any route
        // failure keeps the phase at TransferringFiles.
        _state.Phase = DeploymentPhase.CreatingMetadata;
        await CheckpointAsync();
    }

    /// <summary>
    /// Provider-based transfer: uses the destination provider to transfer
    /// model files from the model's source provider to the instance.
    /// </summary>
    private async Task ExecuteProviderBasedTransferAsync(
        MLModel model,
        Instance instance,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Using provider-based transfer: {SourceProvider} -> {DestProvider}",
            model.ProviderId, _destinationProvider!.ProviderId);

        // The destination is expressed as a locator naming the instance and path, which the
        // destination provider resolves itself.
        var destinationLocator = InstanceModelFileProvider.BuildLocator(instance.Id, destinationPath);

        // Maps 0–100 into the 30–90 band: 0% gives 30, 50% gives 60, 100% gives 90. The byte count
        // is an estimate, e.g. FolderSize 2,000,000 at 25% gives 500,000, and it is skipped when
        // the size is zero or unknown.
        var progress = new Progress<double>(percent =>
        {
            var overallPercent = 30 + (percent * 0.6);
            UpdateProgress(overallPercent, $"Transferring: {percent:F1}%");
            if (model.FolderSize > 0)
            {
                _state.TransferredBytes = (long)(model.FolderSize * (percent / 100.0));
            }
        });

        // A false result rather than an exception is how the provider reports failure, so it is
        // converted into one here.
        var success = await _destinationProvider!.TransferFromAsync(
            model, destinationLocator, progress, cancellationToken);

        if (!success)
        {
            throw new InvalidOperationException(
                $"Provider-based transfer failed from {model.ProviderId} to instance");
        }
    }

    /// <summary>
    /// Transfers a local model folder/file to an instance using direct local file copy.
    /// </summary>
    private async Task ExecuteLocalModelTransferAsync(
        MLModel model,
        Instance instance,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Use instance's host file service for direct local file copy
        var fileService = instance.HostingProvider?.FileService;
        if (fileService == null)
        {
            throw new InvalidOperationException($"Instance {instance.Id} does not have a FileService");
        }

        var sourcePath = model.FolderPath;
        // Directory.Exists is false for a plain file and also for a missing path, so a missing
        // source takes the single-file copy branch.
        var isFolder = Directory.Exists(sourcePath);

        if (isFolder)
        {
            AddMessage("Copying model folder to instance...", StatusType.Info);

            // Same 30–90 mapping and byte estimate as the provider route, fed by the folder copy's
            // own percentages.
            var progress = new Progress<double>(percent =>
            {
                var overallPercent = 30 + (percent * 0.6);
                UpdateProgress(overallPercent, $"Transferring: {percent:F1}%");
                if (model.FolderSize > 0)
                {
                    _state.TransferredBytes = (long)(model.FolderSize * (percent / 100.0));
                }
            });

            // A trailing slash is trimmed and backslashes are normalized before the path is used
            // as the target folder.
            var destDir = destinationPath.TrimEnd('/').Replace('\\', '/');
            var success = await fileService.CopyFolderToInstanceAsync(instance, sourcePath, destDir, progress);
            if (!success)
            {
                throw new InvalidOperationException("Failed to copy model folder to instance");
            }
        }
        else
        {
            AddMessage("Copying model file to instance...", StatusType.Info);
            // A single-file copy reports no intermediate progress, only fixed steps: 50 before the
            // copy and 90 after it.
            UpdateProgress(50, "Transferring file...");

            var success = await fileService.CopyToInstanceAsync(instance, sourcePath, destinationPath);
            if (!success)
            {
                throw new InvalidOperationException("Failed to copy model file to instance");
            }
            UpdateProgress(90, "Transfer complete");
        }
    }

    /// <summary>
    /// Transfers a remote model from provider to an instance.
    /// Uses streaming (HTTP-to-SSH) when SSH access is available,
    /// otherwise falls back to download-then-copy via the host.
    /// </summary>
    private async Task ExecuteRemoteModelTransferAsync(
        MLModel model,
        Instance instance,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // SSH counts as available when the host is set and the port, defaulting to 22 when null,
        // is positive. SshPort 0 sends the model down the download-then-copy route.
        var hasSshAccess = !string.IsNullOrEmpty(instance.SshHost)
            && (instance.SshPort ?? 22) > 0;

        if (hasSshAccess)
        {
            await ExecuteHttpToSshTransferAsync(model, instance, destinationPath, cancellationToken);
        }
        else
        {
            await ExecuteDownloadThenCopyTransferAsync(model, instance, destinationPath, cancellationToken);
        }
    }

    /// <summary>
    /// Streams the model directly from provider to instance via HTTP-to-SSH.
    /// Used when instance has SSH access.
    /// </summary>
    private async Task ExecuteHttpToSshTransferAsync(
        MLModel model,
        Instance instance,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        AddMessage("Streaming remote model to instance...", StatusType.Info);

        // For remote models FolderPath serves as both source and HTTP URL. A non-positive
        // FolderSize is passed as null total bytes.
        var transferRequest = new TransferRequest
        {
            Type = FileTransferType.HttpToSsh,
            SourcePath = model.FolderPath,
            DestinationPath = destinationPath,
            InstanceId = instance.Id,
            InstanceHostname = instance.SshHost,
            InstancePort = instance.SshPort ?? 22,
            DisplayName = $"Transfer {model.Name}",
            TotalBytes = model.FolderSize > 0 ? model.FolderSize : null,
            HttpUrl = model.FolderPath
        };

        var transferTask = _transferService.CreateTransfer(transferRequest, cancellationToken);

        // The child transfer id is checkpointed right after creation, before the transfer runs.
        _state.TransferTaskId = transferTask.Id;
        await CheckpointAsync();

        // Translates the child's percentage into the 30–90 band of this task, with the same byte
        // estimate as the other routes.
        transferTask.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(transferTask.ProgressPercentage))
            {
                var overallPercent = 30 + (transferTask.ProgressPercentage * 0.6);
                UpdateProgress(overallPercent, $"Streaming: {transferTask.ProgressPercentage:F1}%");

                if (model.FolderSize > 0)
                {
                    _state.TransferredBytes = (long)(model.FolderSize * (transferTask.ProgressPercentage / 100.0));
                }
            }
        };

        // The child runs on the same token, so a pause or abort of this task also cancels the
        // streaming transfer.
        await transferTask.ResumeAsync(cancellationToken);

        // If the child returns in any state but Completed, the deployment fails with the child's
        // description as the reason.
        if (transferTask.State != StatusTaskState.Completed)
        {
            throw new InvalidOperationException($"Transfer failed: {transferTask.Description}");
        }
    }

    /// <summary>
    /// Downloads the model to a local temp directory, then copies to instance.
    /// Used when instance does not have SSH access (e.g., RunPod HTTPS-only).
    /// </summary>
    private async Task ExecuteDownloadThenCopyTransferAsync(
        MLModel model,
        Instance instance,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Get instance file service for copying
        var fileService = instance.HostingProvider?.FileService;
        if (fileService == null)
        {
            throw new InvalidOperationException($"Instance {instance.Id} does not have a FileService");
        }

        // Create temp directory for download
        var tempDir = Path.Combine(Path.GetTempPath(), "BrileVoModelDownload", _state.Id);
        // The folder is keyed by deployment id, giving each deployment its own area under the
        // system temp path.
        Directory.CreateDirectory(tempDir);
        // The download is named after the destination's last segment, e.g. "/models/vae/my-vae"
        // downloads to "my-vae" in the temp folder.
        var tempFilePath = Path.Combine(tempDir, Path.GetFileName(destinationPath));

        try
        {
            // Phase 1: Download (30-60% of deployment)
            AddMessage("Downloading remote model...", StatusType.Info);

            var downloadRequest = new TransferRequest
            {
                Type = FileTransferType.HttpDownload,
                SourcePath = model.FolderPath,
                DestinationPath = tempFilePath,
                DisplayName = $"Download {model.Name}",
                TotalBytes = model.FolderSize > 0 ? model.FolderSize : null,
                HttpUrl = model.FolderPath
            };

            var downloadTask = _transferService.CreateTransfer(downloadRequest, cancellationToken);

            _state.TransferTaskId = downloadTask.Id;
            await CheckpointAsync();

            downloadTask.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(downloadTask.ProgressPercentage))
                {
                    // The download fills 30–60 (30 + p × 0.3). The copy below fills 60–90.
                    var overallPercent = 30 + (downloadTask.ProgressPercentage * 0.3);
                    UpdateProgress(overallPercent, $"Downloading: {downloadTask.ProgressPercentage:F1}%");
                }
            };

            await downloadTask.ResumeAsync(cancellationToken);

            if (downloadTask.State != StatusTaskState.Completed)
            {
                throw new InvalidOperationException($"Download failed: {downloadTask.Description}");
            }

            // Phase 2: Copy to instance (60-90% of deployment)
            AddMessage("Copying to instance...", StatusType.Info);

            // Copy downloaded file/folder to instance
            var isFolder = Directory.Exists(tempFilePath);
            // A folder produced by the download is copied as is. Otherwise the temp directory
            // holding the file becomes the source.
            var sourcePath = isFolder ? tempFilePath : tempDir;

            var progress = new Progress<double>(percent =>
            {
                var overallPercent = 60 + (percent * 0.3);
                UpdateProgress(overallPercent, $"Copying: {percent:F1}%");
            });

            bool success;
            if (isFolder || Directory.Exists(sourcePath))
            {
                // As in the local route, the target folder is the destination path without a
                // trailing slash.
                var destDir = destinationPath.TrimEnd('/').Replace('\\', '/');
                success = await fileService.CopyFolderToInstanceAsync(instance, sourcePath, destDir, progress);
            }
            else
            {
                // Single file - destination is the full path
                success = await fileService.CopyToInstanceAsync(instance, tempFilePath, destinationPath);
            }

            if (!success)
            {
                throw new InvalidOperationException("Failed to copy downloaded model to instance");
            }
        }
        finally
        {
            // Clean up temp directory
            try
            {
                // Runs on success, failure and cancellation alike. Cleanup errors are swallowed so
                // they cannot replace the exception that ended the transfer.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, recursive: true);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }

    private async Task ExecuteCreateMetadataPhaseAsync(CancellationToken cancellationToken)
    {
        AddMessage("Creating deployment metadata...", StatusType.Info);
        UpdateProgress(90, "Finalizing...");

        var model = GetModel();
        var instance = GetInstance();
        var destinationPath = GetDestinationPath(model, instance);
        // The destination path is treated as a directory. For example, "/models/vae/my-vae" gives
        // "/models/vae/my-vae/model-metadata.json".
        var metadataPath = Path.Combine(destinationPath, "model-metadata.json").Replace('\\', '/');

        // The whole MLModel object is serialized with indentation as the metadata content.
        var metadata = JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });

        var success = await instance.HostingProvider.FileService.WriteFileContentAsync(instance, metadataPath, metadata);

        if (!success)
        {
            throw new InvalidOperationException("Failed to create metadata file");
        }

        // Execute post-deployment script if the template supports model deployment and the script exists
        var template = instance.BrileVoTemplate?.ModelDeploymentConfiguration;
        if (template != null)
        {
            AddMessage("Running post-deploy script...", StatusType.Info);
            UpdateProgress(93, "Running post-deploy script...");

            // POSIX single-quote escaping turns each ' into '\'' (close, escaped quote, reopen).
            // For example, a'b becomes 'a'\''b' inside the command.
            var quotedPath = destinationPath.Replace("'", "'\\''");
            // The script runs only if it exists and is executable; otherwise the if does nothing
            // and the command succeeds.
            var scriptCommand = $"if [ -x /app/post-model-deploy.sh ]; then /app/post-model-deploy.sh '{quotedPath}'; fi";

            // Runs with a 5 minute timeout and the Provisioning retry profile.
            var (scriptSuccess, scriptOutput, scriptError) = await instance.HostingProvider.FileService
                .ExecuteCommandAsync(instance, scriptCommand, TimeSpan.FromMinutes(5), Models.Hosting.RetryProfile.Provisioning);

            if (!scriptSuccess)
            {
                // A script failure fails the phase after the metadata file has already been
                // written, so a resume rewrites the metadata and reruns the script.
                _logger?.LogError("Post-model-deploy script failed on instance {InstanceId}: {Error}", instance.Id, scriptError);
                throw new InvalidOperationException(
                    $"Post-model-deploy script failed: {scriptError}");
            }

            if (!string.IsNullOrWhiteSpace(scriptOutput))
            {
                _logger?.LogInformation("Post-model-deploy output: {Output}", scriptOutput);
            }
        }

        // Allow serving-framework-specific finalization
        if (_finalizeDeployment != null)
        {
            AddMessage("Configuring serving framework...", StatusType.Info);
            UpdateProgress(95, "Configuring serving framework...");
            await _finalizeDeployment(model, instance, destinationPath);
        }

        _logger?.LogInformation("Deployment {DeploymentId} completed successfully", _state.Id);
        // Completed is checkpointed last, after every step succeeded, so a reloaded task leaves
        // the phase loop at once.
        _state.Phase = DeploymentPhase.Completed;
        UpdateProgress(100, "Deployment complete");
        await CheckpointAsync();
    }

    #endregion
}
