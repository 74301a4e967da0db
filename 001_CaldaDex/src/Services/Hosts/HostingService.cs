/*
 * Keeps one shared in-memory list of hosted instances in step with a set of hosting providers. It
 * also routes lifecycle and configuration work to the provider attached to each instance or offer.
 * RefreshInstancesAsync pulls every provider's listing and tallies which machine accounts the
 * wallet holds. It then removes, merges and adds entries in that order, raising InstancesChanged
 * for each change, and finally caches each instance's configuration. Deploy, destroy, start and
 * stop hand work to a provider, track the returned status task, and then adjust the shared list or
 * the instance status. Configuration methods read and write the instance's appsettings file
 * through the provider's file service, keeping one backup copy for restore, while offer search
 * pools, sorts and trims every provider's offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Status;
using CaldaDex.Models.Account;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Templates;
using CaldaDex.Models.Configuration;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Tasks;

namespace CaldaDex.Services.Hosts
{
    /// <summary>
    /// Orchestrates hosting operations across multiple provider implementations.
    /// Aggregates offers from all enabled hosting providers and delegates operations to the appropriate provider.
    /// </summary>
    public class HostingService : IHostingService
    {
        /// <summary>
        /// Refresh and search query every provider in turn; per-instance operations instead use the
        /// provider attached to the instance or offer.
        /// </summary>
        private readonly IEnumerable<IHostingProvider> _providers;
        private readonly ILogger<HostingService> _logger;
        private readonly IBrileVoService _brileVoService;
        private readonly IWalletService _walletService;
        /// <summary>
        /// Nullable because the constructor stores it without a null check, so every use goes
        /// through ?. and status messages are skipped when it is absent.
        /// </summary>
        private readonly IStatusService? _statusService;
        private readonly IBrileVoTemplateService? _templateService;

        // Managed collection of instances with stable references
        private readonly List<Instance> _managedInstances = new();

        /// <summary>
        /// A read-only view over the live list, not a copy, so readers see later adds and removals.
        /// Entries keep their identity across refreshes because fresh data is merged into them.
        /// </summary>
        public IReadOnlyList<Instance> Instances => _managedInstances.AsReadOnly();

        /// <summary>
        /// Raised once per added, removed or updated instance, synchronously on the thread making
        /// the change, after the list has been modified.
        /// </summary>
        public event EventHandler<InstancesChangedEventArgs>? InstancesChanged;
        /// <summary>
        /// 0 when idle and 1 while a refresh runs; it is an int so that Interlocked can test and
        /// set it atomically.
        /// </summary>
        private int _isRefreshing = 0;
        public HostingService(
            IBrileVoService brileVoService,
            IWalletService walletService,
            IEnumerable<IHostingProvider> providers,
            ISecureStorage secureStorage,
            IStatusService statusService,
            ILogger<HostingService> logger)
        {
            _providers = providers ?? throw new ArgumentNullException(nameof(providers));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _brileVoService = brileVoService ?? throw new ArgumentNullException(nameof(brileVoService));
            _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
            _statusService = statusService;

            // The template service is the first provider that also implements
            // IBrileVoTemplateService, or null when none does.
            _templateService = providers?.OfType<IBrileVoTemplateService>().FirstOrDefault();
        }

        /// <summary>
        /// A call made while another refresh is running returns at once without waiting, so its
        /// caller may see data from the earlier run. Every failure, caller cancellation included,
        /// is logged and swallowed, so this method does not throw.
        /// </summary>
        public async Task RefreshInstancesAsync(CancellationToken cancellationToken = default)
        {
            // Simple reentrancy guard - ignore if already running
            if (Interlocked.CompareExchange(ref _isRefreshing, 1, 0) != 0)
            {
                _logger.LogDebug("RefreshInstancesAsync already running, skipping");
                return;
            }

            try
            {
                _logger.LogInformation("Refreshing instances from all providers");

                // 1. Get fresh data from all providers
                var allFreshInstances = new List<Instance>();
                var providersToQuery = _providers;
                foreach (var deploymentProvider in providersToQuery)
                {
                    try
                    {
                        // Listings are awaited one provider after another, so total time is the
                        // sum of all provider calls.
                        var instances = await deploymentProvider.ListInstancesAsync(cancellationToken);
                        allFreshInstances.AddRange(instances);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
                    {
                        // The filter lets a cancellation from the caller's token escape the loop.
                        // Any other failure, including a cancellation from another source, is
                        // logged, and that provider's instances are absent from this run.
                        _logger.LogWarning(ex, "Failed to list instances from provider {Provider}", deploymentProvider.ProviderType);
                    }
                }
                // Providers turn a cancelled listing into an empty list, so a cancelled refresh stops
                // here before step 3 drops their instances.
                cancellationToken.ThrowIfCancellationRequested();

                // Update status bar with discovery summary
                _statusService?.SetStatus("Checking machine accounts...", StatusType.Info, autoReset: false);

                // Check how many instances have machine accounts in wallet
                int accountsInWallet = 0;
                int accountsNotInWallet = 0;
                int noAccountInfo = 0;

                // In this counting pass, each instance with a public key is looked up in the
                // wallet, and a null key pair means the wallet lacks it. The pass only feeds logs
                // and the status bar and changes no instance.
                foreach (var instance in allFreshInstances)
                {
                    if (!string.IsNullOrEmpty(instance.MachineAccountPublicKey))
                    {
                        var keyPair = await _walletService.GetKeyPairAsync(instance.MachineAccountPublicKey);
                        if (keyPair != null)
                        {
                            accountsInWallet++;
                            _logger.LogDebug("Instance {Id} has machine account {Account} in wallet",
                                instance.Id, instance.MachineAccountPublicKey[..8] + "...");
                        }
                        else
                        {
                            accountsNotInWallet++;
                            _logger.LogWarning("Instance {Id} has machine account {Account} NOT in wallet (cross-machine scenario)",
                                instance.Id, instance.MachineAccountPublicKey[..8] + "...");
                        }
                    }
                    else
                    {
                        noAccountInfo++;
                        _logger.LogWarning("Instance {Id} has no machine account information", instance.Id);
                    }
                }

                // With zero instances, the per-category message is replaced by a plain info
                // message.
                if (allFreshInstances.Count > 0)
                {
                    _logger.LogInformation("Discovery complete: {Total} instance(s) found - {InWallet} with known accounts, {NotInWallet} with unknown accounts, {NoInfo} without account info",
                        allFreshInstances.Count, accountsInWallet, accountsNotInWallet, noAccountInfo);

                    // Determine status message and type based on discovery results
                    var statusParts = new List<string>();
                    if (accountsInWallet > 0) statusParts.Add($"{accountsInWallet} with known account(s)");
                    if (accountsNotInWallet > 0) statusParts.Add($"{accountsNotInWallet} with unknown account(s)");
                    if (noAccountInfo > 0) statusParts.Add($"{noAccountInfo} without account info");

                    var statusMessage = $"Found {allFreshInstances.Count} instance(s): {string.Join(", ", statusParts)}";
                    // The result is Warning whenever any instance lacks a known account. For
                    // example, 3 instances with 2 known and 1 without info give "Found 3
                    // instance(s): 2 with known account(s), 1 without account info" as a Warning.
                    // Three known accounts give a Success message with a single part.
                    var statusType = (accountsNotInWallet > 0 || noAccountInfo > 0) ? StatusType.Warning : StatusType.Success;

                    _statusService?.SetStatus(statusMessage, statusType, autoReset: false);
                }
                else
                {
                    _statusService?.SetStatus("No instances found", StatusType.Info, autoReset: false);
                }

                // 2. Create lookup dictionaries for efficient comparison
                var existingById = _managedInstances.ToDictionary(i => i.Id);
                // ToDictionary throws on a repeated Id. Two fresh entries sharing an Id, for
                // instance from two providers, send the refresh to the outer catch before the
                // managed list changes.
                var freshById = allFreshInstances.ToDictionary(i => i.Id);

                // 3. Remove instances that are no longer returned by providers
                var toRemove = _managedInstances.Where(existing => !freshById.ContainsKey(existing.Id)).ToList();
                // Removal runs first. A provider whose listing failed contributes nothing, so its
                // instances are removed here and return as new objects on a later successful
                // refresh.
                foreach (var instance in toRemove)
                {
                    _managedInstances.Remove(instance);
                    _logger.LogInformation("Removed instance {InstanceId} from managed collection", instance.Id);
                    InstancesChanged?.Invoke(this, new InstancesChangedEventArgs(InstanceChangeType.Removed, instance));
                }

                // 4. Merge fresh data into existing instances
                foreach (var existing in _managedInstances.ToList()) // ToList to avoid modification during enumeration
                {
                    // Every surviving instance gets an Updated event whether or not MergeFrom
                    // changed anything. Updating the existing object in place keeps references
                    // held by listeners valid.
                    if (freshById.TryGetValue(existing.Id, out var freshData))
                    {
                        // Merge fresh data into existing instance
                        existing.MergeFrom(freshData);

                        // Fire update event
                        InstancesChanged?.Invoke(this, new InstancesChangedEventArgs(InstanceChangeType.Updated, existing));
                    }

                    freshData = null;
                }

                // 5. Add new instances that don't exist in our managed collection
                var toAdd = allFreshInstances.Where(fresh => !existingById.ContainsKey(fresh.Id)).ToList();
                // existingById was captured before removal, which still works here because every
                // fresh Id found in it survived step 3. Only Ids never seen before become entries,
                // and the fresh objects themselves are stored.
                foreach (var newInstance in toAdd)
                {
                    _managedInstances.Add(newInstance);
                    _logger.LogInformation("Added new instance {InstanceId} to managed collection", newInstance.Id);
                    InstancesChanged?.Invoke(this, new InstancesChangedEventArgs(InstanceChangeType.Added, newInstance));
                }

                // 6. Population of cached configs
                foreach (var instance in _managedInstances.ToList())
                {
                    // Configurations are read one instance at a time.
                    // GetInstanceConfigurationAsync returns null instead of throwing, so an
                    // unreachable instance leaves a null cache without stopping the loop.
                    instance.CachedConfiguration = await this.GetInstanceConfigurationAsync(instance);
                }

                // The updated count is derived, not counted. After step 5 the list holds survivors
                // plus additions, so 5 managed instances with 2 added logs 3 updated.
                _logger.LogInformation("Instance refresh complete: {Total} managed instances ({Added} added, {Removed} removed, {Updated} updated)",
                    _managedInstances.Count, toAdd.Count, toRemove.Count, _managedInstances.Count - toAdd.Count);
            }
            catch (Exception ex)
            {
                // Reached on caller cancellation and on any unexpected failure; the managed list
                // keeps whatever changes earlier steps already made.
                _logger.LogError(ex, "Failed to refresh instances");
            }
            finally
            {
                // Cleared in finally so that a failed or cancelled run does not leave every later
                // refresh skipped.
                Interlocked.Exchange(ref _isRefreshing, 0);
            }
        }

        /// <summary>
        /// Always returns a StatusTask rather than throwing, and argument problems come back as an
        /// already failed task. Only the machine account's public key reaches the provider.
        /// </summary>
        public StatusTask<Instance> DeployBrileVoTemplateAsync(
            BrileVoTemplate template,
            Offer offer,
            AccountInfo? machineAccount = null)
        {
            _logger.LogInformation(
                "Starting deployment of template {TemplateId} to {Provider} offer {OfferId} with machine account {MachineAccount}",
                template.Id, offer.Provider, offer.Id, machineAccount?.PublicKey ?? "none");

            // Find the appropriate provider
            var provider = offer.Provider;
            // The offer carries its own provider; a null provider yields a failed task named after
            // the template, and no provider is called.
            if (provider == null)
            {
                _logger.LogError("No provider available for offer {OfferId}", offer.Id);
                var failedTask = new StatusTask<Instance>($"Deploy {template.Name}");
                failedTask.Fail(new InvalidOperationException("No provider available for offer"), "No provider available");
                return failedTask;
            }

            // Validate that we have a funded machine account with secret key
            if (machineAccount == null || !machineAccount.HasSecretKey)
            {
                // A null account and an account without a secret key are rejected alike, before
                // any provider call.
                _logger.LogError("Cannot deploy without a funded machine account with secret key");
                var failedTask = new StatusTask<Instance>($"Deploy {template.Name}");
                failedTask.Fail(
                    new InvalidOperationException("A funded machine account with secret key is required for deployment."),
                    "No funded machine account selected");
                return failedTask;
            }

            // Use machine account's public key for resource registration
            // Note: We store the PUBLIC key for registry purposes, but use the SECRET key separately for signing
            var machineAccountPublicKey = machineAccount.PublicKey;

            // The provider creates and drives this task; this class only watches it for
            // completion.
            var provisionTask = provider.CreateInstanceAsync(offer, template, machineAccountPublicKey);

            // Subscribe to status updates to handle instance creation when task completes
            SubscribeToInstanceCreation(provisionTask);

            _logger.LogInformation(
                "Created provisioning task {TaskId} for template {TemplateId}",
                provisionTask.Id, template.Id);

            return provisionTask;
        }

        /// <summary>
        /// Hooks the task so that a completed provisioning adds its result to the managed list. The
        /// handler stays attached and acts only on a State change to Completed with a non-null
        /// result.
        /// </summary>
        private void SubscribeToInstanceCreation(StatusTask<Instance> provisionTask)
        {
            provisionTask.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(provisionTask.State) && provisionTask.State == StatusTaskState.Completed)
                {
                    var instance = provisionTask.Result;
                    if (instance != null)
                    {
                        // Add new instance to managed collection
                        if (!_managedInstances.Any(i => i.Id == instance.Id))
                        {
                            // The Id check guards against a second entry when a refresh has
                            // already listed the new instance before the task reported completion.
                            _managedInstances.Add(instance);
                            _logger.LogInformation("Added newly provisioned instance {InstanceId} to managed collection", instance.Id);
                            InstancesChanged?.Invoke(this, new InstancesChangedEventArgs(InstanceChangeType.Added, instance));
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Returns false instead of throwing on every failure. A missing provider is raised as an
        /// exception only so that it reaches the catch below.
        /// </summary>
        public async Task<bool> DestroyInstanceAsync(Instance instance)
        {
            try
            {
                _logger.LogInformation(
                    "Terminating deployment: Instance={Id}",
                    instance.Id);

                // Find the appropriate provider
                var deploymentProvider = instance.HostingProvider;
                if (deploymentProvider == null)
                {
                    throw new InvalidOperationException($"No provider found for instance {instance.Id}");
                }

                var destroyTask = deploymentProvider.DestroyInstanceAsync(instance);
                _statusService?.Track(destroyTask);
                // The instance leaves the managed list only on a true result; a false result keeps
                // it listed and is reported as a failed termination.
                var success = await destroyTask;

                if (success)
                {
                    // Remove instance from managed collection
                    _managedInstances.Remove(instance);
                    _logger.LogInformation("Removed destroyed instance {InstanceId} from managed collection", instance.Id);
                    InstancesChanged?.Invoke(this, new InstancesChangedEventArgs(InstanceChangeType.Removed, instance));
                }

                _logger.LogInformation(
                    "Instance termination {Result}: Instance={InstanceId}",
                    success ? "succeeded" : "failed",
                    instance.Id);

                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to terminate deployment {InstanceId}", instance.Id);
                return false;
            }
        }

        /// <summary>
        /// Chooses a signing key before asking the provider to start. It uses the wallet's secret
        /// seed for the instance's machine account when found, and otherwise a freshly generated
        /// key. The public key is passed on unchanged, even when null or empty.
        /// </summary>
        public async Task<bool> StartInstanceAsync(Instance instance)
        {
            try
            {
                _logger.LogInformation("Starting instance: {InstanceId}", instance.Id);

                var deploymentProvider = instance.HostingProvider;
                if (deploymentProvider == null)
                {
                    _logger.LogError("No provider found for instance {InstanceId}", instance.Id);
                    return false;
                }

                // Look up the machine account to get its signing key
                string signingKey;
                var machineAccountPubKey = instance.MachineAccountPublicKey;

                if (!string.IsNullOrEmpty(machineAccountPubKey))
                {
                    // Try to get the machine account from the wallet
                    var keyPair = await _walletService.GetKeyPairAsync(machineAccountPubKey);
                    if (keyPair != null)
                    {
                        signingKey = keyPair.SecretSeed;
                        _logger.LogInformation("Using machine account {account} for instance {id} restart",
                            machineAccountPubKey[..8] + "...", instance.Id);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Machine account {account} not found in wallet for instance {id}, generating random key (degraded mode)",
                            machineAccountPubKey[..8] + "...", instance.Id);
                        // The start still proceeds in this degraded mode, but with a key unrelated
                        // to the recorded machine account.
                        var randomKey = await _brileVoService.GenerateSigningKeyPairAsync();
                        signingKey = randomKey.PrivateKey;
                    }
                }
                else
                {
                    // No machine account associated with this instance
                    _logger.LogWarning(
                        "No machine account for instance {id}, generating random key",
                        instance.Id);
                    var keyPair = await _brileVoService.GenerateSigningKeyPairAsync();
                    signingKey = keyPair.PrivateKey;
                }

                // Create and track the status task for this operation
                var statusTask = deploymentProvider.StartInstanceAsync(instance, signingKey, machineAccountPubKey);
                // Tracked before awaiting so the status display can follow the operation while it
                // runs.
                _statusService?.Track(statusTask);

                // Wait for the task to complete
                await statusTask;
                // Status becomes Running once the awaited task finishes without throwing. Whatever
                // value the await yields is not examined, so any completion counts as success.
                instance.Status = InstanceStatus.Running;
                InstancesChanged?.Invoke(this, new InstancesChangedEventArgs(InstanceChangeType.Updated, instance));

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start instance {InstanceId}", instance.Id);
                return false;
            }
        }

        /// <summary>
        /// Unlike start, the provider's boolean result decides the outcome. The instance is marked
        /// Stopped, and an Updated event raised, only when that result is true.
        /// </summary>
        public async Task<bool> StopInstanceAsync(Instance instance)
        {
            try
            {
                _logger.LogInformation("Stopping instance: {InstanceId}", instance.Id);

                var deploymentProvider = instance.HostingProvider;
                if (deploymentProvider == null)
                {
                    _logger.LogError("No provider found for instance {InstanceId}", instance.Id);
                    return false;
                }

                // Create and track the status task for this operation
                var statusTask = deploymentProvider.StopInstanceAsync(instance);
                _statusService?.Track(statusTask);

                // Wait for the task to complete
                var result = await statusTask;
                if (result)
                {
                    instance.Status = InstanceStatus.Stopped;
                    InstancesChanged?.Invoke(this, new InstancesChangedEventArgs(InstanceChangeType.Updated, instance));
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop instance {InstanceId}", instance.Id);
                return false;
            }
        }

        /// <summary>
        /// Returns a task already in its started state and runs the work in the background. The
        /// caller follows progress through the StatusTask rather than by awaiting this method.
        /// </summary>
        public StatusTask<bool> ReinjectEnvironmentAsync(Instance instance)
        {
            var statusTask = new StatusTask<bool>($"Re-inject env: {instance.Name}");
            statusTask.Start("Preparing environment...");

            // Start async execution
            _ = ExecuteReinjectAsync(statusTask, instance);

            // The background task is discarded. ExecuteReinjectAsync catches its own exceptions
            // and reports them through statusTask, so failures still reach the caller.
            return statusTask;
        }

        /// <summary>
        /// Progress moves through 20, 40 and 60, and every exit path ends the status task with
        /// Complete or Fail.
        /// </summary>
        private async Task ExecuteReinjectAsync(StatusTask<bool> statusTask, Instance instance)
        {
            try
            {
                var fileService = instance.HostingProvider?.FileService;
                if (fileService == null)
                {
                    statusTask.Fail(new InvalidOperationException("No file service available"), "No file service");
                    return;
                }

                // Step 1: Derive signing key from machine account
                statusTask.UpdateProgress(20, "Deriving signing key...");

                // signingKey stays null when the instance records no machine account, and it is
                // passed on as null. A recorded account missing from the wallet fails the task
                // instead, which is stricter than the random-key fallback in StartInstanceAsync.
                string? signingKey = null;
                if (!string.IsNullOrEmpty(instance.MachineAccountPublicKey))
                {
                    // Get the machine account from the wallet
                    var keyPair = await _walletService.GetKeyPairAsync(instance.MachineAccountPublicKey);
                    if (keyPair != null)
                    {
                        signingKey = keyPair.SecretSeed;
                    }
                    else
                    {
                        statusTask.Fail(
                            new InvalidOperationException("Machine account not found in wallet"),
                            "Machine account not in wallet");
                        return;
                    }
                }

                // Step 2: Build environment variables from config
                statusTask.UpdateProgress(40, "Building environment...");

                // The environment comes from the template stored on the instance plus the signing
                // key, not from the configuration cached by refresh.
                var template = instance.BrileVoTemplate;
                var envVars = InstanceProvisioningTask.BuildEnvironmentVariables(signingKey, template);

                // Step 3: Build startup command and execute via SSH
                var command = InstanceProvisioningTask.BuildStartupCommand(envVars, "/startup.sh");

                // The command built around /startup.sh runs on the instance through the provider's
                // file service, using the provisioning retry profile.
                statusTask.UpdateProgress(60, "Injecting environment via SSH...");

                var (success, output, error) = await fileService.ExecuteCommandAsync(
                    instance,
                    command,
                    null,
                    RetryProfile.Provisioning);

                // Step 4: Handle result
                if (success)
                {
                    _logger.LogInformation("Successfully re-injected environment for instance {InstanceId}", instance.Id);
                    statusTask.Complete(true, "Environment re-injected and services restarting");
                }
                else
                {
                    _logger.LogWarning("Re-inject failed for instance {InstanceId}: {Error}", instance.Id, error);
                    // A failed command surfaces the returned error text both as the exception
                    // message and in the status text.
                    statusTask.Fail(
                        new InvalidOperationException(error),
                        $"SSH command failed: {error}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to re-inject environment for instance {InstanceId}", instance.Id);
                // Exceptions from the wallet, the builders or the file service land here and fail
                // the task with their message.
                statusTask.Fail(ex, $"Re-inject failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Gathers offers from every provider, sorts them, then applies the limit. A provider that
        /// throws is logged and skipped, and any failure outside that loop yields an empty list.
        /// </summary>
        public async Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria)
        {
            try
            {
                _logger.LogInformation("Searching for offers with criteria: {Criteria}", System.Text.Json.JsonSerializer.Serialize(criteria));

                var allOffers = new List<Offer>();

                // Search across all enabled providers
                var providersToSearch = _providers;
                foreach (var provider in providersToSearch)
                {
                    try
                    {
                        var offers = await provider.SearchOffersAsync(criteria);
                        // Offers from all providers are pooled before sorting, so the ranking
                        // below mixes providers. Performance sorts by GPU memory plus system
                        // memory, descending, so 16 + 128 ranks ahead of 24 + 64. BestValue sorts
                        // ascending by hourly rate per GB of GPU memory, counting GPU memory below
                        // 1 as 1, so offers without GPU memory rank by their raw rate rather than
                        // dividing by zero. Unknown sort values fall back to price.
                        allOffers.AddRange(offers);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Provider {Provider} failed to search offers", provider.ProviderType);
                    }
                }

                // Apply sorting
                var sortedOffers = criteria.SortBy switch
                {
                    SearchSortOrder.Price => allOffers.OrderBy(o => o.HourlyRate).ToList(),
                    SearchSortOrder.Performance => allOffers.OrderByDescending(o => o.GpuMemoryGB + o.MemoryGB).ToList(),
                    SearchSortOrder.Reliability => allOffers.OrderByDescending(o => o.ReliabilityScore).ToList(),
                    SearchSortOrder.Location => allOffers.OrderBy(o => o.Location).ToList(),
                    SearchSortOrder.BestValue => allOffers.OrderBy(o => o.HourlyRate / Math.Max(o.GpuMemoryGB, 1)).ToList(),
                    _ => allOffers.OrderBy(o => o.HourlyRate).ToList()
                };

                // Apply result limit
                var resultOffers = criteria.MaxResults.HasValue
                    ? sortedOffers.Take(criteria.MaxResults.Value).ToList()
                    : sortedOffers.ToList();

                // Take runs after sorting, so the limit keeps the best-ranked offers, and a limit
                // of zero or less gives an empty list. The logged provider count includes
                // providers whose search failed.
                _logger.LogInformation("Found {Count} total offers across {ProviderCount} providers", resultOffers.Count, providersToSearch.Count());
                return resultOffers;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to search offers");
                return new List<Offer>();
            }
        }

        /// <summary>
        /// Returns only the BrileVoProxy section of the instance's appsettings file. It returns
        /// null when there is no file service, no file, no such section, or on any failure such as
        /// malformed JSON. It never throws, which refresh and restore rely on.
        /// </summary>
        public async Task<BrileVoConfiguration?> GetInstanceConfigurationAsync(Instance instance)
        {
            try
            {
                _logger.LogDebug("Getting configuration from instance {InstanceId}", instance.Id);

                var fileService = instance.HostingProvider?.FileService;
                if (fileService == null)
                {
                    _logger.LogError("No file service available for instance {InstanceId}", instance.Id);
                    return null;
                }

                // A default template is built only to read the standard appsettings path. Save and
                // restore build one the same way, so all three methods use the same file.
                var template = new BrileVoTemplate();
                var appSettingsPath = template.StandardPaths.AppSettings;
                var configurationJson = await fileService.ReadFileContentAsync(instance, appSettingsPath, RetryProfile.Quick);

                // A null read is treated as a missing file, not as an error.
                if (configurationJson == null)
                {
                    _logger.LogDebug("Configuration file not found at {AppSettingsPath} on instance {Id}", appSettingsPath, instance.Id);
                    return null;
                }

                var configuration = System.Text.Json.JsonSerializer.Deserialize<RootConfiguration>(
                    configurationJson,
                    BrileVoConfiguration.SerializerOptions);

                if (configuration?.BrileVoProxy != null)
                {
                    _logger.LogDebug("Successfully loaded configuration from instance {InstanceId}", instance.Id);
                }
                else
                {
                    _logger.LogWarning("Failed to deserialize configuration from instance {InstanceId}", instance.Id);
                }

                // Only the BrileVoProxy section is returned. A file that parses but lacks that
                // section gives null.
                return configuration?.BrileVoProxy;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get configuration from instance {InstanceId}", instance.Id);
                return null;
            }
        }

        /// <summary>
        /// Reads, backs up, patches and rewrites the appsettings file. It returns false rather than
        /// throwing on any failure.
        /// </summary>
        public async Task<bool> SaveInstanceConfigurationAsync(Instance instance, BrileVoConfiguration config)
        {
            try
            {
                _logger.LogDebug("Saving configuration to instance {InstanceId}", instance.Id);

                if (config == null)
                {
                    _logger.LogError("Configuration cannot be null");
                    return false;
                }

                // Validate configuration before saving
                var validationStatus = config.GetValidationStatus();
                // Invalid configurations are rejected before the file service is touched, so a
                // failed validation leaves both the file and its backup unchanged.
                if (!validationStatus.IsValid)
                {
                    _logger.LogError("Configuration validation failed for instance {InstanceId}: {ValidationErrors}",
                        instance.Id, string.Join(", ", validationStatus.ValidationErrors));
                    return false;
                }

                var fileService = instance.HostingProvider?.FileService;
                if (fileService == null)
                {
                    _logger.LogError("No file service available for instance {InstanceId}", instance.Id);
                    return false;
                }

                var template = new BrileVoTemplate();
                var appSettingsPath = template.StandardPaths.AppSettings;

                // Read existing appsettings.json
                var existingJson = await fileService.ReadFileContentAsync(instance, appSettingsPath, RetryProfile.Provisioning);
                // Read, modify, write: the existing file is loaded so that the sections
                // RootConfiguration maps besides BrileVoProxy are written back.
                RootConfiguration rootConfig;

                // Existing JSON that deserializes to null, such as the literal null, is replaced
                // by an empty RootConfiguration.
                if (existingJson != null)
                {
                    // Deserialize existing configuration
                    rootConfig = System.Text.Json.JsonSerializer.Deserialize<RootConfiguration>(
                        existingJson,
                        BrileVoConfiguration.SerializerOptions) ?? new RootConfiguration();

                    // Create backup before modifying
                    var backupPath = $"{appSettingsPath}.backup";
                    // The backup copies the file text as read, before any change, and overwrites
                    // any earlier backup, so only the version before the latest save can be
                    // restored. A failed backup is only logged, and the save still goes ahead.
                    var backupSuccess = await fileService.WriteFileContentAsync(instance, backupPath, existingJson);
                    if (backupSuccess)
                    {
                        _logger.LogDebug("Created configuration backup at {BackupPath}", backupPath);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to create configuration backup for instance {InstanceId}", instance.Id);
                    }
                }
                else
                {
                    // File doesn't exist - start with a new RootConfiguration
                    rootConfig = new RootConfiguration();
                    // No backup is written on this path, so a later restore finds whatever backup
                    // an earlier save left, or none.
                    _logger.LogDebug("No existing configuration found, creating new configuration");
                }

                // Update the BrileVoProxy section with the provided configuration
                rootConfig.BrileVoProxy = config;

                // Serialize the complete configuration
                var configurationJson = System.Text.Json.JsonSerializer.Serialize(
                    rootConfig,
                    BrileVoConfiguration.SerializerOptions);

                // Write the updated configuration file
                var success = await fileService.WriteFileContentAsync(instance, appSettingsPath, configurationJson);

                // The return value reflects the main write alone; backup success does not affect
                // it.
                if (success)
                {
                    _logger.LogDebug("Successfully saved configuration to instance {InstanceId}", instance.Id);
                }
                else
                {
                    _logger.LogError("Failed to save configuration to instance {InstanceId}", instance.Id);
                }

                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save configuration to instance {InstanceId}", instance.Id);
                return false;
            }
        }

        /// <summary>
        /// Copies the backup text over appsettings without parsing or validating it and leaves the
        /// backup in place. The instance's cached configuration is refreshed only after a
        /// successful write.
        /// </summary>
        public async Task<bool> RestoreInstanceConfigurationAsync(Instance instance)
        {
            try
            {
                _logger.LogInformation("Restoring configuration for instance {InstanceId}", instance.Id);

                var fileService = instance.HostingProvider?.FileService;
                if (fileService == null)
                {
                    _logger.LogError("No file service available for instance {InstanceId}", instance.Id);
                    return false;
                }

                var template = new BrileVoTemplate();
                var appSettingsPath = template.StandardPaths.AppSettings;
                var backupPath = $"{appSettingsPath}.backup";

                // Read the backup file
                var backupJson = await fileService.ReadFileContentAsync(instance, backupPath, RetryProfile.Provisioning);

                // A backup exists only after a save that found an existing file. Without one,
                // restore reports false and leaves the current file alone.
                if (backupJson == null)
                {
                    _logger.LogError("No backup file found at {BackupPath} for instance {InstanceId}", backupPath, instance.Id);
                    return false;
                }

                // Write the backup content back to appsettings.json
                var success = await fileService.WriteFileContentAsync(instance, appSettingsPath, backupJson);

                if (success)
                {
                    // The cache is refilled by reading the file back, so it becomes null if the
                    // restored content lacks a BrileVoProxy section.
                    _logger.LogInformation("Successfully restored configuration from backup for instance {InstanceId}", instance.Id);
                    // Update instance's cached configuration
                    instance.CachedConfiguration = await this.GetInstanceConfigurationAsync(instance);
                }
                else
                {
                    _logger.LogError("Failed to restore configuration from backup for instance {InstanceId}", instance.Id);
                }

                return success;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restore configuration for instance {InstanceId}", instance.Id);
                return false;
            }
        }
    }
}
