/*
 * Adapts the Vast.ai GPU marketplace to the app's hosting-provider model: it turns search criteria
 * into a Vast.ai offer query, converts the returned offers and instances into the app's Offer and
 * Instance types, and runs stop, destroy and credential-settings operations. Creating or starting
 * an instance builds an InstanceProvisioningState and gives it, with this object as its
 * IProvisioningOperations, to an InstanceProvisioningTask that runs in the background and calls
 * back into the explicit interface methods further down. Those callbacks share the
 * _provisioningInstances cache, keyed by the Vast.ai instance id as a string. Starting an
 * instance, the interface's creation step and WaitForRunningAsync fill the cache; the file and
 * command operations read it through the file service; a successful destroy removes the entry.
 * Stop, destroy, create and start return StatusTask objects at once and report failure on them
 * rather than throwing to the caller.
 */
using CaldaDex.Models.App;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Certificates;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Tasks;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Services.Hosts.Vast.Client;
using Instance = CaldaDex.Models.Hosting.Instance;

namespace CaldaDex.Services.Hosts.Vast;

/// <summary>
/// Vast.ai implementation of the hosting provider interface
/// </summary>
public class VastAiHostingProvider : HostingProviderBase, IProvisioningOperations
{
    /// <summary>
    /// Every Vast.ai HTTP call in this class goes through this client: offer search, listing,
    /// fetching one instance, state changes, destroy, accepting an offer and attaching an SSH key.
    /// </summary>
    private readonly BrileVoVastClient _vastClient;
    /// <summary>
    /// Templates are looked up by id during provisioning, and by image id when listed or fetched
    /// instances are mapped back to a known template.
    /// </summary>
    private readonly IBrileVoTemplateService _templateService;
    /// <summary>
    /// Remote file reads, writes and shell commands made during provisioning go through this
    /// service, always with an Instance taken from _provisioningInstances. The same object is
    /// exposed through FileService.
    /// </summary>
    private readonly VastAiHostingFileService _fileService;
    /// <summary>
    /// This field and the certificate, wallet and BrileVo service fields below are not called in
    /// this class. They are only handed to each InstanceProvisioningTask that this class creates.
    /// </summary>
    private readonly SshKeyService _sshKeyService;
    private readonly CertificateService _certificateService;
    private readonly IWalletService _walletService;
    private readonly IBrileVoService _brileVoService;

    /// <summary>
    /// This string is copied into ProviderTypeName on every provisioning state built here, so
    /// changing it changes the provider name stored with those states.
    /// </summary>
    public override string ProviderType => "VastAi";
    public override string ProviderDisplayName => "Vast.ai";
    public override string ProviderDescription => "Vast.ai provides on-demand GPU instances for AI model deployment at competitive rates.";
    public override IHostFileService FileService => _fileService;

    // Instance cache for provisioning operations
    private readonly ConcurrentDictionary<string, Instance> _provisioningInstances = new();

