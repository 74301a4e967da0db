/*
 * Backs the instances page. It keeps an observable list of `InstanceViewModel` wrappers that
 * mirrors the hosting service's instances, leaving out instances whose template belongs to a
 * different network and instances the control plane lists as cluster workers. From that list it
 * derives running totals, a summary of recipient balances and a list of per-template groups.
 * `SyncWithHostingServiceAsync` rebuilds the list in full, at construction and after
 * `RefreshAsync`, while `OnInstancesChanged` applies single changes on the UI thread; both paths
 * share `_instanceViewModels` so each instance ID gets one wrapper, and both recompute totals and
 * groups afterwards. Commands drive a deployment wizard through chained page events (template,
 * then offer, then deployment page), call the hosting service to start, stop, re-inject or destroy
 * instances, and open the upgrade, destroy-confirmation and SSH dialogs, with ID-based wrappers
 * exposing most of them as MCP tools.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using CaldaDex.Models.Configuration;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.PrivateVM;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.ControlPlane;
using CaldaDex.ViewModels.Pages;
using CaldaDex.ViewModels.Dialogs;
using CaldaDex.Views.Dialogs;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using Configuration = CaldaDex.Models.Configuration;
using Currency = CaldaDex.Models.Currency;

namespace CaldaDex.ViewModels;

/// <summary>
/// View model for the deployment/servers page
/// </summary>
[McpServerToolType]
public partial class ServersViewModel : ViewModelBase, IRefreshable, IMcpControllable
{
    /// <summary>
    /// All service fields stay null when the parameterless constructor is used, which is why most
    /// methods reach them through ?. or return early when one is missing; the injecting constructor
    /// rejects null for the first six.
    /// </summary>
    private readonly IHostingService? _hostingService;
    private readonly IBrileVoTemplateService? _templateService;
    private readonly INavigationService? _navigationService;
    private readonly IWalletService? _walletService;
    private readonly IStatusService? _statusService;
    private readonly ISecureStorage? _secureStorage;
    /// <summary>
    /// These remaining dependencies are optional even under injection and may be null;
    /// `_sshFileService` is tested before an SSH session is built.
    /// </summary>
    private readonly PrivateVMHostingProvider? _privateVMProvider;
    private readonly SshKeyService? _sshKeyService;
    private readonly SshFileService? _sshFileService;
    private readonly ILogger<ServersViewModel>? _logger;
    /// <summary>
    /// Used only to ask for the IDs of instances that act as cluster workers, so they can be hidden
    /// from the list; when null, no instance is hidden for that reason.
    /// </summary>
    private readonly ControlPlaneApiService? _cpService;

    // MCP state properties - update fires on instance list changes
    [ObservableProperty]
    [McpState("active_instances_count", "Number of currently running instances")]
    private int _activeInstancesCount;

    /// <summary>
    /// Sum of `HourlyPrice` over instances whose status is `Running`, recomputed by
    /// `UpdateTotalsAsync`; for example two running instances at 0.40 and 1.10 give 1.50.
    /// </summary>
    [ObservableProperty]
    [McpState("hourly_total_cost", "Total hourly cost of all running instances in USD")]
    private decimal _hourlyTotalCost;

    /// <summary>
    /// Sum of `GpuCount` over running instances only; stopped instances add nothing even if they
    /// still hold GPUs.
    /// </summary>
    [ObservableProperty]
    [McpState("total_gpu_count", "Total number of GPUs across all running instances")]
    private int _totalGpuCount;

    /// <summary>
    /// Derived from `HourlyTotalCost` times 24, so an hourly total of 1.50 gives 36.00; it assumes
    /// the current running set stays unchanged for a full day.
    /// </summary>
    [ObservableProperty]
    [McpState("daily_spend", "Estimated daily spend based on current running instances")]
    private decimal _dailySpend;

    /// <summary>
    /// `UpdateTotalsAsync` sets this to zero each time it runs, and no other code in this class
    /// assigns it.
    /// </summary>
    [ObservableProperty]
    [McpState("total_earnings", "Total earnings from services running on instances")]
    private decimal _totalEarnings;

    /// <summary>
    /// Holds "No recipients" when no running instance names a recipient, "0.00" when every summed
    /// balance is zero or less, "Error" if a lookup throws, and otherwise a list such as "12.50
    /// USDC, 3.00 XLM".
    /// </summary>
    [ObservableProperty]
    private string _recipientBalanceSummary = string.Empty;

    /// <summary>
    /// Set true at the start of `UpdateRecipientBalancesAsync` and reset in its finally block, so
    /// it also drops back to false after an error or the early "No recipients" return.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingRecipientBalances;

    /// <summary>
    /// Counts distinct addresses, not address and currency pairs, so one address receiving both
    /// USDC and XLM counts as 1.
    /// </summary>
    [ObservableProperty]
    private int _uniqueRecipientCount;

    [ObservableProperty]
    private InstanceViewModel? _selectedInstance;

    /// <summary>
    /// A page shown in place of the instance list; the list shows while it is null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOnSubPage))]
    private ViewModelBase? _currentSubPage;

    /// <summary>
    /// The `NotifyPropertyChangedFor` attribute on `_currentSubPage` raises the change notice for
    /// this property as well, so bindings refresh whenever a sub-page is set or cleared.
    /// </summary>
    public bool IsOnSubPage => CurrentSubPage != null;

    // MCP Lists
    [McpState("instances", "List of all cloud instances with status and configuration")]
    public ObservableCollection<InstanceViewModel> Instances { get; }

    /// <summary>
    /// Rebuilt from scratch by `UpdateGroupedInstances` after every list change; instances without
    /// a template never appear in any group.
    /// </summary>
    [McpState("grouped_instances", "Instances grouped by provider/template")]
    public ObservableCollection<InstanceGroupViewModel> GroupedInstances { get; }

    // Computed properties
    public bool HasInstances => Instances.Count > 0;

    /// <summary>
    /// Only switches which view is bound; both `Instances` and `GroupedInstances` are kept up to
    /// date whatever its value.
    /// </summary>
    [ObservableProperty]
    private bool _showGroupedView = false;

    // Track InstanceViewModels by instance ID for synchronization
    private readonly Dictionary<string, InstanceViewModel> _instanceViewModels = new();

    /// <summary>
    /// Page title and subtitle read by the shell when this view model is shown.
    /// </summary>
    public override string PageName => "Instances";
    public override string PageDescription => "Your Vast.ai instances";

    // IMcpControllable implementation
    public string McpAreaId => "servers";
    /// <summary>
    /// Area metadata for the MCP layer; `McpAreaId` is the key under which this view model's tools
    /// and state are published.
    /// </summary>
    public string McpDescription => "Manage cloud GPU instances - start, stop, configure, and destroy";
    public string? McpParentAreaId => "app";

    /// <summary>
    /// Design-time constructor
    /// </summary>
    public ServersViewModel()
    {
        // The collections are created so bindings have something to attach to at design time; no
        // event subscription or loading happens in this constructor.
        Instances = new ObservableCollection<InstanceViewModel>();
        GroupedInstances = new ObservableCollection<InstanceGroupViewModel>();
    }

    /// <summary>
    /// Constructor with dependency injection
    /// </summary>
    public ServersViewModel(IHostingService hostingService, IBrileVoTemplateService templateService, INavigationService navigationService, IWalletService walletService, IStatusService statusService, ISecureStorage secureStorage, PrivateVMHostingProvider? privateVMProvider = null, SshKeyService? sshKeyService = null, SshFileService? sshFileService = null, ILogger<ServersViewModel>? logger = null, ControlPlaneApiService? cpService = null)
    {
        // The six required services throw `ArgumentNullException` right away, so a wiring error
        // surfaces at construction rather than later as a silently skipped command.
        _hostingService = hostingService ?? throw new ArgumentNullException(nameof(hostingService));
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _statusService = statusService ?? throw new ArgumentNullException(nameof(statusService));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _privateVMProvider = privateVMProvider;
        _sshKeyService = sshKeyService;
        _sshFileService = sshFileService;
        _logger = logger;
        _cpService = cpService;
        // Both collections have to exist before the sync call below, which clears `Instances`
        // synchronously before its first await.
        Instances = new ObservableCollection<InstanceViewModel>();
        GroupedInstances = new ObservableCollection<InstanceGroupViewModel>();

        // Subscribe to instance changes for real-time updates
        _hostingService.InstancesChanged += OnInstancesChanged;

        // The subscription above is made before the two fire-and-forget calls below: the sync
        // fills the list from whatever the hosting service already holds, and `InitializeAsync`
        // then runs on the thread pool to fetch from providers, with the resulting
        // `InstancesChanged` events applied by the handler.
        _logger?.LogInformation("ServersViewModel constructor: HostingService={ServiceType}",
            hostingService.GetType().Name);

        // Synchronize with hosting service
        _ = SyncWithHostingServiceAsync();

        // Initial data refresh - fire and forget with proper async
        _ = Task.Run(async () => await InitializeAsync());
    }

    /// <summary>
    /// Synchronizes instances from the hosting service without refreshing from cloud
    /// </summary>
    private async Task SyncWithHostingServiceAsync()
    {
        // Any exception in the rebuild is logged and swallowed, leaving the list as far as it got;
        // callers such as `RefreshAsync` therefore see no failure from this step.
        try
        {
            // Clear and reload instances
            foreach (var existingVm in _instanceViewModels.Values)
                existingVm.Dispose();

            // The dictionary and the collection are cleared together, after every old wrapper is
            // disposed, so the ID lookup never points at a wrapper that is no longer shown.
            _instanceViewModels.Clear();
            Instances.Clear();

            // Settings are read on each sync so a network switch takes effect on the next rebuild;
            // missing settings fall back to Testnet.
            var appSettings = await _secureStorage?.RetrieveAppSettingsAsync()!;
            var currentNetwork = appSettings?.CurrentNetworkType ?? NetworkType.Testnet;

            // Get worker IDs managed by clusters — used to hide their backing instances
            HashSet<string>? managedInstanceIds = null;
            // The worker-ID lookup is best effort: a failure is logged as a warning and leaves the
            // set null, which turns off cluster filtering for this pass.
            try
            {
                if (_cpService != null)
                {
                    managedInstanceIds = await _cpService.GetAllWorkerIdsAsync();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to get managed instance IDs, showing all instances");
            }

            // With no hosting service the loop sees an empty sequence and the page ends up with no
            // instances.
            var instances = _hostingService?.Instances ?? Enumerable.Empty<Instance>();
            foreach (var instance in instances)
            {
                // Filter instances by network to match what we attempted to load
                if (instance.BrileVoTemplate != null && instance.BrileVoTemplate.NetworkType != currentNetwork)
                {
                    // Only instances that carry a template can be filtered by network; an instance
                    // with a null template is kept whatever the current network is.
                    _logger?.LogDebug("Filtering out instance {InstanceId} - template network {TemplateNetwork} doesn't match current network {CurrentNetwork}",
                        instance.Id, instance.BrileVoTemplate.NetworkType, currentNetwork);
                    continue;
                }

                // Hide instances managed by clusters — they're shown through cluster rows instead
                if (managedInstanceIds != null && managedInstanceIds.Contains(instance.Id))
                {
                    // A cluster worker is skipped here, so the ID-based MCP commands below will
                    // also report it as not found.
                    _logger?.LogDebug("Filtering out managed instance {InstanceId} - belongs to a cluster", instance.Id);
                    continue;
                }

                // If the hosting service lists the same ID twice, only the first occurrence gets a
                // wrapper.
                if (_instanceViewModels.ContainsKey(instance.Id))
                    continue;

                // The wrapper is built around the hosting service's own `Instance` object, which
                // is why `Updated` events need no work in the handler below.
                var instanceViewModel = new InstanceViewModel(instance);
                _instanceViewModels[instance.Id] = instanceViewModel;
                Instances.Add(instanceViewModel);
            }

            // `HasInstances` is a plain computed property with no generated notification, so its
            // change has to be raised by hand after the collection changes.
            OnPropertyChanged(nameof(HasInstances));

            // Update totals and recipient balances
            _ = UpdateTotalsAsync();

            UpdateGroupedInstances();
        }
        catch (Exception ex)
        {
            // Logging is the only reaction here; no status message is shown for a failed sync.
            _logger?.LogError(ex, "Failed to sync with hosting service");
        }
    }

    /// <summary>
    /// Receives single-instance changes from the hosting service, which may raise them on any
    /// thread. `Post` queues the work on the UI thread because it edits bound collections; since
    /// the queued lambda awaits settings and the worker-ID lookup, the bodies of two queued events
    /// can interleave at those awaits.
    /// </summary>
    private void OnInstancesChanged(object? sender, InstancesChangedEventArgs e)
    {
        // Use dispatcher to ensure UI thread
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // Filter by network type to match what we're trying to load
                var appSettings = await _secureStorage?.RetrieveAppSettingsAsync()!;
                // The same network rule as the full sync applies: events for a different network
                // are dropped, and events for an instance with no template are applied.
                var currentNetwork = appSettings?.CurrentNetworkType ?? NetworkType.Testnet;

                // Check if instance belongs to current network
                // If template is null, we can't filter by network, so allow it (may be orphaned instance)
                if (e.Instance.BrileVoTemplate != null && e.Instance.BrileVoTemplate.NetworkType != currentNetwork)
                {
                    _logger?.LogDebug("Ignoring instance event for {InstanceId} - template network {TemplateNetwork} doesn't match current network {CurrentNetwork}",
                        e.Instance.Id, e.Instance.BrileVoTemplate.NetworkType, currentNetwork);
                    return;
                }

                // Get managed instance IDs (best-effort - if clusters service is unavailable, show all instances)
                HashSet<string>? managedInstanceIds = null;
                // Unlike the full sync, a failed worker-ID lookup is swallowed without a log
                // entry, and the event is applied unfiltered.
                try
                {
                    if (_cpService != null)
                    {
                        managedInstanceIds = await _cpService.GetAllWorkerIdsAsync();
                    }
                }
                catch
                {
                    // Proceed without filtering if lookup fails
                }

                // Filter out instances managed by clusters
                if (managedInstanceIds != null && managedInstanceIds.Contains(e.Instance.Id))
                {
                    _logger?.LogDebug("Filtering out managed instance {InstanceId} - belongs to a cluster", e.Instance.Id);
                    return;
                }

                // Each change type touches only the wrapper for `e.Instance.Id`; the totals and
                // groups below are recomputed for every type, including `Updated`.
                switch (e.ChangeType)
                {
                    case InstanceChangeType.Added:
                        // A second `Added` for an ID already present is logged and ignored, so the
                        // first wrapper and its `Instance` reference stay in place.
                        if (!_instanceViewModels.ContainsKey(e.Instance.Id))
                        {
                            var addVm = new InstanceViewModel(e.Instance);
                            _instanceViewModels[e.Instance.Id] = addVm;
                            Instances.Add(addVm);
                            _logger?.LogDebug("Added InstanceViewModel for {InstanceId}", e.Instance.Id);
                        }
                        else
                        {
                            _logger?.LogDebug("Skipped duplicate InstanceViewModel for {InstanceId}", e.Instance.Id);
                        }
                        break;
                    case InstanceChangeType.Removed:
                        // `Removed` for an ID that has no wrapper, for example one that was
                        // filtered out earlier, does nothing; a known wrapper is disposed before
                        // it leaves both collections.
                        if (_instanceViewModels.TryGetValue(e.Instance.Id, out var removeVm))
                        {
                            removeVm.Dispose();
                            _instanceViewModels.Remove(e.Instance.Id);
                            Instances.Remove(removeVm);
                            _logger?.LogDebug("Removed InstanceViewModel for {InstanceId}", e.Instance.Id);
                        }
                        break;
                    // Nothing in the collections changes here, but the code after the switch still
                    // runs, so a status change such as Running to Stopped lowers
                    // `ActiveInstancesCount` and the group counts.
                    case InstanceChangeType.Updated:
                        // InstanceViewModel automatically reflects changes through its reference
                        _logger?.LogDebug("Instance {InstanceId} updated - ViewModel will reflect changes automatically", e.Instance.Id);
                        break;
                }

                // Update computed properties
                OnPropertyChanged(nameof(HasInstances));
                // Fire and forget; `UpdateTotalsAsync` catches its own errors, and the balance
                // lookup it starts runs on after this handler returns.
                _ = UpdateTotalsAsync();
                UpdateGroupedInstances();
            }
            catch (Exception ex)
            {
                // Any failure inside the posted lambda ends here, because an exception escaping an
                // async lambda passed to `Post` would not reach the code that raised the event.
                _logger?.LogError(ex, "Error handling instances changed event");
            }
        });
    }

    /// <summary>
    /// Manually refreshes the data
    /// </summary>
    [RelayCommand]
    [Description("Refresh the list of instances from cloud providers")]
    private async Task RefreshDataAsync()
    {
        // Command entry point; all status reporting and error handling happen in `RefreshAsync`.
        await RefreshAsync();
    }

    /// <summary>
    /// Initialize the view model
    /// </summary>
    private async Task InitializeAsync()
    {
        // Runs once after construction on a thread-pool thread. It only asks the hosting service
        // to load, and the instances reach the list through `InstancesChanged` events rather than
        // a resync.
        _statusService?.SetStatus("Loading Infrastructure", StatusType.Info, isBusy: false);
        try
        {
            // Add a shorter timeout to prevent hanging the UI
            _statusService?.SetStatus("Connecting to cloud providers...", StatusType.Info, isBusy: false);
            // The 30-second token bounds the provider fetch; hitting it lands in the
            // `OperationCanceledException` branch below with a warning status instead of an error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            _statusService?.SetStatus("Fetching instances from providers...", StatusType.Info, isBusy: false);
            // The ! suppresses the null warning; under the injecting constructor `_hostingService`
            // is never null.
            await _hostingService?.RefreshInstancesAsync(cts.Token)!;

            _statusService?.SetStatus($"Loaded {Instances.Count} instances successfully",
                StatusType.Success,
                isBusy: false);
        }
        catch (OperationCanceledException)
        {
            // Reached when the 30-second token fires and the hosting service honours it by
            // throwing.
            _logger?.LogWarning("Server loading timed out after 30 seconds");
            _statusService?.SetStatus("Loading timed out - check your internet connection and API settings",
                StatusType.Warning,
                isBusy: false);
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its exception and shown as a generic settings hint,
            // without the exception text.
            _logger?.LogError(ex, "Failed to initialize ServersViewModel");
            _statusService?.SetStatus("Failed to load servers - check your API settings",
                StatusType.Error,
                isBusy: false);
        }
    }

    /// <summary>
    /// Refreshes the instance data from all providers
    /// </summary>
    public async Task RefreshAsync()
    {
        // With no hosting service, for example in the design-time instance, the refresh returns
        // without touching the status bar.
        if (_hostingService == null) return;

        _statusService?.SetStatus("Refreshing Infrastructure", StatusType.Info, isBusy: false);
        try
        {
            _statusService?.SetStatus("Refreshing instances from providers...", StatusType.Info, isBusy: false);
            // A new 30-second limit covers the provider fetch only; the resync that follows is not
            // cancelled by it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            // The provider refresh comes first so the full rebuild below reads the updated set
            // from the hosting service.
            await _hostingService.RefreshInstancesAsync(cts.Token);
            // The full rebuild reapplies the network and cluster filters to the whole list,
            // catching any instance that changed membership without an event, and it replaces
            // every wrapper with a new one.
            await SyncWithHostingServiceAsync();

            _statusService?.SetStatus($"Refreshed {Instances.Count} instances",
                StatusType.Success,
                isBusy: false);
        }
        catch (OperationCanceledException)
        {
            // Timeout gets a warning and a connection hint, while other failures below show the
            // exception message as an error.
            _logger?.LogWarning("Refresh timed out after 30 seconds");
            _statusService?.SetStatus("Refresh timed out - check your connection",
                StatusType.Warning,
                isBusy: false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh instances");
            // Unlike `InitializeAsync`, the exception message is put into the status text here.
            _statusService?.SetStatus($"Refresh failed: {ex.Message}", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Navigates to the template selection page
    /// </summary>
    private async Task NavigateToTemplateSelectionAsync()
    {
        // First step of the add-server wizard. It builds a template picker restricted to the
        // current network and hooks its Back and Continue events to this view model's handlers.
        try
        {
            if (_templateService == null || _navigationService == null)
            {
                // Both services are needed: one supplies templates, the other shows the page.
                _logger?.LogError("Template service or navigation service not available");
                _statusService?.SetStatus("Service not available", StatusType.Error, isBusy: false);
                return;
            }

            _logger?.LogInformation("Navigating to template selection page");

            // Get current network to filter templates
            var appSettings = await _secureStorage?.RetrieveAppSettingsAsync()!;
            // With no stored settings, the template filter uses Testnet, matching the default used
            // when instances are listed.
            var currentNetwork = appSettings?.CurrentNetworkType ?? NetworkType.Testnet;

            // Create network filter
            var networkFilter = new BrileVoTemplateFilterConstraint(
                t => t.NetworkType == currentNetwork,
                $"{currentNetwork} Network Templates"
            );

            // The constraint passes only templates whose `NetworkType` equals the network read
            // above, so a user on one network cannot pick a template for another from this page.
            var templateSelectionViewModel = new TemplateSelectionPageViewModel(_templateService, _logger as ILogger<TemplateSelectionPageViewModel>, templateConstraint: networkFilter);
            templateSelectionViewModel.BackRequested += OnTemplateSelectionBackRequested;
            templateSelectionViewModel.ContinueRequested += OnTemplateSelectionContinueRequested;

            // The title string is what the navigation service shows for this step of the flow.
            _navigationService.NavigateTo(templateSelectionViewModel, "BrileVo Desktop Manager - Select Template");
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to navigate to template selection");
            _statusService?.SetStatus("Failed to show template selection", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Handle back request from template selection - return to previous page
    /// </summary>
    private void OnTemplateSelectionBackRequested(object? sender, EventArgs e)
    {
        // Returns to whatever page the navigation service holds before the template picker.
        _logger?.LogInformation("Back requested from template selection");
        // The null-conditional call makes this a no-op when navigation is unavailable.
        _navigationService?.GoBack();
    }

    /// <summary>
    /// Handle continue request from template selection - navigate to offer selection page
    /// </summary>
    private void OnTemplateSelectionContinueRequested(object? sender, BrileVoTemplate template)
    {
        // Fire and forget; `NavigateToOfferSelectionAsync` catches and reports its own errors, so
        // nothing escapes into the event raiser.
        _logger?.LogInformation("Template selected: {TemplateName}, navigating to offer selection", template.Name);

        // Navigate to offer selection page
        _ = NavigateToOfferSelectionAsync(template);
    }

    /// <summary>
    /// Navigates to the offer selection page
    /// </summary>
    private async Task NavigateToOfferSelectionAsync(BrileVoTemplate template)
    {
        try
        {
            // Only navigation is required here; the other constructor arguments below may be null
            // and are passed on as they are.
            if (_navigationService == null)
            {
                _logger?.LogError("Navigation service not available");
                _statusService?.SetStatus("Navigation service not available", StatusType.Error, isBusy: false);
                return;
            }

            _logger?.LogInformation("Navigating to offer selection page for template: {TemplateName}", template.Name);

            // The app settings service comes from the App's service provider through `GetService`,
            // so it is null if the provider does not have it registered.
            var offerSelectionViewModel = new OfferSelectionPageViewModel(
                template,
                _hostingService,
                _walletService,
                GetService<IAppSettingsService>(),
                _logger as ILogger<OfferSelectionPageViewModel>,
                true);

            // The offer page reports back through these two events: Back returns one step, and
            // Deploy starts the deployment with the chosen template, offer and optional machine
            // account.
            offerSelectionViewModel.BackRequested += OnOfferSelectionBackRequested;
            offerSelectionViewModel.DeployRequested += OnOfferSelectionDeployRequested;

            _navigationService.NavigateTo(offerSelectionViewModel, "BrileVo Desktop Manager - Select Server Offer");
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to navigate to offer selection");
            _statusService?.SetStatus("Failed to show offer selection", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Handle back request from offer selection - return to template selection
    /// </summary>
    private void OnOfferSelectionBackRequested(object? sender, EventArgs e)
    {
        // Goes back one step in the navigation history, which after offer selection is the
        // template picker.
        _logger?.LogInformation("Back requested from offer selection");
        _navigationService?.GoBack();
    }

    /// <summary>
    /// Handle deploy request from offer selection - trigger actual deployment
    /// </summary>
    private void OnOfferSelectionDeployRequested(object? sender, (BrileVoTemplate Template, OfferViewModel Offer, AccountInfo? MachineAccount) args)
    {
        // The machine account is optional and is logged as "none" when absent.
        _logger?.LogInformation("Deploy requested with template: {TemplateName}, offer: {OfferId}, machineAccount: {MachineAccount}",
            args.Template.Name, args.Offer.Id, args.MachineAccount?.PublicKey ?? "none");

        // Navigate to deployment page and start deployment
        _ = StartDeploymentAsync(args.Template, args.Offer, args.MachineAccount);
    }


    /// <summary>
    /// Command and MCP tool that opens the deployment wizard. The flow origin is recorded before
    /// navigating so the navigation service knows which page started the flow.
    /// </summary>
    [RelayCommand]
    [McpTool("add_server", "Start the server deployment wizard to add a new instance", NavigatesTo = "page.template_selection")]
    [Description("Start the server deployment wizard to add a new instance")]
    private async Task AddServerAsync()
    {
        try
        {
            // Only reports progress; the actual navigation and its error reporting happen in
            // `NavigateToTemplateSelectionAsync`.
            _statusService?.SetStatus("Starting server deployment flow...", StatusType.Info, isBusy: false);
            _logger?.LogInformation("Starting advanced server deployment flow");

            // Set origin to this servers page
            _navigationService?.SetFlowOrigin(this, "BrileVo Desktop Manager - Servers");

            await NavigateToTemplateSelectionAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start server deployment flow");
            _statusService?.SetStatus("Failed to start server deployment", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// The ID-based MCP tools below all search `Instances` for the first wrapper with a matching
    /// ID, so instances hidden by the network or cluster filters are reported as not found rather
    /// than acted on.
    /// </summary>
    [McpTool("start_instance_by_id", "Start a stopped instance by its ID")]
    [Description("Start a stopped instance by its ID")]
    public async Task StartInstanceByIdAsync([McpParam("Instance ID to start")] string instanceId)
    {
        // This lookup compares IDs exactly with ==, so case or whitespace differences count as a
        // different ID.
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            await StartInstanceAsync(instance);
        }
        else
        {
            // A missing ID only produces a warning status; the MCP call itself completes normally.
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
    }

    /// <summary>
    /// Same lookup and not-found handling as the start tool, delegating to `StopInstanceAsync`.
    /// </summary>
    [McpTool("stop_instance_by_id", "Stop a running instance by its ID")]
    [Description("Stop a running instance by its ID")]
    public async Task StopInstanceByIdAsync([McpParam("Instance ID to stop")] string instanceId)
    {
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            await StopInstanceAsync(instance);
        }
        else
        {
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
    }

    /// <summary>
    /// Returns as soon as the confirmation dialog has been started, so the MCP caller gets
    /// completion before the user has confirmed or cancelled, and never learns the outcome.
    /// </summary>
    [McpTool("destroy_instance_by_id", "Permanently destroy an instance by its ID (requires confirmation)", NavigatesTo = "dialog.confirm_destroy")]
    [Description("Permanently destroy an instance by its ID (requires confirmation)")]
    public Task DestroyInstanceByIdAsync([McpParam("Instance ID to destroy")] string instanceId)
    {
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            // The confirmation task is discarded; its own try/catch reports any failure through
            // the status service.
            _ = ShowDestroyConfirmationAsync(instance);
        }
        else
        {
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Delegates to `ConfigureInstanceAsync`, which navigates to the service configuration page for
    /// the found instance.
    /// </summary>
    [McpTool("configure_instance_by_id", "Open configuration dialog for an instance by its ID", NavigatesTo = "page.service_configuration")]
    [Description("Open configuration dialog for an instance by its ID")]
    public async Task ConfigureInstanceByIdAsync([McpParam("Instance ID to configure")] string instanceId)
    {
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            await ConfigureInstanceAsync(instance);
        }
        else
        {
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
    }

    /// <summary>
    /// Same lookup and not-found handling, delegating to `ManageServicesAsync`.
    /// </summary>
    [McpTool("manage_services_by_id", "Open services management for an instance by its ID")]
    [Description("Open services management for an instance by its ID")]
    public async Task ManageServicesByIdAsync([McpParam("Instance ID to manage services")] string instanceId)
    {
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            await ManageServicesAsync(instance);
        }
        else
        {
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
    }

    /// <summary>
    /// Same lookup and not-found handling, delegating to `ViewInstanceMetricsAsync`.
    /// </summary>
    [Description("View metrics and monitoring for an instance by its ID")]
    public async Task ViewInstanceMetricsByIdAsync([McpParam("Instance ID to view metrics")] string instanceId)
    {
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            await ViewInstanceMetricsAsync(instance);
        }
        else
        {
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
    }

    /// <summary>
    /// Delegates to `ConnectToInstanceAsync`, which itself checks for SSH details and a running
    /// status before opening the dialog.
    /// </summary>
    [McpTool("connect_ssh_by_id", "Open an ephemeral SSH session for an instance", NavigatesTo = "dialog.ssh_session")]
    [Description("Open SSH/terminal connection to an instance by its ID")]
    public async Task ConnectToInstanceByIdAsync([McpParam("Instance ID to connect to")] string instanceId)
    {
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            await ConnectToInstanceAsync(instance);
        }
        else
        {
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
    }

    /// <summary>
    /// Runs the wrapper's own open command only when `CanOpenBrileVo` allows it; otherwise a
    /// separate warning tells an unavailable instance apart from an unknown ID.
    /// </summary>
    [McpTool("open_brilevo_by_id", "Open BrileVo web interface for an instance by its ID")]
    [Description("Open BrileVo web interface for an instance by its ID")]
    public Task OpenBrileVoByIdAsync([McpParam("Instance ID to open BrileVo for")] string instanceId)
    {
        var instance = Instances.FirstOrDefault(i => i.Id == instanceId);
        if (instance != null)
        {
            if (instance.CanOpenBrileVo)
            {
                instance.OpenBrileVoCommand.Execute(null);
            }
            else
            {
                _statusService?.SetStatus($"BrileVo not available for instance: {instanceId}", StatusType.Warning, isBusy: false);
            }
        }
        else
        {
            _statusService?.SetStatus($"Instance not found: {instanceId}", StatusType.Warning, isBusy: false);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Groups are matched by their display name, which comes from the template name, so if two
    /// templates share a name only the first group in name order is toggled.
    /// </summary>
    [McpTool("toggle_group_expanded", "Toggle the expanded state of an instance group")]
    [Description("Toggle the expanded state of an instance group by its name")]
    public Task ToggleGroupExpandedByNameAsync([McpParam("Group name to toggle (e.g., template name)")] string groupName)
    {
        var group = GroupedInstances.FirstOrDefault(g => g.GroupName == groupName);
        if (group != null)
        {
            group.ToggleExpandedCommand.Execute(null);
        }
        else
        {
            _statusService?.SetStatus($"Instance group not found: {groupName}", StatusType.Warning, isBusy: false);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the actual deployment process
    /// </summary>
    private async Task StartDeploymentAsync(BrileVoTemplate template, OfferViewModel offer, AccountInfo? machineAccount)
    {
        // The deployment task is created before navigating so the success page receives a task it
        // can monitor from the start. An exception thrown while creating it, such as a missing
        // hosting service or offer, lands in the catch below and no navigation happens.
        try
        {
            _statusService?.SetStatus($"Starting deployment of {template.Name}...", StatusType.Info, isBusy: false);
            _logger?.LogInformation("Starting deployment: Template={TemplateName}, Offer={OfferId}, MachineAccount={MachineAccount}",
                template.Name, offer.Id, machineAccount?.PublicKey ?? "none");

            // Create a deployment task
            var deployTask = StartDeploymentTaskAsync(template, offer, machineAccount);

            // Create and navigate to deployment success page with monitoring
            var successViewModel = new DeploymentSuccessPageViewModel(
                template,
                deployTask,
                "Server",
                _navigationService,
                _logger as ILogger<DeploymentSuccessPageViewModel>);

            // The status line is cleared right after navigating, since progress is shown by the
            // deployment page and the tracked task.
            _navigationService?.NavigateTo(successViewModel, "BrileVo Desktop Manager - Deployment Started");

            _statusService?.ClearStatus();
        }
        catch (Exception ex)
        {
            // Logs template and offer IDs, while the status line shows only the template name.
            _logger?.LogError(ex, "Failed to start deployment: {TemplateId} with offer: {OfferId}", template.Id, offer.Id);
            _statusService?.SetStatus($"Failed to start deployment of {template.Name}", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Starts the deployment task using the hosting service
    /// </summary>
    private StatusTask<Instance> StartDeploymentTaskAsync(BrileVoTemplate template, OfferViewModel offer, AccountInfo? machineAccount)
    {
        // These exceptions are thrown synchronously, before any deployment work begins, and are
        // caught by `StartDeploymentAsync`.
        if (_hostingService == null)
            throw new InvalidOperationException("Deployment service not available");

        // Retrieve the original Offer object from OfferViewModel
        var originalOffer = offer.OriginalOffer ?? throw new InvalidOperationException("OfferViewModel missing OriginalOffer");

        // Start the actual deployment with the original Offer and machine account
        var deployTask = _hostingService.DeployBrileVoTemplateAsync(template, originalOffer, machineAccount);

        // Track in status service for UI integration
        _statusService?.Track(deployTask);

        // The hosting service has already started the deployment by this point; tracking it lets
        // the status service show its progress alongside other tasks.
        _logger?.LogInformation("Deployment task {TaskId} started for template {TemplateName}", deployTask.Id, template.Name);

        // The same task object is returned to the caller and handed to the deployment page, so the
        // page and the status service watch one deployment.
        return deployTask;
    }

    [RelayCommand]
    private async Task ConfigureBrileVoAsync()
    {
        try
        {
            _statusService?.SetStatus("Opening BrileVo configuration...", StatusType.Info, isBusy: false);
            _logger?.LogInformation("Configure BrileVo requested");

            await Task.Delay(1000);

            _statusService?.SetStatus("BrileVo configuration completed", StatusType.Success, isBusy: false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to configure BrileVo");
            _statusService?.SetStatus("Failed to configure BrileVo", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Starts a stopped instance. No success message is set; the visible change arrives when the
    /// hosting service raises `InstancesChanged` for the new state.
    /// </summary>
    [RelayCommand]
    private async Task StartInstanceAsync(InstanceViewModel instance)
    {
        // Both a null argument (possible through command binding) and a missing hosting service
        // make the command a silent no-op.
        if (instance == null || _hostingService == null) return;

        try
        {
            _logger?.LogInformation("Starting instance: {InstanceId}", instance.Id);

            // Start instance via hosting service
            // InstancesChanged event will update the ViewModel
            await _hostingService.StartInstanceAsync(instance.Instance);
        }
        catch (Exception ex)
        {
            // Failures are reported per instance by name, while the log entry carries the ID.
            _logger?.LogError(ex, "Failed to start instance {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Failed to start instance {instance.Name}", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Stops a running instance through the hosting service; unlike start, it brackets the call
    /// with progress and success messages.
    /// </summary>
    [RelayCommand]
    private async Task StopInstanceAsync(InstanceViewModel instance)
    {
        if (instance == null || _hostingService == null) return;

        try
        {
            _statusService?.SetStatus($"Stopping instance {instance.Name}...", StatusType.Info, isBusy: false);
            _logger?.LogInformation("Stopping instance: {InstanceId}", instance.Id);

            // Stop instance via hosting service
            // InstancesChanged event will update the ViewModel
            await _hostingService.StopInstanceAsync(instance.Instance);

            // Set once the hosting call returns; the list itself is updated by the
            // `InstancesChanged` event, not here.
            _statusService?.SetStatus($"Instance {instance.Name} stopped successfully", StatusType.Success, isBusy: false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to stop instance {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Failed to stop instance {instance.Name}", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Pushes the environment to an existing instance again. The returned task is tracked by the
    /// status service before it is awaited, so its progress shows while this method waits.
    /// </summary>
    [RelayCommand]
    private async Task ReinjectEnvironmentAsync(InstanceViewModel instance)
    {
        if (instance == null || _hostingService == null) return;

        try
        {
            _statusService?.SetStatus($"Re-injecting environment for {instance.Name}...", StatusType.Info, isBusy: false);
            _logger?.LogInformation("Re-injecting environment for instance: {InstanceId}", instance.Id);

            // The task is captured rather than awaited directly so it can be handed to `Track`
            // first.
            var injectTask = _hostingService.ReinjectEnvironmentAsync(instance.Instance);
            _statusService?.Track(injectTask);

            await injectTask;

            _statusService?.SetStatus($"Environment re-injected for {instance.Name}", StatusType.Success, isBusy: false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to re-inject environment for instance {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Failed to re-inject environment for {instance.Name}", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Opens a modal dialog that moves the instance onto the control plane. It runs only when the
    /// wrapper reports `CanUpgrade`, and it needs a stored control-plane URL plus the app-level
    /// `IBrileVoService`.
    /// </summary>
    [RelayCommand]
    private async Task UpgradeToControlPlaneAsync(InstanceViewModel instance)
    {
        // Instances that cannot be upgraded leave the command with no status message.
        if (instance == null || !instance.CanUpgrade) return;

        try
        {
            _logger?.LogInformation("Starting Control Plane upgrade for instance: {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Starting upgrade for {instance.Name}...", StatusType.Info, isBusy: false);

            // Get app settings for infer.host URL
            var appSettings = await _secureStorage?.RetrieveAppSettingsAsync()!;
            // A blank or missing URL stops the flow with a hint pointing to the developer
            // settings.
            if (appSettings == null || string.IsNullOrWhiteSpace(appSettings.ControlPlaneUrl))
            {
                _statusService?.SetStatus("Set infer.host URL in Settings > Developer first", StatusType.Error, isBusy: false);
                return;
            }

            // Get services from DI - we need IBrileVoService and Control Plane services
            var brileVoService = GetService<IBrileVoService>();
            // The control-plane and settings services are looked up from the App's provider here
            // and passed on even if null; only the two services tested next are required.
            var cpService = GetService<ControlPlaneApiService>();
            var appSettingsService = GetService<IAppSettingsService>();
            // Only `brileVoService` and the wallet service are required; the other lookups are
            // passed on to the dialog even when null.
            if (brileVoService == null || _walletService == null)
            {
                _statusService?.SetStatus("Required services not available", StatusType.Error, isBusy: false);
                return;
            }

            // Create upgrade dialog
            var upgradeLogger = GetService<ILogger<UpgradeToControlPlaneDialogViewModel>>();
            // The dialog view model takes its services through this constructor; `Initialize` must
            // then be given the instance before the dialog is shown.
            var dialogViewModel = new UpgradeToControlPlaneDialogViewModel(
                appSettings,
                brileVoService,
                _walletService,
                _secureStorage,
                _sshFileService,
                cpService,
                appSettingsService,
                _statusService,
                upgradeLogger);

            // The underlying `Instance`, not the wrapper, is what the upgrade dialog works on.
            dialogViewModel.Initialize(instance.Instance);

            var dialog = new UpgradeToControlPlaneDialog(dialogViewModel);

            // Show dialog
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            // Without a classic desktop lifetime and main window, no dialog is shown and the
            // method ends with only the starting status set.
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
            {
                var result = await dialog.ShowDialog<bool?>(desktop.MainWindow);
                // Only an explicit true result reports success; false or null, meaning cancelled
                // or closed, leaves the status as it was.
                if (result == true)
                {
                    _statusService?.SetStatus($"Upgrade complete! {instance.Name} is now on infer.host", StatusType.Success, isBusy: false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start upgrade flow for instance {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Failed to start upgrade for {instance.Name}", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Resolves a service from the running App's container; it yields null if the current
    /// application is not an `App`, has no provider, or has no registration for `T`.
    /// </summary>
    private static T? GetService<T>() where T : class
    {
        return (Avalonia.Application.Current as App)?.Services?.GetService(typeof(T)) as T;
    }

    /// <summary>
    /// Opens the service configuration page against an existing instance. Four services are
    /// required, and missing any of them makes the command a silent no-op.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureInstanceAsync(InstanceViewModel instance)
    {
        if (instance == null || _navigationService == null || _hostingService == null || _secureStorage == null) return;

        try
        {
            _logger?.LogInformation("Navigating to configuration for instance: {InstanceId}", instance.Id);
            // The loading message is cleared once navigation has been requested; errors show the
            // exception text instead.
            _statusService?.SetStatus($"Loading configuration for {instance.Name}...", StatusType.Info, isBusy: false);

            // Create service configuration view model (no admin password needed for config reload)
            var serviceConfigViewModel = new ServiceConfigurationViewModel(
            "INFRASTRUCTURE",
            "Infrastructure",
            null, // No repository URL for existing instances
            instance.Instance, // Connect to existing instance
            _secureStorage,
            _hostingService,
            _statusService,
            _logger as ILogger<ServiceConfigurationViewModel>);

            // Navigate to configuration page
            _navigationService.NavigateTo(serviceConfigViewModel, $"Configure {instance.Name}");

            _statusService?.ClearStatus();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error navigating to instance configuration: {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Failed to open configuration: {ex.Message}", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Asks the user to confirm through a modal dialog, and destroys the instance only on an
    /// explicit yes.
    /// </summary>
    [RelayCommand]
    private async Task ShowDestroyConfirmationAsync(InstanceViewModel instance)
    {
        if (instance == null) return;

        try
        {
            _logger?.LogWarning("DESTROY CONFIRMATION: User attempting to destroy instance {InstanceId} ({InstanceName})", instance.Id, instance.Name);
            _statusService?.SetStatus("Showing instance destruction confirmation...", StatusType.Info, isBusy: false);

            // Get the current application lifetime for dialog parent
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;

            var dialogViewModel = new ConfirmInstanceDestroyDialogViewModel(instance, _logger as ILogger<ConfirmInstanceDestroyDialogViewModel>);
            var dialog = new ConfirmInstanceDestroyDialog(dialogViewModel);

            // Show dialog and get result
            bool? confirmed = null;
            // With no main window, `confirmed` stays null and the request is handled as a
            // cancellation.
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
            {
                confirmed = await dialog.ShowDialog<bool?>(desktop.MainWindow);
            }

            // Only true proceeds; false and null both take the cancellation branch and its status
            // message.
            if (confirmed == true)
            {
                _logger?.LogWarning("User confirmed destruction of instance {InstanceId} ({InstanceName})", instance.Id, instance.Name);
                _statusService?.SetStatus("Proceeding with instance destruction...", StatusType.Info, isBusy: false);

                // Proceed with actual destruction
                await DestroyInstanceAsync(instance);
            }
            else
            {
                _logger?.LogInformation("User cancelled destruction of instance {InstanceId} ({InstanceName})", instance.Id, instance.Name);
                _statusService?.SetStatus("Instance destruction cancelled by user", StatusType.Info, isBusy: false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to show destroy confirmation for instance {InstanceId}", instance.Id);
            _statusService?.SetStatus("Failed to show confirmation dialog", StatusType.Error, isBusy: false);
        }
    }

    /// <summary>
    /// Destroys the instance through the hosting service. The wrapper leaves the list when the
    /// service raises a `Removed` event, which disposes it in `OnInstancesChanged`.
    /// </summary>
    [RelayCommand]
    private async Task DestroyInstanceAsync(InstanceViewModel instance)
    {
        // Reachable as a command on its own, so binding this command directly skips the
        // confirmation dialog.
        if (instance == null || _hostingService == null) return;

        try
        {
            _statusService?.SetStatus($"Destroying instance {instance.Name}...", StatusType.Info, isBusy: false);
            _logger?.LogInformation("Destroying instance: {InstanceId}", instance.Id);

            // Destroy instance via hosting service
            // InstancesChanged event will update the ViewModel
            await _hostingService.DestroyInstanceAsync(instance.Instance);

            // The success message uses the wrapper's name, which is still readable even if the
            // `Removed` event has already disposed the wrapper.
            _statusService?.SetStatus($"Instance {instance.Name} destroyed successfully", StatusType.Success, isBusy: false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to destroy instance {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Failed to destroy instance {instance.Name}", StatusType.Error, isBusy: false);
        }
    }

    [RelayCommand]
    private async Task ManageServicesAsync(InstanceViewModel instance)
    {
        if (instance == null) return;

        try
        {
            _statusService?.SetStatus($"Opening service management for {instance.Name}...", StatusType.Info, isBusy: false);
            _logger?.LogInformation("Managing services for instance: {InstanceId}", instance.Id);

            await Task.Delay(1000);

            _statusService?.SetStatus($"Service management opened for {instance.Name}", StatusType.Success, isBusy: false);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open service management for instance {InstanceId}", instance.Id);
            _statusService?.SetStatus($"Failed to open service management for {instance.Name}", StatusType.Error, isBusy: false);
        }
    }

    [RelayCommand]
    private async Task ViewInstanceMetricsAsync(InstanceViewModel instance)
    {
        if (instance == null) return;

        _logger?.LogInformation("Viewing metrics for instance: {InstanceId}", instance.Id);
        _statusService?.SetStatus($"Loading metrics for {instance.Name}...", StatusType.Info, isBusy: false);

        await Task.Delay(1000);

        _statusService?.ClearStatus();
    }

    /// <summary>
    /// Creates a short-lived SSH login. The dialog is shown first with a loading state, then a
    /// background task generates a keypair, installs the public key on the instance, writes the
    /// private key to a temp file with owner-only access, and hands the finished command line to
    /// the dialog.
    /// </summary>
    [RelayCommand]
    private async Task ConnectToInstanceAsync(InstanceViewModel instance)
    {
        if (instance == null) return;

        var sshHost = instance.Instance.SshHost;
        var sshPort = instance.Instance.SshPort;

        // A missing host, a null port or port 0 all count as having no SSH details.
        if (string.IsNullOrEmpty(sshHost) || sshPort == null || sshPort == 0)
        {
            _statusService?.SetStatus("Instance has no SSH connection details", StatusType.Warning);
            return;
        }

        // The session needs a reachable instance, so only `Running` is accepted.
        if (instance.Status != InstanceStatus.Running)
        {
            _statusService?.SetStatus("Instance must be running to create an SSH session", StatusType.Warning);
            return;
        }

        // `_sshFileService` is optional in the constructor, so this check is what keeps the
        // background step from dereferencing null.
        if (_sshFileService == null)
        {
            _statusService?.SetStatus("SSH services not available", StatusType.Error);
            return;
        }

        // Create dialog VM immediately to show loading spinner
        var dialogVm = new SshSessionDialogViewModel();

        // Show loading dialog right away (on UI thread)
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The dialog has to be created on the UI thread, which `InvokeAsync` ensures even when
            // this command was called from an MCP tool.
            var dialog = new SshSessionDialog(dialogVm);

            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow != null)
            {
                // `ShowDialog` is not awaited, so this method carries on to the key work while the
                // dialog stays open and waits for `SetReady` or `SetFailed`.
                dialog.ShowDialog(desktop.MainWindow); // fire and forget - it stays open
            }
        });

        // Create status task for dialog-only progress
        var task = new StatusTask<bool>($"SSH Session: {instance.Name}");
        // This task reports progress for the session setup and is tracked by the status service;
        // it is completed or failed inside the background work below.
        task.Start("Generating ephemeral keypair...");
        _statusService?.Track(task);

        // The key work runs on the thread pool and is not awaited, so the command finishes once
        // the dialog is up; every outcome of that work is reported to the dialog.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger?.LogInformation("Creating ephemeral SSH session for instance {InstanceId}", instance.Id);

                // Generate ephemeral keypair (in memory, no hardware prompt)
                var sessionId = Guid.NewGuid().ToString("N")[..12];
                // The session ID is the first 12 of the 32 hex characters in a GUID's "N" form;
                // the same ID names the key on the instance and the temp key file below.
                var (privateKeyPem, publicKey) = SshKeyService.GenerateEphemeralKeyPair(sessionId);

                // Progress messages go to the tracked task, which the dialog and status service
                // can show while the install runs.
                task.AddMessage("Installing ephemeral key on instance...", StatusType.Info);

                // Install public key on instance via SSH (with managed key as fallback)
                await _sshFileService.InstallEphemeralSessionAsync(
                    instance.Id, sshHost, sshPort.Value, sessionId, publicKey, privateKeyPem);

                // Only reached after the remote install succeeded; an install failure jumps to the
                // catch and no key file is written.
                task.AddMessage("Writing key file...", StatusType.Info);

                // Write private key to temp file
                var keyFilePath = Path.Combine(Path.GetTempPath(), $"brilevo-ssh-{sessionId}.key");
                // Normalize to LF line endings - OpenSSH requires this even on Windows
                var normalizedPem = privateKeyPem.Replace("\r\n", "\n");
                // After the CRLF-to-LF normalization, the key is written as UTF-8 bytes, which
                // keeps those line endings exactly as they are.
                await File.WriteAllBytesAsync(keyFilePath, System.Text.Encoding.UTF8.GetBytes(normalizedPem));

                // Set restrictive permissions (SSH requires this)
                if (OperatingSystem.IsWindows())
                {
                    // On Windows, use icacls to restrict access to current user only
                    var userName = Environment.UserName;
                    // The icacls arguments remove inherited entries and grant read access to the
                    // current user alone; `Start` can return null, which the next line's ?. allows
                    // for.
                    var icaclsProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "icacls",
                        ArgumentList = { keyFilePath, "/inheritance:r", "/grant:r", $"{userName}:R" },
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    });
                    // Waits up to five seconds for icacls; the code goes on whether or not it has
                    // finished by then.
                    icaclsProcess?.WaitForExit(milliseconds: 5000);
                }
                else
                {
                    // On Unix, chmod 600
                    File.SetUnixFileMode(keyFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }

                // Build SSH command
                var sshCommand = $"ssh -i \"{keyFilePath}\" -o StrictHostKeyChecking=no -p {sshPort.Value} root@{sshHost}";

                // The task is completed before the dialog is updated, so the status service shows
                // the session as ready at the same moment the command appears.
                task.Complete(true, "SSH session ready");

                // Update dialog to show ready state
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The dialog receives both the command line and the key path so it can show
                    // them once the session is ready.
                    dialogVm.SetReady(sshCommand, keyFilePath);
                });
            }
            catch (Exception ex)
            {
                // Any failure, from key generation through writing the file or setting
                // permissions, is logged, fails the tracked task and switches the dialog to an
                // error state.
                _logger?.LogError(ex, "Failed to create SSH session for instance {InstanceId}", instance.Id);
                task.Fail(ex, $"Failed: {ex.Message}");

                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This runs on the UI thread because the dialog view model is bound to the
                    // open window.
                    dialogVm.SetFailed($"Failed to create SSH session: {ex.Message}");
                });
            }
        });
    }

    /// <summary>
    /// Updates running total counters
    /// </summary>
    private async Task UpdateTotalsAsync()
    {
        // Recomputes the MCP-visible totals from the wrappers currently in `Instances`, counting
        // running instances only; the method contains no await and finishes synchronously apart
        // from the balance update it starts.
        try
        {
            // The running set is taken once so every total below is computed from the same
            // snapshot.
            var runningInstances = Instances.Where(i => i.Status == InstanceStatus.Running).ToList();

            // Counts only running instances, so stopped or starting ones do not appear in the
            // active total.
            ActiveInstancesCount = runningInstances.Count;
            // Setting these generated properties raises change notices, so the MCP state and
            // bindings see each new value as soon as it is assigned.
            HourlyTotalCost = runningInstances.Sum(i => i.HourlyPrice);
            TotalGpuCount = runningInstances.Sum(i => i.GpuCount);

            // Calculate daily spend (hourly * 24)
            DailySpend = HourlyTotalCost * 24m;

            // Reset to zero on every recompute, as its doc comment notes elsewhere.
            TotalEarnings = 0m;

            // Update recipient balance summary (fire and forget)
            _ = UpdateRecipientBalancesAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update totals");
        }
    }

    /// <summary>
    /// Updates the recipient balance summary by querying server_funds_recipient balances
    /// for all running instances with BrileVo configurations.
    /// </summary>
    private async Task UpdateRecipientBalancesAsync()
    {
        // Without a wallet service the summary, loading flag and recipient count are left
        // untouched.
        if (_walletService == null) return;

        try
        {
            // Set before any await so the UI can show a loading state for the whole lookup.
            IsLoadingRecipientBalances = true;

            // Collect all unique (recipient, currency) pairs from running BrileVo instances
            var recipientPairs = new HashSet<(string Address, Configuration.Currency Currency)>();

            // The running set is read again here rather than passed in, so it reflects `Instances`
            // at the time this method starts.
            var runningInstances = Instances
                .Where(i => i.Status == InstanceStatus.Running)
                .ToList();

            foreach (var instanceVm in runningInstances)
            {
                // Instances with no cached configuration contribute no recipients; no
                // configuration is fetched here.
                var config = instanceVm.Instance?.CachedConfiguration;
                if (config == null) continue;

                // Every quote on every route is scanned, so one instance can contribute several
                // addresses and currencies.
                foreach (var route in config.Routes.Values)
                {
                    foreach (var quote in route.Quotes)
                    {
                        // Quotes with a null or empty recipient are ignored.
                        if (!string.IsNullOrEmpty(quote.ServerFundsRecipient))
                        {
                            // The set drops repeats, so an address named by many routes with the
                            // same currency is queried once.
                            recipientPairs.Add((quote.ServerFundsRecipient, quote.Currency));
                        }
                    }
                }
            }

            // For pairs (A, USDC), (A, XLM), (B, USDC) this gives 2.
            UniqueRecipientCount = recipientPairs.Select(p => p.Address).Distinct().Count();

            // With no pairs there is nothing to query, and the summary shows "No recipients".
            if (recipientPairs.Count == 0)
            {
                RecipientBalanceSummary = "No recipients";
                return;
            }

            // Fetch balances for all recipient addresses
            var balanceByCurrency = new Dictionary<Currency, decimal>();

            // Balances are fetched one pair at a time, in no defined order, so the total wait
            // grows with the number of pairs.
            foreach (var (address, configCurrency) in recipientPairs)
            {
                // Map config Currency to wallet Currency
                var walletCurrency = MapConfigCurrency(configCurrency);

                // Each config currency is first mapped to the wallet's currency type, because the
                // wallet service takes its own enum.
                var balance = await _walletService.GetBalanceAsync(
                    address,
                    walletCurrency);

                // Balances are summed per wallet currency across addresses: USDC balances of 10.00
                // and 2.50 on two addresses give 12.50 USDC.
                if (balanceByCurrency.TryGetValue(walletCurrency, out var existing))
                    balanceByCurrency[walletCurrency] = existing + balance;
                else
                    balanceByCurrency[walletCurrency] = balance;
            }

            // Build summary string showing balances by currency
            var parts = balanceByCurrency
                .Where(kvp => kvp.Value > 0)
                .OrderByDescending(kvp => kvp.Value)
                .Select(kvp => $"{kvp.Value:F2} {kvp.Key}");

            // Only positive totals are listed, largest first, each with two decimals in the
            // current culture, so {USDC 12.5, XLM 3} becomes "12.50 USDC, 3.00 XLM"; if none is
            // positive the summary is "0.00".
            RecipientBalanceSummary = parts.Any()
                ? string.Join(", ", parts)
                : "0.00";
        }
        catch (Exception ex)
        {
            // One failed balance lookup abandons the whole summary and shows "Error", even if
            // other balances were fetched.
            _logger?.LogError(ex, "Failed to update recipient balances");
            RecipientBalanceSummary = "Error";
        }
        finally
        {
            // Runs on every exit path, including the early "No recipients" return above.
            IsLoadingRecipientBalances = false;
        }
    }

    /// <summary>
    /// Maps each configuration currency to the wallet's currency enum; any value other than the
    /// three listed falls back to XLM.
    /// </summary>
    private static Currency MapConfigCurrency(Configuration.Currency configCurrency) => configCurrency switch
    {
        Configuration.Currency.Stellar => Currency.XLM,
        Configuration.Currency.USDC => Currency.USDC,
        Configuration.Currency.EURC => Currency.EURC,
        _ => Currency.XLM
    };

    /// <summary>
    /// Updates the grouped instances collection
    /// </summary>
    private void UpdateGroupedInstances()
    {
        // Rebuilds the per-template groups from scratch on each call, so group view models are
        // never reused between updates.
        try
        {
            // Cleared first; if the grouping below throws, the collection stays empty or partly
            // filled and the error is only logged.
            GroupedInstances.Clear();

            // Instances with no template are left out, grouping is by template ID, and groups are
            // ordered by the name of the template on each group's first member.
            var grouped = Instances
                .Where(i => i.Instance.BrileVoTemplate != null)
                .GroupBy(i => i.Instance.BrileVoTemplate.Id)
                .OrderBy(g => g.First().Instance.BrileVoTemplate.Name);

            foreach (var group in grouped)
            {
                // Group name and icon come from the first member's template, since all members
                // share the same template ID.
                var template = group.First().Instance.BrileVoTemplate;
                // Per-group figures: all members counted, running members counted separately, and
                // the hourly cost summed over every member whether running or not, unlike the page
                // totals.
                var groupViewModel = new InstanceGroupViewModel
                {
                    GroupName = template.Name,
                    Icon = template.Icon,
                    TotalInstances = group.Count(),
                    RunningInstances = group.Count(i => i.Status == InstanceStatus.Running),
                    TotalHourlyCost = group.Sum(i => i.HourlyPrice),
                    Instances = new ObservableCollection<InstanceViewModel>(group.OrderBy(i => i.Name))
                };

                // Groups are added one at a time, so a bound view sees each group appear as it is
                // built.
                GroupedInstances.Add(groupViewModel);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only; no status message reaches the user.
            _logger?.LogError(ex, "Failed to update grouped instances");
        }
    }

    /// <summary>
    /// Flips between the flat list and the grouped view; both collections are already kept current,
    /// so nothing is rebuilt here.
    /// </summary>
    [RelayCommand]
    private void ToggleGroupedView()
    {
        // The generated setter raises the change notice that switches the bound view.
        ShowGroupedView = !ShowGroupedView;
        _logger?.LogInformation("Toggled grouped view: {ShowGrouped}", ShowGroupedView);
    }
}