    /// <summary>
    /// Only the dependencies kept in this class are null-checked here, and each throws
    /// ArgumentNullException naming the parameter. Secure storage, the master password service, app
    /// settings and the logger go to the base constructor unchecked in this body;
    /// _appSettingsService and _logger used later come from the base.
    /// </summary>
    public VastAiHostingProvider(
        BrileVoVastClient vastClient,
        SshKeyService sshKeyService,
        ISecureStorage secureStorage,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        IBrileVoTemplateService templateService,
        VastAiHostingFileService fileService,
        CertificateService certificateService,
        IWalletService walletService,
        IBrileVoService brileVoService,
        ILogger<HostingProviderBase> logger)
        : base(secureStorage, masterPasswordService, appSettingsService, logger)
    {
        _vastClient = vastClient ?? throw new ArgumentNullException(nameof(vastClient));
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        _sshKeyService = sshKeyService ?? throw new ArgumentNullException(nameof(sshKeyService));
        _certificateService = certificateService ?? throw new ArgumentNullException(nameof(certificateService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _brileVoService = brileVoService ?? throw new ArgumentNullException(nameof(brileVoService));
    }

    /// <summary>
    /// Each filter is a dictionary from an operator ("eq", "gte", "lte", "in", "notin") to a value.
    /// Fields the query type declares are set as properties, and the rest go into
    /// AdditionalProperties under the API's own field name. A criterion that is null or empty adds
    /// nothing, so the API applies no limit for it.
    /// </summary>
    private OfferSearchQuery CreateSearchQuery(SearchCriteria criteria)
    {
        // These defaults are applied whatever the criteria say: verified, rentable, not yet
        // rented, not external, on-demand and static IP. An offer that fails any of them never
        // reaches the caller, however loose the criteria are.
        var searchQuery = new OfferSearchQuery
        {
            // Add default filters for reliable hosts
            Verified = new Dictionary<string, object> { ["eq"] = true },
            Rentable = new Dictionary<string, object> { ["eq"] = true },
            Rented = new Dictionary<string, object> { ["eq"] = false },
            External = new Dictionary<string, object> { ["eq"] = false },

            Type = OfferSearchType.OnDemand,

            Static_ip = new Dictionary<string, object> { ["eq"] = true }
        };

        // Apply criteria-specific filters
        if (criteria.MaxHourlyRate.HasValue)
        {
            // The decimal rate is cast to double for the JSON body. For example, MaxHourlyRate
            // 0.50 becomes the filter lte 0.5 on dph_total.
            searchQuery.AdditionalProperties["dph_total"] = new Dictionary<string, object> { ["lte"] = (double)criteria.MaxHourlyRate.Value };
        }

        if (criteria.MinGpuMemoryGB.HasValue)
        {
            // Gigabytes are multiplied by 1000 here, so MinGpuMemoryGB 24 sends gte 24000.
            searchQuery.Gpu_ram = new Dictionary<string, object> { ["gte"] = criteria.MinGpuMemoryGB.Value * 1000 };
        }

        if (criteria.MinReliabilityScore.HasValue)
        {
            // Convert percentage to decimal scale (0-100% → 0-1.0) for Vast.ai API
            var reliabilityValue = criteria.MinReliabilityScore.Value / 100.0f;
            // A score of 95 becomes 0.95f. Widening that float to double gives about 0.94999999,
            // so a host whose reliability is stored as exactly 0.95 still passes the gte test.
            searchQuery.Reliability2 = new Dictionary<string, object> { ["gte"] = (double)reliabilityValue };
        }

        if (criteria.PreferredRegions?.Any() == true)
        {
            // The "in" operator matches an offer whose geolocation equals any one of the listed
            // values. A null or empty region list adds no location filter.
            searchQuery.Geolocation = new Dictionary<string, object> { ["in"] = criteria.PreferredRegions.ToArray() };
        }

        // Unlike the GPU memory filter above, this one uses 1024 megabytes per gigabyte.
        if (criteria.MinMemoryGB.HasValue)
        {
            // Convert GB to MB for Vast.ai (16GB = 16384MB)
            searchQuery.AdditionalProperties["cpu_ram"] = new Dictionary<string, object> { ["gte"] = criteria.MinMemoryGB.Value * 1024.0 };
        }

        if (criteria.MinVCpuCount.HasValue)
        {
            // Use cpu_cores_effective instead of cpu_cores for more accurate results
            searchQuery.AdditionalProperties["cpu_cores_effective"] = new Dictionary<string, object> { ["gte"] = (double)criteria.MinVCpuCount.Value };
        }

        if (criteria.MinStorageGB.HasValue)
        {
            // disk_space is in GB based on get_definitions
            searchQuery.AdditionalProperties["disk_space"] = new Dictionary<string, object> { ["gte"] = (double)criteria.MinStorageGB.Value };
        }

        // GPU Model Filtering - Supports both specific selection and exclusion
        if (criteria.PreferredGpuModels?.Any() == true)
        {
            // "in" operator is OR logic - finds instances with ANY of the specified GPUs
            searchQuery.Gpu_name = new Dictionary<string, object> { ["in"] = criteria.PreferredGpuModels.ToArray() };
        }
        else if (criteria.ExcludedGpuModels?.Any() == true)
        {
            // "notin" operator excludes any matching GPUs from results
            searchQuery.Gpu_name = new Dictionary<string, object> { ["notin"] = criteria.ExcludedGpuModels.ToArray() };
        }

        // Convert min/max compute capability (e.g., "sm_80") to Vast.ai's integer format (e.g., 800)
        // Converter expects format: MAJOR * 10 + PATCH (e.g., 8.0 = 800, 8.6 = 860)
        var minComputeCapInt = ParseSmCapToVastInt(criteria.MinComputeCapability);
        var maxComputeCapInt = ParseSmCapToVastInt(criteria.MaxComputeCapability);

        // Each bound is added only if it parsed, so one bad string drops just that side of the
        // range. For example, min "sm_80" and max "sm_90" give {gte: 800, lte: 900}; min "sm_80"
        // with max null gives {gte: 800}; if neither parses, no compute_cap filter is sent.
        if (minComputeCapInt.HasValue || maxComputeCapInt.HasValue)
        {
            var ccFilter = new Dictionary<string, object>();

            if (minComputeCapInt.HasValue)
            {
                ccFilter["gte"] = minComputeCapInt.Value; // Greater than or equal to minimum compute capability
            }

            if (maxComputeCapInt.HasValue)
            {
                ccFilter["lte"] = maxComputeCapInt.Value; // Less than or equal to maximum compute capability
            }

            // compute_cap is integer format of the compute capability version number
            // 800 = 8.0, 860 = 8.6, 890 = 8.9, 900 = 9.0, etc.
            searchQuery.AdditionalProperties["compute_cap"] = ccFilter;
        }

        // Add driver version constraint
        if (!string.IsNullOrEmpty(criteria.MinCudaDriverVersion))
        {
            // The version string is sent unchanged as a gte bound. A null or empty value adds no
            // driver filter.
            searchQuery.AdditionalProperties["driver_version"] = new Dictionary<string, object>
            {
                ["gte"] = criteria.MinCudaDriverVersion
            };
        }

        // Add CUDA version constraint
        if (criteria.MinCudaVersion.HasValue)
        {
            searchQuery.AdditionalProperties["cuda_max_good"] = new Dictionary<string, object>
            {
                ["gte"] = criteria.MinCudaVersion.Value
            };
        }

        // Add GPU total RAM constraint (multi-GPU total)
        if (criteria.MinGpuTotalRamGB.HasValue)
        {
            // Like the per-GPU filter, this multiplies by 1000, so MinGpuTotalRamGB 80 sends gte
            // 80000.0.
            searchQuery.AdditionalProperties["gpu_total_ram"] = new Dictionary<string, object>
            {
                ["gte"] = (double)(criteria.MinGpuTotalRamGB.Value * 1000) // Convert GB to MB
            };
        }

        // Add GPU count range constraint
        if (criteria.MinNumGpus.HasValue || criteria.MaxNumGpus.HasValue)
        {
            // Either bound alone gives a one-sided filter. For example, MinNumGpus 2 with
            // MaxNumGpus null sends {gte: 2.0} on num_gpus.
            var gpuCountFilter = new Dictionary<string, object>();
            if (criteria.MinNumGpus.HasValue)
                gpuCountFilter["gte"] = (double)criteria.MinNumGpus.Value;
            if (criteria.MaxNumGpus.HasValue)
                gpuCountFilter["lte"] = (double)criteria.MaxNumGpus.Value;

            searchQuery.AdditionalProperties["num_gpus"] = gpuCountFilter;
        }

        // Add network download speed constraint
        if (criteria.MinDownloadSpeedMbps.HasValue)
        {
            searchQuery.Inet_down = new Dictionary<string, object>
            {
                ["gte"] = (double)criteria.MinDownloadSpeedMbps.Value // API inet_down is in Mbps
            };
        }

        // Without MaxResults, no Limit is set and the number of offers returned is left to the
        // API.
        if (criteria.MaxResults.HasValue)
        {
            searchQuery.Limit = criteria.MaxResults.Value;
        }

        return searchQuery;
    }


    /// <summary>
    /// Any exception, whether from building the query, the HTTP call or converting an offer, is
    /// logged and turned into an empty list. A caller therefore cannot tell "no matching offers"
    /// from "search failed". A null Offers collection in the response also yields an empty list.
    /// </summary>
    public override async Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria)
    {
        try
        {
            _logger?.LogInformation("Searching Vast.ai offers with criteria: MaxRate=${MaxRate}, MinGpu={MinGpu}GB",
                criteria.MaxHourlyRate, criteria.MinGpuMemoryGB);

            // Build the search query JSON
            var searchQuery = CreateSearchQuery(criteria);

            // Call the Vast.ai API
            var searchBody = new SearchOffersRequest
            {
                Q = searchQuery
            };

            // The filter object goes into the request's Q property; nothing else in the request
            // body is set.
            var response = await _vastClient.SearchAsksAsync(searchBody);

            // Convert Vast.ai offers to abstract format
            var abstractOffers = response.Offers?.Select(ConvertFromVastAiOffer).ToList() ?? new List<Offer>();

            _logger?.LogInformation("Found {Count} Vast.ai offers", abstractOffers.Count);
            return abstractOffers;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to search Vast.ai offers");
            return new List<Offer>();
        }
    }

    /// <summary>
    /// Builds a fresh provisioning state at phase NotStarted with IsFirstDeployment true. The offer
    /// id, Docker image and disk size are stored as strings in ProviderSpecificData.
    /// IProvisioningOperations.CreateInstanceAsync reads them back under the same keys "offer_id",
    /// "docker_image" and "disk_gb" and parses them, so renaming a key on one side breaks instance
    /// creation. disk_gb comes from the template's MinDiskGB.
    /// </summary>
    public override StatusTask<Instance> CreateInstanceAsync(Offer offer, Models.Templates.BrileVoTemplate template, string? machineAccountPublicKey = null)
    {
        // Create initial deployment object (placeholder until provisioning completes)
        var instance = new Instance
        {
            Id = "", // Will be set by task when instance is created
            Name = $"{template.Name} (Vast.ai)",
            Status = InstanceStatus.Creating,
            StatusMessage = "Deployment starting...",
            BrileVoTemplate = template,
            HostingProvider = this,
            CreatedAt = DateTime.UtcNow,
            MachineAccountPublicKey = machineAccountPublicKey,
            Metadata = new()
            {
                ["vast_ai_offer_id"] = offer.Id,
                ["docker_image"] = template.DockerImage
            }
        };

        // Create provisioning state for new deployment
        var state = new InstanceProvisioningState
        {
            Id = Guid.NewGuid().ToString(),
            InstanceId = "", // Will be set when instance is created
            TemplateId = template.Id,
            OfferId = offer.Id,
            MachineAccountPublicKey = machineAccountPublicKey,
            Phase = ProvisioningPhase.NotStarted,
            IsFirstDeployment = true,
            ProviderTypeName = ProviderType,
            ProviderSpecificData = new()
            {
                ["offer_id"] = offer.Id,
                ["docker_image"] = template.DockerImage,
                ["disk_gb"] = template.MinimumSpecs.MinDiskGB.ToString()
            }
        };

        // Create task with this provider (implements IProvisioningOperations)
        var task = new Services.Tasks.InstanceProvisioningTask(
            state,
            this,
            _sshKeyService,
            _certificateService,
            _templateService.GetTemplateAsync,
            _walletService,
            _brileVoService,
            _logger);

        // Fire-and-forget the async execution (don't await)
        _ = task.ResumeAsync().ContinueWith(
            t => _logger?.LogError(t.Exception, "Instance provisioning task faulted unexpectedly"),
            TaskContinuationOptions.OnlyOnFaulted);

        // The StatusTask returned is the provisioning task itself, and ResumeAsync runs on it in
        // the background without being awaited. The OnlyOnFaulted continuation only logs an
        // exception that escapes ResumeAsync; it exists so such a fault is still recorded.
        return task;
    }

    /// <summary>
    /// Fetches every instance on the account, maps each one to a template by its image id, converts
    /// it, and drops instances that map to no known template. Errors are caught per instance, so
    /// one malformed record costs only that record.
    /// </summary>
    public override async Task<List<Instance>> ListInstancesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger?.LogDebug("Listing Vast.ai instances");

            var response = await _vastClient.ListInstancesAsync();
            // If the response carries no Instances collection, ToList throws and the outer handler
            // returns an empty list.
            var vastAiInstances = response.Instances.ToList();

            var result = new List<Instance>();
            foreach (var instance in vastAiInstances)
            {
                try
                {
                    // Cancellation is checked once before each instance is converted. The
                    // OperationCanceledException rethrown below is caught by the outer catch,
                    // which logs it and returns an empty list, so cancellation does not reach the
                    // caller as an exception.
                    cancellationToken.ThrowIfCancellationRequested();

                    var fullInstance = instance;

                    // Resolve BrileVoTemplate from Image_uuid (no auto-creation of unknown templates)
                    string? imageProperty =fullInstance.Image_uuid;
                    Models.Templates.BrileVoTemplate? template = null;
                    if (!string.IsNullOrEmpty(imageProperty))
                    {
                        // A null or empty image id leaves template null. If this lookup returns
                        // null, ConvertFromVastAiInstanceAsync repeats the same lookup before it
                        // falls back to UnknownBrileVoTemplate.
                        template = await _templateService.GetTemplateByImageIdAsync(imageProperty);
                    }

                    // The conversion never leaves BrileVoTemplate null. It substitutes
                    // UnknownBrileVoTemplate.Instance, and the check below treats that object as
                    // the sign that an instance should be hidden.
                    var deployment = await ConvertFromVastAiInstanceAsync(instance, template);

                    // Skip instances that don't match any known BrileVo template (UnknownBrileVoTemplate fallback)
                    if (deployment.BrileVoTemplate is Models.Templates.UnknownBrileVoTemplate)
                    {
                        _logger?.LogDebug("Skipping instance {InstanceId} — not a recognised BrileVo template (image: {Image})",
                            instance.Id, instance.Image_uuid);
                        continue;
                    }

                    result.Add(deployment);
                }
                catch (OperationCanceledException)
                {
                    _logger?.LogWarning("Processing instance {InstanceId} was cancelled", instance.Id);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "Failed to process instance {InstanceId}", instance.Id);
                }
            }

            // These two counts feed only the log line. Together they always add up to
            // result.Count.
            int knownAccountCount = result.Count(i => !string.IsNullOrEmpty(i.MachineAccountPublicKey));
            int unknownAccountCount = result.Count(i => string.IsNullOrEmpty(i.MachineAccountPublicKey));
            _logger?.LogInformation("Found {Count} Vast.ai instances ({Known} with machine accounts, {Unknown} without)",
                result.Count, knownAccountCount, unknownAccountCount);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to list Vast.ai instances");
            return new List<Instance>();
        }
    }

    /// <summary>
    /// Returns null on any failure: a non-numeric id (the ArgumentException is caught by the outer
    /// handler), an API error, a conversion error, or an auth_error that still occurs after the
    /// last retry.
    /// </summary>
    public override async Task<Instance?> GetInstanceAsync(string instanceId)
    {
        try
        {
            if (!int.TryParse(instanceId, out int vastAiInstanceId))
            {
                throw new ArgumentException($"Invalid Vast.ai instance ID: {instanceId}");
            }

            // Vast.ai occasionally returns a transient 404 'auth_error' on this endpoint
            // right after instance creation, even with a valid key — it usually resolves
            // on retry (the same request succeeds moments later).
            // Retry only on that specific signature, never on a genuine "wrong key" 404.
            const int maxAttempts = 4;
            // The HTTP status code is compared against this value. The response body must also
            // contain "auth_error", compared without regard to case, before a retry happens.
            const int authErrorMarker = 404;
            // The loop has no exit condition of its own. It ends by returning a converted instance
            // or when an exception gets past the catch filter. Trace: attempts 0, 1 and 2 each
            // wait 1, 2 and 3 seconds before retrying, 6 seconds in all; on attempt 3 the check
            // attempt < maxAttempts - 1 fails, so the exception reaches the outer handler, which
            // returns null. Any other status code or body fails on the first try.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Call the API to get the specific instance
                    var response = await _vastClient.GetInstanceAsync(vastAiInstanceId);
                    var vastAiInstance = response.Instance;
                    return await ConvertFromVastAiInstanceAsync(vastAiInstance);
                }
                catch (ApiException apiEx) when (
                    apiEx.StatusCode == authErrorMarker &&
                    !string.IsNullOrEmpty(apiEx.Response) &&
                    apiEx.Response.Contains("auth_error", StringComparison.OrdinalIgnoreCase) &&
                    attempt < maxAttempts - 1)
                {
                    var delay = TimeSpan.FromSeconds(attempt + 1); // 1s, 2s, 3s
                    _logger?.LogWarning(
                        "Vast.ai returned 404 auth_error on GetInstance {InstanceId} (attempt {Attempt}/{Max}); retrying in {Delay}s — transient propagation issue, key is valid.",
                        instanceId, attempt + 1, maxAttempts, delay.TotalSeconds);
                    // No cancellation token is available in this method, so these waits cannot be
                    // cancelled.
                    await Task.Delay(delay);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get Vast.ai instance {InstanceId}", instanceId);
            return null;
        }
    }

    /// <summary>
    /// A non-numeric id returns a StatusTask that has already failed, rather than throwing.
    /// Otherwise the instance is cached before the task exists, and a resume state is built: its
    /// phase is CreatingInstance, the signing key is marked as already derived, and the SSH port
    /// falls back to 22. The machineAccountPublicKey argument wins over the key stored on the
    /// instance. Without a template, the template id and the docker_image value are empty strings.
    /// </summary>
    public override StatusTask<Instance?> StartInstanceAsync(
        Instance instance,
        string signingKey,
        string? machineAccountPublicKey = null)
    {
        if (!int.TryParse(instance.Id, out var instanceId))
        {
            // The task is created and failed synchronously, so the caller gets it back already in
            // the failed state and no background work starts.
            var failedTask = new StatusTask<Instance?>($"Start {instance.Name}");
            failedTask.Fail(new ArgumentException($"Invalid Vast.ai instance ID: {instance.Id}"), "Invalid instance ID");
            return failedTask;
        }

        // Cache the full instance BEFORE creating the task to avoid race condition
        // where the task starts executing before we cache the instance
        _provisioningInstances[instance.Id] = instance;

        // Create provisioning state for resume
        var state = new InstanceProvisioningState
        {
            Id = Guid.NewGuid().ToString(),
            InstanceId = instance.Id,
            TemplateId = instance.BrileVoTemplate?.Id ?? "",
            SigningKey = signingKey,
            SigningKeyDerived = true,
            MachineAccountPublicKey = machineAccountPublicKey ?? instance.MachineAccountPublicKey,
            Phase = ProvisioningPhase.CreatingInstance,  // Skip create, resume at start
            IsFirstDeployment = false,
            SshHost = instance.SshHost,
            SshPort = instance.SshPort ?? 22,
            ProviderTypeName = ProviderType,
            ProviderSpecificData = new()
            {
                ["docker_image"] = instance.BrileVoTemplate?.DockerImage ?? ""
            }
        };

        // Create task with provider for resume (implements IProvisioningOperations)
        var task = new Services.Tasks.InstanceProvisioningTask(
            state,
            this,
            _sshKeyService,
            _certificateService,
            templateId => _templateService.GetTemplateAsync(templateId),
            _walletService,
            _brileVoService,
            _logger);

        // Fire-and-forget the async execution (don't await)
        _ = task.ResumeAsync().ContinueWith(
            t => _logger?.LogError(t.Exception, "Instance resume task faulted unexpectedly"),
            TaskContinuationOptions.OnlyOnFaulted);

        // The background run and its fault logging work exactly as in CreateInstanceAsync.
        // Wrapping the template lookup in a lambda here behaves the same as passing the method
        // group.
        return task;
    }

    /// <summary>
    /// The StatusTask is started synchronously so the caller sees it running at once.
    /// ExecuteStopInstanceAsync catches every exception and reports it on that task, so the
    /// discarded Task never faults. Stopping leaves the instance's entry in _provisioningInstances.
    /// </summary>
    public override StatusTask<bool> StopInstanceAsync(Instance instance)
    {
        var statusTask = new StatusTask<bool>($"Stop {instance.Name}");
        statusTask.Start("Stopping instance...");

        // Execute in background
        _ = ExecuteStopInstanceAsync(statusTask, instance);

        return statusTask;
    }

    /// <summary>
    /// Progress jumps to 50 before the single API request. The outcome then rests only on the
    /// response's Success flag: true completes the task with true, and false fails it with a
    /// generic exception.
    /// </summary>
    private async Task ExecuteStopInstanceAsync(StatusTask<bool> statusTask, Instance instance)
    {
        try
        {
            if (!int.TryParse(instance.Id, out var instanceId))
            {
                statusTask.Fail(new ArgumentException($"Invalid Vast.ai instance ID: {instance.Id}"), "Invalid instance ID");
                return;
            }

            _logger?.LogInformation("Stopping Vast.ai instance {InstanceId}", instance.Id);
            statusTask.UpdateProgress(50, "Sending stop request...");

            var requestBody = new InstanceStateRequest { State = InstanceState.Stopped };
            // The request asks Vast.ai to set the instance to Stopped. This is the same endpoint
            // that StartExistingInstanceAsync uses with Running.
            var response = await _vastClient.SetInstanceStateAsync(instanceId, requestBody);

            if (response.Success)
            {
                _logger?.LogInformation("Successfully stopped Vast.ai instance {Id}", instance.Id);
                statusTask.Complete(true, "Instance stopped successfully");
            }
            else
            {
                statusTask.Fail(new Exception("Stop request failed"), "Failed to stop instance");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to stop Vast.ai instance {Id}", instance.Id);
            statusTask.Fail(ex, $"Failed to stop instance: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the same start-then-background pattern as StopInstanceAsync, with every failure
    /// reported on the returned StatusTask.
    /// </summary>
    public override StatusTask<bool> DestroyInstanceAsync(Instance instance)
    {
        var statusTask = new StatusTask<bool>($"Destroy {instance.Name}");
        statusTask.Start("Destroying instance...");

        // Execute in background
        _ = ExecuteDestroyInstanceAsync(statusTask, instance);

        return statusTask;
    }

    private async Task ExecuteDestroyInstanceAsync(StatusTask<bool> statusTask, Instance instance)
    {
        try
        {
            if (!int.TryParse(instance.Id, out var instanceId))
            {
                statusTask.Fail(new ArgumentException($"Invalid Vast.ai instance ID: {instance.Id}"), "Invalid instance ID");
                return;
            }

            _logger?.LogInformation("Destroying Vast.ai instance {InstanceId}", instance.Id);
            statusTask.UpdateProgress(50, "Sending destroy request...");

            var response = await _vastClient.DestroyInstanceAsync(instanceId);

            if (response.Success)
            {
                // The cache entry is removed only after Vast.ai confirms the destroy. After a
                // failed request the entry stays, so provisioning callbacks can still find the
                // instance.
                _provisioningInstances.TryRemove(instance.Id, out _);

                _logger?.LogInformation("Successfully destroyed Vast.ai instance {Id}", instance.Id);
                statusTask.Complete(true, "Instance destroyed successfully");
            }
            else
            {
                statusTask.Fail(new Exception("Destroy request failed"), "Failed to destroy instance");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to destroy Vast.ai instance {InstanceId}", instance.Id);
            statusTask.Fail(ex, $"Failed to destroy instance: {ex.Message}");
        }
    }

    // ==================== IProvisioningOperations Implementation ====================

    async Task<string> IProvisioningOperations.CreateInstanceAsync(
        InstanceProvisioningState state,
        CancellationToken cancellationToken)
    {
        // Rents the offer stored in the state, records the new instance id and SSH endpoint into
        // the state, and caches the instance for the later callbacks. It throws on malformed
        // ProviderSpecificData, on a missing template, or when the API returns no contract.
        _logger?.LogInformation("Creating Vast.ai instance for provisioning {ProvisioningId}", state.Id);

        // Extract Vast.ai-specific data from provisioning state
        var offerId = int.Parse(state.ProviderSpecificData["offer_id"]);
        var dockerImage = state.ProviderSpecificData["docker_image"];
        // double.Parse uses the current culture, as does the ToString that wrote disk_gb in
        // CreateInstanceAsync.
        var diskGb = double.Parse(state.ProviderSpecificData["disk_gb"]);

        // Get BrileVo template used to label the instance
        var template = await _templateService.GetTemplateAsync(state.TemplateId);
        // The template check comes before the accept call, so a missing template stops the
        // operation before anything is rented.
        if (template == null)
        {
            throw new InvalidOperationException($"Template not found: {state.TemplateId}");
        }

        // The environment carries BRILEVO_MACHINE_ACCOUNT only when a key is present.
        // ExtractMachineAccountFromEnv later reads it back from extra_env, which is how listed
        // instances regain their machine account. The label is the template id followed by the UTC
        // time as yyyyMMdd-HHmmss, and it becomes Instance.Name when the instance is converted.
        var createRequest = new CreateInstanceRequest
        {
            Client_id = "me",
            Image = dockerImage,
            Disk = diskGb,
            Env = state.MachineAccountPublicKey == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>
                {
                    ["BRILEVO_MACHINE_ACCOUNT"] = state.MachineAccountPublicKey
                },

            Runtype = "ssh_direc",
            Onstart = "", // Will be populated right before we need it after instantiation
            Label = $"{template.Id}-{DateTime.UtcNow:yyyyMMdd-HHmmss}"
        };

        // The offer id is used as the id of the offer being accepted; a successful call rents that
        // machine.
        var createResponse = await _vastClient.AcceptAskAsync(offerId, createRequest);

        // New_contract is the new instance's id. Zero or a negative value is treated as a failed
        // rental.
        if (createResponse.New_contract <= 0)
        {
            throw new InvalidOperationException("Vast.ai instantiation failed");
        }

        var instanceId = createResponse.New_contract.ToString();

        // InstanceId is set before the fetch so the state points at the rented instance even if
        // the fetch fails. If GetInstanceAsync returns null, no SSH details and no cache entry
        // exist yet; WaitForRunningAsync fills both later.
        state.InstanceId = instanceId;
        // This fetch uses the auth_error retry in GetInstanceAsync, which matters because it runs
        // right after creation.
        var instance = await GetInstanceAsync(instanceId);
        if (instance != null)
        {
            state.SshHost = instance.SshHost;
            state.SshPort = instance.SshPort ?? 22;

            // Set BrileVoTemplate and HostingProvider on the instance BEFORE caching it
            // This ensures StopInstanceAsync, DestroyInstanceAsync etc. have access to them
            instance.BrileVoTemplate = template;
            instance.HostingProvider = this;

            _logger?.LogDebug("Set BrileVoTemplate={TemplateName} and HostingProvider for instance {InstanceId}",
                template.Name, instanceId);

            // The key is the same string that later callbacks read from state.InstanceId.
            _provisioningInstances[instanceId] = instance;
        }

        _logger?.LogInformation("Vast.ai instance created with ID {InstanceId}", instanceId);
        return instanceId;
    }

    /// <summary>
    /// Only asks Vast.ai to move the instance to Running and throws if the response reports
    /// failure. It does not wait for the instance or touch the cache; WaitForRunningAsync does
    /// both.
    /// </summary>
    async Task IProvisioningOperations.StartExistingInstanceAsync(
        InstanceProvisioningState state,
        CancellationToken cancellationToken)
    {
        _logger?.LogInformation("Starting existing Vast.ai instance {InstanceId} for provisioning {ProvisioningId}",
            state.InstanceId, state.Id);

        if (!int.TryParse(state.InstanceId, out int vastAiInstanceId))
        {
            throw new InvalidOperationException($"Invalid Vast.ai instance ID: {state.InstanceId}");
        }

        var requestBody = new InstanceStateRequest { State = InstanceState.Running };
        var response = await _vastClient.SetInstanceStateAsync(vastAiInstanceId, requestBody);

        if (!response.Success)
        {
            throw new InvalidOperationException($"Failed to start Vast.ai instance {state.InstanceId}");
        }
    }

    /// <summary>
    /// Each call makes one check. It returns true once the instance is Running and has an SSH host,
    /// returns false while it is not ready, and throws when the instance reports Failed or cannot
    /// be fetched. The fresh conversion finds a template only by image id, so a template on the
    /// existing cache entry is copied over. The cache is always replaced with the fresh object, so
    /// later file operations use the current SSH host and port.
    /// </summary>
    async Task<bool> IProvisioningOperations.WaitForRunningAsync(
        InstanceProvisioningState state,
        CancellationToken cancellationToken)
    {
        // Get instance status
        var instance = await GetInstanceAsync(state.InstanceId);
        // A null result covers every failure inside GetInstanceAsync, including retries that ran
        // out. All of them surface here as "Instance not found".
        if (instance == null)
        {
            throw new InvalidOperationException("Instance not found");
        }

        // CRITICAL: Cache the FULL instance with all properties set
        if (_provisioningInstances.TryGetValue(state.InstanceId, out var existingInstance))
        {
            if (existingInstance.BrileVoTemplate != null)
            {
                instance.BrileVoTemplate = existingInstance.BrileVoTemplate;
            }
            instance.HostingProvider = this;
        }

        _provisioningInstances[state.InstanceId] = instance;

        // Both conditions are needed: an instance that reports Running before its SSH host is
        // assigned makes this call return false.
        if (instance.Status == InstanceStatus.Running && !string.IsNullOrEmpty(instance.SshHost))
        {
            state.SshHost = instance.SshHost;
            state.SshPort = instance.SshPort ?? 22;
            return true;
        }

        // Failed comes from ConvertInstanceStatus, for example when status_msg begins with
        // "error". Any other status, such as Creating, Stopping or Unknown, falls through to
        // false.
        if (instance.Status == InstanceStatus.Failed)
        {
            throw new InvalidOperationException($"Instance failed: {instance.StatusMessage}");
        }

        return false;  // Still waiting
    }

    /// <summary>
    /// Returns true whenever the API call does not throw. A response with Success false is only
    /// logged, because Vast.ai reports a key that is already attached that way. A non-numeric id
    /// throws ArgumentException.
    /// </summary>
    async Task<bool> IProvisioningOperations.AttachSshKeyAsync(
        InstanceProvisioningState state,
        string publicKey,
        CancellationToken cancellationToken)
    {
        if (!int.TryParse(state.InstanceId, out int vastAiInstanceId))
        {
            throw new ArgumentException($"Invalid Vast.ai instance ID: {state.InstanceId}");
        }

        _logger?.LogInformation("Attaching SSH key to Vast.ai instance {InstanceId}", state.InstanceId);

        // Vast.ai returns 200 with success: false and "ssh_key already set" if key already exists
        var sshResponse = await _vastClient.AttachSshKeyAsync(
            vastAiInstanceId,
            new AttachSshKeyRequest { Ssh_key = publicKey });

        // Check response - treat "already set" as success
        if (!sshResponse.Success)
        {
            _logger?.LogWarning("SSH key attachment returned: {Message}", sshResponse.Msg);
            // Continue anyway - key might already be attached
        }

        return true;
    }

    /// <summary>
    /// Needs a cache entry, which only creation, start or WaitForRunningAsync adds. Without one it
    /// returns false and nothing is written.
    /// </summary>
    async Task<bool> IProvisioningOperations.UploadFileAsync(
        InstanceProvisioningState state,
        string remotePath,
        byte[] content,
        CancellationToken cancellationToken)
    {
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return false;
        }

        return await _fileService.WriteFileBytesAsync(instance, remotePath, content);
    }

    /// <summary>
    /// Returns null when the instance is not cached; otherwise the read uses the Provisioning retry
    /// profile.
    /// </summary>
    async Task<string?> IProvisioningOperations.DownloadFileAsync(
        InstanceProvisioningState state,
        string remotePath,
        CancellationToken cancellationToken)
    {
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return null;
        }

        return await _fileService.ReadFileContentAsync(instance, remotePath, Models.Hosting.RetryProfile.Provisioning);
    }

    /// <summary>
    /// When the instance is not cached, it returns a failed tuple with "Instance not found" as the
    /// error text, and no command runs.
    /// </summary>
    async Task<(bool success, string output, string error)> IProvisioningOperations.ExecuteCommandAsync(
        InstanceProvisioningState state,
        string command,
        CancellationToken cancellationToken)
    {
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return (false, "", "Instance not found");
        }

        return await _fileService.ExecuteCommandAsync(instance, command, null, Models.Hosting.RetryProfile.Provisioning);
    }

    async Task<bool> IProvisioningOperations.CreateDirectoryAsync(
        InstanceProvisioningState state,
        string remotePath,
        CancellationToken cancellationToken)
    {
        if (!_provisioningInstances.TryGetValue(state.InstanceId, out var instance))
        {
            _logger?.LogWarning("Instance {InstanceId} not found in provisioning instances", state.InstanceId);
            return false;
        }

        // Quote the path so it is passed to the shell as a single literal argument
        var quotedPath = "'" + remotePath?.Replace("'", "'\\''") + "'";

        // Single quotes stop the shell from expanding anything in the path, and each embedded
        // quote becomes '\'' (close the quote, an escaped quote, reopen). For example, /data/it's
        // becomes '/data/it'\''s'. mkdir -p also creates missing parents and succeeds if the
        // directory already exists. Only the success flag is returned; the command's output is
        // discarded.
        var (success, _, _) = await _fileService.ExecuteCommandAsync(
            instance,
            $"mkdir -p {quotedPath}",
            null,
            Models.Hosting.RetryProfile.Provisioning);

        return success;
    }

    /// <summary>
    /// Returns null when nothing is cached for the state's instance id.
    /// </summary>
    Instance? IProvisioningOperations.GetInstance(InstanceProvisioningState state)
    {
        // Return cached Instance (set during creation/start)
        _provisioningInstances.TryGetValue(state.InstanceId, out var instance);
        return instance;
    }

    /// <summary>
    /// One field with key "apikey", the same key LoadCredentialStatusAsync reports under. Its
    /// pattern is the same regex that ValidateSettingsAsync checks.
    /// </summary>
    public override List<CredentialField> GetRequiredCredentials()
    {
        return new List<CredentialField>
        {
            new()
            {
                Key = "apikey",
                DisplayName = "Vast.ai API Key",
                Description = "Your Vast.ai API key from the console settings page",
                IsSecret = true,
                ValidationPattern = "^[a-f0-9]{32,}$",
                Placeholder = "Enter your 32+ character API key..."
            }
        };
    }

    /// <summary>
    /// Checks only the format of the key and makes no call to Vast.ai. A wrong settings type or an
    /// empty key produces an invalid result rather than an exception.
    /// </summary>
    public override async Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings)
    {
        try
        {
            // Convert to VastAiAppSettings
            if (settings is not VastAiAppSettings vastAiSettings)
            {
                return new CredentialValidationResult
                {
                    IsValid = false,
                    Message = "Invalid settings type"
                };
            }

            if (string.IsNullOrEmpty(vastAiSettings.ApiKey))
            {
                return new CredentialValidationResult
                {
                    IsValid = false,
                    Message = "API key is required"
                };
            }

            // The regex accepts only lowercase hex. For example, a 32-character key written in
            // uppercase hex fails, and so does a 31-character lowercase one.
            if (vastAiSettings.ApiKey.Length < 32 || !System.Text.RegularExpressions.Regex.IsMatch(vastAiSettings.ApiKey, "^[a-f0-9]{32,}$"))
            {
                return new CredentialValidationResult
                {
                    IsValid = false,
                    Message = "Invalid API key format (must be 32+ hex characters)"
                };
            }

            // Details uses collection-initializer syntax, which adds an entry to the dictionary
            // the result object already holds instead of assigning a new one.
            return new CredentialValidationResult
            {
                IsValid = true,
                Message = "API key validated successfully",
                Details = { ["provider"] = "Vast.ai" }
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to validate Vast.ai API key");
            return new CredentialValidationResult
            {
                IsValid = false,
                Message = $"Validation failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// A wrong settings type throws ArgumentException before the try block, so that case is not
    /// logged. A null Settings object stores nothing and raises no error. Other failures are logged
    /// and rethrown. The key's format is not checked here.
    /// </summary>
    public override async Task StoreSettingsAsync(IProviderAppSettings settings)
    {
        // Convert to VastAiAppSettings
        if (settings is not VastAiAppSettings vastAiSettings)
        {
            throw new ArgumentException("Invalid settings type", nameof(settings));
        }

        try
        {
            var appSettings = _appSettingsService.Settings;
            if (appSettings != null)
            {
                appSettings.SetProviderSettings(vastAiSettings);
                _logger?.LogInformation("Vast.ai API key stored in provider settings");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to store Vast.ai API key in provider settings");
            throw;
        }
    }

    /// <summary>
    /// Reports "Set", "Not set" or "Error loading" under "apikey" and never exposes the key itself.
    /// Missing app settings or missing Vast.ai settings both count as "Not set".
    /// </summary>
    public override Task<Dictionary<string, string>> LoadCredentialStatusAsync()
    {
        var status = new Dictionary<string, string>();

        try
        {
            var appSettings = _appSettingsService.Settings;
            var vastAiSettings = appSettings?.GetProviderSettings<VastAiAppSettings>();

            status["apikey"] = string.IsNullOrEmpty(vastAiSettings?.ApiKey) ? "Not set" : "Set";
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to load Vast.ai credential status from provider settings");
            status["apikey"] = "Error loading";
        }

        return Task.FromResult(status);
    }

    /// <summary>
    /// Swaps in a new settings object whose ApiKey is null, so any other values the old Vast.ai
    /// settings held are not carried over. A null Settings object makes this a no-op.
    /// </summary>
    public override Task ClearSettingsAsync()
    {
        try
        {
            var appSettings = _appSettingsService.Settings;
            if (appSettings != null)
            {
                // Replace the provider settings with ones that have no API key
                var existingSettings = new VastAiAppSettings { ApiKey = null };
                appSettings.SetProviderSettings(existingSettings);
                _logger?.LogInformation("Vast.ai settings cleared from provider settings");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to clear Vast.ai settings from provider settings");
            throw;
        }
        return Task.CompletedTask;
    }

    // Conversion methods
    Offer ConvertFromVastAiOffer(VastOffer vastAiOffer)
    {
        // gpu_ram and gpu_total_ram are read from AdditionalProperties, and a missing value
        // becomes 0. Integer division truncates: gpu_ram 24576 gives 24, and cpu_ram 65536.0 gives
        // 64. IsCompatible is true only for an offer that is rentable and not rented. Metadata
        // keeps the original offer object under "vast_ai_offer".
        return new Offer
        {
            Id = vastAiOffer.Id.ToString(),
            Provider = this,
            GpuModel = vastAiOffer.Gpu_name ?? "Unknown",
            GpuMemoryGB = StringObjectHoldingInt(GetDictValue(vastAiOffer.AdditionalProperties, "gpu_ram")) / 1024,
            GpuTotalRamGB = StringObjectHoldingInt(GetDictValue(vastAiOffer.AdditionalProperties, "gpu_total_ram")) / 1024,
            NumGpus = vastAiOffer.Num_gpus,
            MemoryGB = (int)(vastAiOffer.Cpu_ram / 1024.0), // Convert MB to GB
            VCpuCount = (int)vastAiOffer.Cpu_cores_effective,
            StorageGB = (int)vastAiOffer.Disk_space,
            HourlyRate = (decimal)vastAiOffer.Dph_total,
            Location = vastAiOffer.Geolocation?.ToString() ?? "Unknown",
            ReliabilityScore = Convert.ToSingle(vastAiOffer.Reliability2),
            ComputeCapability = vastAiOffer.Compute_cap,
            CudaMaxGood = vastAiOffer.Cuda_max_good, // Float value
            DriverVersion = vastAiOffer.Driver_version ?? string.Empty,
            IsCompatible = vastAiOffer.Rentable && !vastAiOffer.Rented,
            Metadata = new Dictionary<string, object>
            {
                ["vast_ai_id"] = vastAiOffer.Id,
                ["vast_ai_offer"] = vastAiOffer // Clean object reference instead of JSON string
            },
            RawDetails = BuildRawDetails(vastAiOffer)
        };
    }

    /// <summary>
    /// When no template is passed in, it looks one up by image id and falls back to
    /// UnknownBrileVoTemplate.Instance. CreatedAt reads start_date as Unix seconds, so a missing
    /// value gives the Unix epoch; DateTimeOffset.DateTime returns that as an Unspecified-kind
    /// DateTime. HourlyRate and StorageGB are filled only when the stored value is a double,
    /// otherwise 0. GpuMemoryGB is gpu_totalram divided by 1024. MachineAccountPublicKey is
    /// recovered from extra_env.
    /// </summary>
    async Task<Instance> ConvertFromVastAiInstanceAsync(CaldaDex.Services.Hosts.Vast.Client.Instance instance, Models.Templates.BrileVoTemplate? template = null)
    {
        // Use provided template or match image name
        string imageProperty = instance.Image_uuid;
        if (template == null && !string.IsNullOrEmpty(imageProperty))
        {
            template = await _templateService.GetTemplateByImageIdAsync(imageProperty);
        }

        var deployment = new Instance
        {
            Id = instance.Id.ToString(),
            Name = instance.Label ?? $"Instance-{instance.Id}",
            BrileVoTemplate = template ?? Models.Templates.UnknownBrileVoTemplate.Instance,
            CreatedAt = DateTimeOffset.FromUnixTimeSeconds(StringObjectHoldingInt(GetDictValue(instance.AdditionalProperties, "start_date"))).DateTime,

            // Hardware specifications
            GpuMemoryGB = StringObjectHoldingInt(GetDictValue(instance.AdditionalProperties, "gpu_totalram")) / 1024,
            GpuModel = instance.Gpu_arch,
            HourlyRate = (decimal?)(GetDictValue(instance.AdditionalProperties, "dph_total") as double?) ?? 0,
            Status = ConvertInstanceStatus(instance.Actual_status, instance.Intended_status, instance.Cur_state, instance.Status_msg),
            Location = GetDictValue(instance.AdditionalProperties, "geolocation") as string ?? "",
            MemoryGB = (int)(instance.Mem_limit ?? 0),
            HostingProvider = this,
            SshHost = instance.Ssh_host,
            SshPort = instance.Ssh_port,
            StorageGB = (GetDictValue(instance.AdditionalProperties, "disk_space") as double?) ?? 0,

            // Instance-specific properties
            SshIndex = instance.Ssh_idx,
            PublicIpAddress = instance.Public_ipaddr,
            LocalIpAddresses = instance.Local_ipaddrs,
            DirectPortStart = instance.Direct_port_start,
            DirectPortEnd = instance.Direct_port_end,
            MachineDirSshPort = instance.Machine_dir_ssh_port,

            // Runtime status and state
            ActualStatus = instance.Actual_status,
            IntendedStatus = instance.Intended_status,
            CurrentState = instance.Cur_state,
            NextState = instance.Next_state,
            StatusMessage = instance.Status_msg,

            // Template and image information
            TemplateId = instance.Template_id,
            TemplateHashId = instance.Template_hash_id,
            ImageUuid = instance.Image_uuid,
            ImageArgs = instance.Image_args?.ToList() ?? new List<string>(),
            ImageRunType = instance.Image_runtype,
            OnStartScript = instance.Onstart,
            JupyterToken = instance.Jupyter_token,

            // Performance metrics
            GpuUtilization = instance.Gpu_util,
            GpuArchitecture = instance.Gpu_arch,
            GpuTemperature = instance.Gpu_temp,
            CudaMaxGood = instance.Cuda_max_good,
            DriverVersion = instance.Driver_version,
            DiskUtilization = instance.Disk_util,
            DiskUsage = instance.Disk_usage,
            CpuUtilization = instance.Cpu_util,
            MemoryUsageMB = instance.Mem_usage,
            MemoryLimitMB = instance.Mem_limit,
            VirtualMemoryUsageMB = instance.Vmem_usage,
            UptimeMinutes = instance.Uptime_mins,

            // Port mappings
            PortMappings = ConvertPortMappings(instance.Ports),

            // Machine account from env vars
            MachineAccountPublicKey = ExtractMachineAccountFromEnv(instance.Extra_env),

            // Original Vast.ai instance reference for advanced operations
            Metadata = new Dictionary<string, object> { ["vast_ai_instance"] = instance }
        };

        return deployment;
    }

    /// <summary>
    /// All inputs are lowercased first, then checked in a fixed order. An intended destroyed or
    /// terminated wins over everything else. Next come failure signs in actual_status, cur_state or
    /// status_msg. Then specific actual_status values are handled. Last, cur_state is used as a
    /// fallback.
    /// </summary>
    private static InstanceStatus ConvertInstanceStatus(string? actualStatus, string? intendedStatus, string? curState, string? statusMessage = null)
    {
        var actual = actualStatus?.ToLowerInvariant();
        var intended = intendedStatus?.ToLowerInvariant();
        var state = curState?.ToLowerInvariant();
        var statusMsg = statusMessage?.ToLowerInvariant() ?? string.Empty;

        // Check for terminated/destroyed status first
        if (intended is "destroyed" or "terminated")
            return InstanceStatus.Terminated;

        // Check for failed status from multiple sources (covers crash/error after running):
        // Vast.ai has two sources for runtime failures:
        //   1. actual_status = "error"/"failed"/"crashed" (container level)
        //   2. status_msg contains failure diagnostics from the host (e.g. image pull failure)
        // Also catch cases where the instance crashed after successfully running
        // (cur_state would be "stopped" instead of "Running" and actual_status would be an error state)
        var instanceFailed = (actual != null && IsFailureDiagnostic(actual))
            || (state != null && IsFailureDiagnostic(state))
            || IsFailureDiagnostic(statusMsg);

        // A failure sign overrides a running container. For example, actual "running" with
        // status_msg "Error pulling image" lowercases to "error pulling image", which starts with
        // "error", so the result is Failed.
        if (instanceFailed)
            return InstanceStatus.Failed;

        // Handle specific actual statuses
        if (actual == "running")
        {
            // Instance is running but admin stopped it (intended status)
            if (intended == "stopped")
                return InstanceStatus.Stopping;

            // Example: actual "running" with intended "stopped" gives Stopping; with intended
            // "running" or null it gives Running.
            return InstanceStatus.Running;
        }

        // Example: actual "exited" with intended "stopped", or with cur_state "stopped", gives
        // Stopped; exited with any other intended status and state gives Failed.
        if (actual == "exited")
        {
            // Instance exited - check if it was stopped or failed
            if (intended == "stopped" || state == "stopped")
                return InstanceStatus.Stopped;

            return InstanceStatus.Failed;
        }

        if (actual == "created")
            return InstanceStatus.Creating;

        // An offline host is reported as Failed, not as Unknown.
        if (actual == "offline")
            return InstanceStatus.Failed;

        // Fallback to current state if actual_status isn't conclusive
        return state switch
        {
            "running" => InstanceStatus.Running,
            "stopped" => InstanceStatus.Stopped,
            "creating" => InstanceStatus.Creating,
            _ => InstanceStatus.Unknown
        };
    }

    /// <summary>
    /// Accepts the boxed forms a JSON value may take. For example, 24576 gives 24576, 24576.9 gives
    /// 24576 (truncated), "512" gives 512, and "12.5", null or any other type gives 0.
    /// </summary>
    private static int StringObjectHoldingInt(object? intObject)
    {
        return intObject switch
        {
            null => 0,
            int intValue => intValue,
            long longValue => (int)longValue,
            double doubleValue => (int)doubleValue, // Round down float to int
            string intString when int.TryParse(intString, out var result) => result,
            _ => 0
        };
    }

    /// <summary>
    /// Returns null both when the dictionary itself is null and when the key is missing.
    /// </summary>
    private static object? GetDictValue(IDictionary<string, object>? dict, string key)
        => dict?.TryGetValue(key, out var val) == true ? val : null;

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so callers lowercase first. Examples:
    /// "failed_to_pull" and "errored" match through the prefixes, "container crashloop" matches
    /// through "crash", and "stopped" or an empty string do not match.
    /// </summary>
    internal static bool IsFailureDiagnostic(string s) =>
        s == "error"
        || s == "errored"
        || s == "crashed"
        || s == "failed"
        || s.StartsWith("error", StringComparison.Ordinal)
        || s.StartsWith("failed", StringComparison.Ordinal)
        || s.Contains("crash", StringComparison.Ordinal);

    /// <summary>
    /// Converts a NVIDIA-style SM capability string (e.g. "sm_89") to the Vast.ai integer compute_cap format.
    /// Format: MAJOR * 10 + PATCH (e.g. 8.9 → 890, 8.0 → 800).
    /// Returns null if the input is null, empty, or can't be parsed.
    /// </summary>
    private static int? ParseSmCapToVastInt(string? smCap)
    {
        // Null, empty or whitespace-only input returns null, which leaves that compute-capability
        // bound out of the query.
        if (string.IsNullOrWhiteSpace(smCap)) return null;

        var trimmed = smCap.Trim();
        // The prefix is optional and matched without regard to case, so "89", "sm_89" and "SM_89"
        // all give 890, and "120" gives 1200. A dotted or suffixed value such as "8.9" or "sm_90a"
        // fails int parsing and returns null, so that bound is silently dropped.
        if (trimmed.StartsWith("sm_", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed.Substring(3); // strip leading "sm_"

        // trimmed is now e.g. "89" or "120"
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int raw))
            return null;

        // "89" → 89 * 10 = 890
        return raw * 10;
    }

    /// <summary>
    /// Builds the raw details dictionary from the Vast.ai offer with specific fields
    /// that have been missing from the offer card display
    /// </summary>
    private static Dictionary<string, string> BuildRawDetails(VastOffer offer)
    {
        // Fixed fields are written first with units and formatting. Any extra API field is then
        // added under a humanized name, unless that name is already used.
        var details = new Dictionary<string, string>();

        // Style primary identifiers at the top level
        details["Id"] = offer.Id.ToString();
        details["Gpu Name"] = offer.Gpu_name ?? "-";
        details["Num Gpus"] = offer.Num_gpus.ToString();
        details["Cuda Max Good"] = offer.Cuda_max_good.ToString("F1");
        details["Pcie Bw"] = $"{offer.Pcie_bw:F1} GB/s";
        details["Cpu Cores Effective"] = offer.Cpu_cores_effective.ToString("F1");
        details["Cpu Ram"] = $"{offer.Cpu_ram:F0} MB";
        details["Disk Space"] = $"{offer.Disk_space:F0} GB";
        details["Dph Total"] = $"${offer.Dph_total:F4}/hr";
        details["Dlperf"] = offer.Dlperf.ToString("F2");
        details["Dlperf Per Dphtotal"] = offer.Dlperf_per_dphtotal.ToString("F2");
        details["Inet Up"] = $"{offer.Inet_up:F1} Mbps";
        details["Inet Down"] = $"{offer.Inet_down:F1} Mbps";
        // The P1 format multiplies by 100 and shows one decimal with the current culture's percent
        // sign; for example, 0.987 shows as 98.7 with a percent sign.
        details["Reliability"] = $"{offer.Reliability2:P1}";
        details["Verified"] = offer.Verified ? "Yes" : "No";
        details["Rentable"] = offer.Rentable ? "Yes" : "No";
        details["Rented"] = offer.Rented ? "Yes" : "No";
        details["Machine Id"] = offer.Machine_id.ToString();
        details["Geolocation"] = offer.Geolocation ?? "-";
        details["Direct Port Count"] = offer.Direct_port_count.ToString();
        details["Max Bid"] = $"${offer.Max_bid:F4}";
        details["Min Bid"] = $"${offer.Min_bid:F4}";

        // Core detail code for filtering and compatibility
        details["Bw Nvlink"] = $"{offer.Bw_nvlink:F1} GB/s";
        details["Compute Cap"] = offer.Compute_cap.ToString();
        details["Cpu Arch"] = offer.Cpu_arch ?? "-";
        details["Gpu Arch"] = offer.Gpu_arch ?? "-";
        details["Driver Version"] = offer.Driver_version ?? "-";
        details["Ubuntu Version"] = offer.Ubuntu_version ?? "-";

        // Anything not `rendered at the top` will be rendered here
        if (offer.AdditionalProperties != null)
        {
            foreach (var prop in offer.AdditionalProperties)
            {
                var humanizedKey = HumanizeKey(prop.Key);
                // Example: "gpu_ram" becomes "Gpu Ram" and is added, while "dph_total" becomes
                // "Dph Total", which is already present, so the formatted value above is kept.
                if (details.ContainsKey(humanizedKey)) continue; //already rendered above
                details[humanizedKey] = FormatRawValue(prop.Value);
            }
        }

        return details;
    }

    /// <summary>
    /// Converts snake_case keys to Title Case display keys
    /// </summary>
    private static string HumanizeKey(string key)
    {
        // Empty parts from doubled or edge underscores are dropped, and only the first letter of
        // each word is raised. For example, "inet_up_cost" becomes "Inet Up Cost", and "_cpu__ram"
        // becomes "Cpu Ram".
        var words = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            if (words[i].Length > 0)
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i][1..];
        }
        return string.Join(' ', words);
    }

    /// <summary>
    /// Formats raw values for display
    /// </summary>
    private static string FormatRawValue(object? value)
    {
        // Floating values use up to six significant digits; for example, 0.123456789 becomes
        // "0.123457". Other non-null values use ToString, and a blank result shows as "-".
        if (value == null) return "-";
        if (value is bool boolVal) return boolVal ? "Yes" : "No";
        if (value is double dblVal) return dblVal.ToString("G6");
        if (value is float fltVal) return fltVal.ToString("G6");
        if (value is long longVal) return longVal.ToString();
        if (value is int intVal) return intVal.ToString();

        var str = value.ToString();
        return string.IsNullOrWhiteSpace(str) ? "-" : str;
    }

    private Dictionary<string, List<PortMapping>> ConvertPortMappings(IDictionary<string, ICollection<VastPortBinding>>? ports)
    {
        var portMappings = new Dictionary<string, List<PortMapping>>();

        if (ports == null)
            return portMappings;

        foreach (var portEntry in ports)
        {
            if (portEntry.Value == null)
                continue;

            var mappings = new List<PortMapping>();

            foreach (var mapping in portEntry.Value)
            {
                mappings.Add(new PortMapping
                {
                    HostIp = mapping.HostIp ?? "0.0.0.0",
                    HostPort = mapping.HostPort?.ToString() ?? "0"
                });
            }

            portMappings[portEntry.Key] = mappings;
        }

        return portMappings;
    }

    /// <summary>
    /// Extract machine account public key from extra_env string array
    /// </summary>
    private string? ExtractMachineAccountFromEnv(object? extraEnv)
    {
        // Reads BRILEVO_MACHINE_ACCOUNT, the variable set at creation, from whatever shape
        // extra_env arrives in: a dictionary of objects, a dictionary of strings, or text holding
        // a JSON array of pairs or a JSON object. Any other shape, an absent key or a parse
        // failure gives null.
        if (extraEnv == null) return null;

        try
        {
            // Handle different possible formats from Vast.ai API

            // Format 1: Dictionary<string, object>
            if (extraEnv is IDictionary<string, object> dict)
            {
                return dict.TryGetValue("BRILEVO_MACHINE_ACCOUNT", out var value)
                    ? value?.ToString()
                    : null;
            }

            // Format 1b: Dictionary<string, string>
            if (extraEnv is IDictionary<string, string> dictString)
            {
                return dictString.TryGetValue("BRILEVO_MACHINE_ACCOUNT", out var value)
                    ? value
                    : null;
            }

            // Format 2: JSON string
            var json = extraEnv.ToString();
            if (!string.IsNullOrEmpty(json))
            {
                // Handle "[["BRILEVO_MACHINE_ACCOUNT","key"]]" format
                if (json.StartsWith("["))
                {
                    // The array form is a list of [name, value] pairs. The first pair of exactly
                    // two elements whose name matches wins, and pairs of any other length are
                    // skipped.
                    var envPairs = System.Text.Json.JsonSerializer.Deserialize<string[][]>(json);
                    if (envPairs != null)
                    {
                        foreach (var pair in envPairs)
                        {
                            if (pair.Length == 2 && pair[0] == "BRILEVO_MACHINE_ACCOUNT")
                            {
                                return pair[1];
                            }
                        }
                    }
                }
                // Handle {"BRILEVO_MACHINE_ACCOUNT":"key"} format
                else if (json.StartsWith("{"))
                {
                    // This form is read as string-to-string only, so a JSON object with a
                    // non-string value makes deserialization throw. The handler below catches that
                    // and the method returns null.
                    var jsonDict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    return jsonDict?.TryGetValue("BRILEVO_MACHINE_ACCOUNT", out var value) == true ? value : null;
                }
            }
        }
        catch (Exception ex)
        {
            // The failure is only logged, and control falls through to the final null return.
            _logger?.LogWarning(ex, "Failed to extract machine account from Extra_env");
        }

        return null;
    }
}
