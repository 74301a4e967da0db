/*
 * Backs a page that searches GPU hosting offers for a chosen template, ranks them, and passes a
 * selected offer plus a funded machine account to whoever handles DeployRequested. Every reload
 * trigger (filter, provider, sort or mode change, or refresh) goes through LoadOffersAsync, which
 * restarts a 500 ms one-shot timer. The timer handler runs ActualLoadOffersAsync, which builds
 * criteria from the filters and the template floor, queries IHostingService, rebuilds the provider
 * list and offer collections on the UI thread, and raises change notices for the three smart
 * picks. _isLoadingOffers and _reloadPending are shared by these paths, so a request made during a
 * load runs once after that load ends. Selection commands, several also exposed as MCP tools, wait
 * for offers and machine accounts, pick an offer and call Deploy, which raises an event instead of
 * provisioning anything itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Timers;
using CaldaDex.Models.Account;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Templates;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;
using CaldaDex.Services.BrileVo;
using CaldaDex.ViewModels.Controls;
using CaldaDex.Views.Dialogs;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Pages;

[McpServerToolType]
public partial class OfferSelectionPageViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// All services are optional. With no hosting service a load only toggles IsLoading and the
    /// status text, and with no wallet service the account list stays empty.
    /// </summary>
    private readonly IHostingService? _deploymentService;
    private readonly IWalletService? _walletService;
    private readonly IAppSettingsService? _appSettingsService;
    private readonly Microsoft.Extensions.Logging.ILogger<OfferSelectionPageViewModel>? _logger;

    // Auto-refresh timer for search criteria changes
    private readonly System.Timers.Timer _loadOffersTimer;
    /// <summary>
    /// _isLoadingOffers is true from the start of a timer-driven load until that load ends.
    /// _reloadPending records that a load was requested and not yet started. Together they keep
    /// loads from overlapping and collapse bursts of requests into one run.
    /// </summary>
    private bool _isLoadingOffers;
    private bool _reloadPending;

    /// <summary>
    /// The McpState attributes expose these values to MCP clients under the given keys.
    /// _isSimpleMode is the only field here that is also marked as editable.
    /// </summary>
    [ObservableProperty] [McpState("is_loading", "Whether the page is currently loading offers")] private bool _isLoading;
    [ObservableProperty] [McpState("status_message", "Current status message displayed to user")] private string? _statusMessage;
    [ObservableProperty] [McpState("selected_template_name", "Name of the selected deployment template")] private BrileVoTemplate? _selectedTemplate;
    [ObservableProperty] [McpState("selected_offer_id", "ID of the currently selected offer")] private OfferViewModel? _selectedOffer;
    /// <summary>
    /// Changing either of these through its property schedules a reload through the generated
    /// On...Changed partial methods further down.
    /// </summary>
    [ObservableProperty] private ProviderOption? _selectedProvider;
    [ObservableProperty] private SortOption? _selectedSortOption;
    /// <summary>
    /// Nothing in this class reads the property once the constructor has set it. Loads build their
    /// criteria fresh from FilterViewModel in CreateSearchCriteria.
    /// </summary>
    [ObservableProperty] private SearchCriteria _currentSearchCriteria;
    [ObservableProperty] [McpState("is_simple_mode", "Whether the UI is in simple mode (vs advanced mode). Set to false for location/region-specific requirements")]
    [McpEditable("is_simple_mode", "Toggle between simple and advanced mode. Use advanced (false) when user needs specific location or region")]
    private bool _isSimpleMode = true;
    /// <summary>
    /// Deploy refuses to raise DeployRequested while this is null, so a funded account is required
    /// before any deployment.
    /// </summary>
    [ObservableProperty] [McpState("selected_machine_account", "Currently selected machine account for receiving funds")] private AccountInfo? _selectedMachineAccount;

    public override string PageName => "Select Server Offer";
    public override string PageDescription => "Choose a server offer for deployment";

    /// <summary>
    /// Identifies this page as an MCP area that sits under the "app" area.
    /// </summary>
    public string McpAreaId => "page.offer_selection";
    public string McpDescription => "Browse and select GPU server offers with filtering and sorting options";
    public string? McpParentAreaId => "app";

    public SearchCriteriaFilterViewModel FilterViewModel { get; }

    /// <summary>
    /// Falls back to BestValue only when no sort option is selected. The constructor preselects
    /// "Lowest Price", so that is the starting value.
    /// </summary>
    public SearchSortOrder SortBy => SelectedSortOption?.Value ?? SearchSortOrder.BestValue;

    // Inverse of IsSimpleMode for UI bindings
    public bool IsAdvancedMode
    {
        // The setter goes through IsSimpleMode, so its change handler raises the IsAdvancedMode
        // notice and schedules a reload. This property needs no notification of its own.
        get => !IsSimpleMode;
        set => IsSimpleMode = !value;
    }
    public ObservableCollection<ProviderOption> AvailableProviders { get; } = new();
    /// <summary>
    /// Filled only by LoadAvailableMachineAccountsAsync with accounts that hold a secret key and a
    /// positive balance.
    /// </summary>
    [McpState("available_machine_accounts", "List of available machine accounts with non-zero balance")]
    public ObservableCollection<AccountInfo> AvailableMachineAccounts { get; } = new();


    /// <summary>
    /// The constructor picks the default by index (SortOptions[1]), so reordering this list changes
    /// which sort the page starts with.
    /// </summary>
    public List<SortOption> SortOptions { get; } = new()
    {
        new SortOption("Best Value", SearchSortOrder.BestValue),
        new SortOption("Lowest Price", SearchSortOrder.Price),
        new SortOption("Highest Performance", SearchSortOrder.Performance),
        new SortOption("Highest Reliability", SearchSortOrder.Reliability),
        new SortOption("Best Location", SearchSortOrder.Location)
    };

    /// <summary>
    /// selectedTemplate is used with the null-forgiving operator during loads and in Deploy, so a
    /// template is expected here. startInSimpleMode decides whether CreateSearchCriteria applies
    /// the template's GPU model, count and CUDA constraints.
    /// </summary>
    public OfferSelectionPageViewModel(BrileVoTemplate selectedTemplate,
        IHostingService? deploymentService = null,
        IWalletService? walletService = null,
        IAppSettingsService? appSettingsService = null,
        Microsoft.Extensions.Logging.ILogger<OfferSelectionPageViewModel>? logger = null,
        bool startInSimpleMode = true)
    {
        // Initialize auto-refresh timer
        _loadOffersTimer = new System.Timers.Timer(500); // 500ms debounce
        // Elapsed is raised on a thread-pool thread, which is why the load later marshals
        // collection changes through Dispatcher.UIThread.
        _loadOffersTimer.Elapsed += OnLoadOffersTimerElapsed;
        // With AutoReset off, each Start gives exactly one Elapsed. Stop then Start in
        // LoadOffersAsync therefore restarts the 500 ms wait, so a burst of changes produces one
        // load.
        _loadOffersTimer.AutoReset = false;

        _deploymentService = deploymentService;
        _walletService = walletService;
        _appSettingsService = appSettingsService;
        _logger = logger;
        // Backing fields are assigned directly so the generated change handlers do not fire during
        // construction. Setting the sort option through its property would schedule a reload
        // before FilterViewModel exists.
        _selectedTemplate = selectedTemplate;
        _currentSearchCriteria = SearchCriteria.ForBrileVo();
        _isSimpleMode = startInSimpleMode;

        // Set default sort option
        _selectedSortOption = SortOptions[1]; // Lowest Price

        // FilterViewModel is the editable requirements source; any change to it reloads offers.
        FilterViewModel = new SearchCriteriaFilterViewModel();
        // The expression lambda drops the Task returned by LoadOffersAsync. That method only
        // schedules the timer and finishes synchronously, so nothing is left running.
        FilterViewModel.CriteriaChanged += (_, _) => LoadOffersAsync();

        AvailableOffers = new ObservableCollection<OfferViewModel>();
        FilteredOffers = new ObservableCollection<OfferViewModel>();

        // Both calls start without being awaited. The offer load only arms the timer, while the
        // account load runs in the background and fills AvailableMachineAccounts when the wallet
        // answers.
        _ = LoadOffersAsync();
        _ = LoadAvailableMachineAccountsAsync();
    }

    /// <summary>
    /// This value is computed, so SelectOffer raises its change notice by hand.
    /// </summary>
    public bool HasSelectedOffer => SelectedOffer != null;
    /// <summary>
    /// An offer whose Compatibility is null counts as compatible. The same rule is used in
    /// RebuildFilteredOffers and in the status count.
    /// </summary>
    private IEnumerable<OfferViewModel> CompatibleOffers
        => AvailableOffers.Where(o => o.Compatibility?.IsCompatible ?? true);

    /// <summary>
    /// Disposes resources used by this ViewModel
    /// </summary>
    public void Dispose()
    {
        // Stopping the timer means any request still waiting in the 500 ms window never loads. A
        // load already running is not cancelled.
        _loadOffersTimer?.Stop();
        _loadOffersTimer?.Dispose();
    }

    #region Auto-refresh Timer Methods

    /// <summary>
    /// Runs on a thread-pool thread because System.Timers.Timer raises Elapsed there. Being async
    /// void, any exception that escaped would end the process, so all failures stop at the catch.
    /// _isLoadingOffers stays true for the whole awaited load, including its 2-second status delay,
    /// and a reload requested in that window is scheduled once it ends.
    /// </summary>
    private async void OnLoadOffersTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            // Clearing _reloadPending before the await means that any LoadOffersAsync call made
            // during the load sets it again, and the finally block picks that up.
            _isLoadingOffers = true;
            _reloadPending = false;
            await ActualLoadOffersAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading offers");
        }
        finally
        {
            _isLoadingOffers = false;
            // Schedules one more debounced load if a request arrived while this one ran, including
            // during the 2-second status delay at the end of ActualLoadOffersAsync.
            if (_reloadPending) _ = LoadOffersAsync();
        }
    }

    /// <summary>
    /// Runs one full search, rebuilding providers, AvailableOffers and FilteredOffers and then
    /// reporting counts. IsLoading stays true until the search and UI updates finish, and the
    /// status text is cleared 2 seconds later.
    /// </summary>
    private async Task ActualLoadOffersAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading available GPU offers...";

            _logger?.LogInformation("Loading offers for template: {TemplateName}", SelectedTemplate!.Name);

            if (_deploymentService != null)
            {
                // Criteria are rebuilt on every load, so the current filters, sort order, template
                // minimums and mode are all reflected.
                var searchCriteria = CreateSearchCriteria();
                var allOffers = await _deploymentService.SearchOffersAsync(searchCriteria);

                // Derive distinct provider names from offer data — not hardcoded
                var providerTypes = allOffers
                    .Select(o => o.Provider?.ProviderDisplayName)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Distinct()
                    .OrderBy(p => p)
                    .ToList();

                // The provider list is rebuilt only when the set of names changes or the list is
                // empty, so a reload with the same providers keeps the user's pick. ProviderOption
                // is a record, so reselecting an equal option raises no change. A change that does
                // fire lands while _isLoadingOffers is true. This load already filters by the
                // provider picked here (below), so that change schedules no second load; a reload
                // requested earlier in the load still runs.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Sets are compared so that order does not matter. The incoming names are
                    // already distinct and sorted alphabetically, and "All Providers" (null type)
                    // always comes first in the rebuilt list.
                    var existingTypes = AvailableProviders.Select(p => p.ProviderType).ToHashSet();
                    var newTypes = providerTypes.ToHashSet();
                    if (!existingTypes.SetEquals(newTypes) || AvailableProviders.Count == 0)
                    {
                        var reloadWasPending = _reloadPending;
                        var previousSelection = SelectedProvider;
                        AvailableProviders.Clear();
                        AvailableProviders.Add(new ProviderOption("All Providers", null));
                        foreach (var provider in providerTypes)
                        {
                            AvailableProviders.Add(new ProviderOption(provider!, provider));
                        }

                        // On the first build, "Vast.ai" is preferred if some offer lists that
                        // provider. Otherwise the first entry, "All Providers", is used.
                        if (previousSelection == null)
                        {
                            var defaultProvider = AvailableProviders
                                .FirstOrDefault(p => p.ProviderType == "Vast.ai");
                            SelectedProvider = defaultProvider ?? AvailableProviders.FirstOrDefault();
                        }
                        else
                        {
                            // Matching is by ProviderType, not by instance, because the old
                            // options were just cleared. If the previous provider vanished from
                            // the results, the selection falls back to "All Providers".
                            SelectedProvider = AvailableProviders
                                .FirstOrDefault(p => p.ProviderType == previousSelection.ProviderType)
                                ?? AvailableProviders.FirstOrDefault();
                        }
                        // Restores the flag as it stood before the SelectedProvider assignment,
                        // which may have set it through OnSelectedProviderChanged. Only a request
                        // made earlier in this load survives.
                        _reloadPending = reloadWasPending;
                    }
                });

                // Provider filtering happens here on the client, after the search. A null
                // ProviderType ("All Providers") keeps the full result list.
                var filteredOffers = SelectedProvider?.ProviderType != null
                    ? allOffers.Where(o => o.Provider?.ProviderDisplayName == SelectedProvider.ProviderType).ToList()
                    : allOffers;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AvailableOffers.Clear();
                    foreach (var offer in filteredOffers)
                    {
                        var offerViewModel = new OfferViewModel(offer);
                        // Each offer is checked against the selected template. The result decides
                        // whether the offer appears in FilteredOffers and whether it can become a
                        // smart pick.
                        offerViewModel.Compatibility = OfferCompatibilityChecker.Check(offer, SelectedTemplate);
                        AvailableOffers.Add(offerViewModel);
                    }
                    RebuildFilteredOffers();
                });

                // Example: 10 offers of which 7 are compatible gives "Found 7 compatible / 10
                // total offers", while 10 of 10 gives "Found 10 available offers".
                var compatibleCount = AvailableOffers.Count(o => o.Compatibility?.IsCompatible ?? true);
                StatusMessage = compatibleCount == AvailableOffers.Count
                    ? $"Found {AvailableOffers.Count} available offers"
                    : $"Found {compatibleCount} compatible / {AvailableOffers.Count} total offers";
                _logger?.LogInformation("Loaded {Count} offers for template selection (filtered by {Provider})",
                    AvailableOffers.Count, SelectedProvider?.DisplayName ?? "All");

                // The three smart picks are computed properties over AvailableOffers, so bindings
                // only refresh when these notices are raised after the rebuild.
                OnPropertyChanged(nameof(LowestPriceOffer));
                OnPropertyChanged(nameof(BestValueOffer));
                OnPropertyChanged(nameof(HighestPerformanceOffer));
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load offers for template: {TemplateId}", SelectedTemplate!.Id);
            StatusMessage = "Failed to load offers";
        }
        finally
        {
            // IsLoading drops before the delay, so EnsureOffersLoaded, which waits on
            // _isLoadingOffers, still waits out these extra 2 seconds.
            IsLoading = false;

            // Auto-hide status message after 2 seconds
            await Task.Delay(2000);
            // Clears whatever message is showing at that moment, not only the loading message.
            // This includes a message set elsewhere during the 2-second window.
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Despite the name, this method only schedules a load: it contains no await and completes
    /// synchronously. Awaiting it never waits for offers to arrive.
    /// </summary>
    private async Task LoadOffersAsync()
    {
        _reloadPending = true;
        // A request made during a load only leaves _reloadPending set, and
        // OnLoadOffersTimerElapsed starts a new timer run when the current load ends.
        if (_isLoadingOffers) return; // Deferred until the running load ends

        // Restarting the timer pushes the load 500 ms past the latest request.
        _loadOffersTimer.Stop();
        _loadOffersTimer.Start();
    }

    partial void OnSelectedProviderChanged(ProviderOption? value)
    {
        _ = LoadOffersAsync();
    }

    /// <summary>
    /// SortBy is derived from this option, so its notice is raised by hand before the reload
    /// re-sorts on the server.
    /// </summary>
    partial void OnSelectedSortOptionChanged(SortOption? value)
    {
        OnPropertyChanged(nameof(SortBy));
        _ = LoadOffersAsync();
    }

    /// <summary>
    /// Mode changes alter the criteria CreateSearchCriteria builds, because template GPU
    /// constraints are applied only in simple mode, so offers are fetched again.
    /// </summary>
    partial void OnIsSimpleModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAdvancedMode));
        _ = LoadOffersAsync();
    }
    #endregion

    public ObservableCollection<OfferViewModel> AvailableOffers { get; }
    public ObservableCollection<OfferViewModel> FilteredOffers { get; }

    public bool ShowIncompatibleOffers
    {
        // With no settings object the getter reads false, so only compatible offers are shown. The
        // setter then does nothing.
        get => _appSettingsService?.Settings?.ShowIncompatibleOffers ?? false;
        set
        {
            if (_appSettingsService?.Settings == null) return;
            if (_appSettingsService.Settings.ShowIncompatibleOffers == value) return;
            // Writes straight into the shared settings object. Nothing here saves it. The filtered
            // list is then rebuilt without another search.
            _appSettingsService.Settings.ShowIncompatibleOffers = value;
            OnPropertyChanged(nameof(ShowIncompatibleOffers));
            RebuildFilteredOffers();
        }
    }

    /// <summary>
    /// True when a search returned offers but all were hidden as incompatible. Example: 4 offers,
    /// all incompatible, with ShowIncompatibleOffers off.
    /// </summary>
    public bool AllOffersFiltered => AvailableOffers.Count > 0 && FilteredOffers.Count == 0;

    /// <summary>
    /// Projects every loaded offer, incompatible ones included, into anonymous objects for MCP
    /// state. The list is built anew on each read.
    /// </summary>
    [McpState("available_offers", "List of available offers with ID, GPU model, hourly price, and location")]
    public List<object> AvailableOfferSummaries =>
        AvailableOffers.Select(o => new { o.Id, o.GpuModel, o.HourlyPrice, o.Location, o.Specifications, o.UptimePercentage }).Cast<object>().ToList();

    /// <summary>
    /// Fills FilteredOffers with the same OfferViewModel instances held in AvailableOffers, so
    /// selection flags show in both collections.
    /// </summary>
    private void RebuildFilteredOffers()
    {
        FilteredOffers.Clear();
        bool showInvalid = ShowIncompatibleOffers;
        foreach (var offer in AvailableOffers)
        {
            bool isCompatible = offer.Compatibility?.IsCompatible ?? true;
            if (showInvalid || isCompatible)
                FilteredOffers.Add(offer);
        }
        OnPropertyChanged(nameof(AllOffersFiltered));
    }

    // --- Smart pick computed properties ---

    public OfferViewModel? LowestPriceOffer => ComputeSmartPicks().lowest;
    public OfferViewModel? BestValueOffer => ComputeSmartPicks().bestValue;
    public OfferViewModel? HighestPerformanceOffer => ComputeSmartPicks().highest;

    /// <summary>
    /// Picks distinct offers for the three cards when there are enough compatible offers, falling
    /// back to the whole compatible pool when exclusions leave nothing. Example: A at 0.50 with a
    /// 3090 and B at 1.00 with an H100. Lowest is A and best value is chosen from [B], giving B.
    /// The pool for highest is empty, so highest falls back to the full pool and is also B.
    /// </summary>
    private (OfferViewModel? lowest, OfferViewModel? bestValue, OfferViewModel? highest) ComputeSmartPicks()
    {
        var compatOffers = CompatibleOffers.ToList();
        if (compatOffers.Count == 0) return (null, null, null);

        var lowest = compatOffers.OrderBy(o => o.HourlyPrice).FirstOrDefault();

        var remaining = compatOffers.Where(o => o != lowest).ToList();
        // The fallback also covers a single compatible offer, which then becomes both the
        // lowest-price and the best-value pick.
        var bestValue = SelectBestValue(remaining) ?? SelectBestValue(compatOffers);

        var remainingForHighest = compatOffers.Where(o => o != lowest && o != bestValue).ToList();
        // Ranks by the coarse GPU score, then by uptime to break ties between GPUs in the same
        // tier.
        var highest = remainingForHighest
            .OrderByDescending(o => GetGpuScore(o.GpuModel))
            .ThenByDescending(o => o.UptimePercentage)
            .FirstOrDefault()
            ?? compatOffers.OrderByDescending(o => GetGpuScore(o.GpuModel))
                .ThenByDescending(o => o.UptimePercentage)
                .FirstOrDefault();

        return (lowest, bestValue, highest);
    }

    [RelayCommand]
    [Description("Select an offer and immediately start deployment")]
    private void SelectOfferAndDeploy(OfferViewModel offer)
    {
        // Deploy's Task is not awaited, so this command returns once Deploy reaches its first
        // await, the wait for machine accounts.
        SelectOffer(offer);
        Deploy();
    }

    /// <summary>
    /// Only one offer in AvailableOffers is flagged at a time. An offer that is not in that list
    /// still gets flagged and selected.
    /// </summary>
    [RelayCommand]
    [Description("Select an offer for deployment")]
    private void SelectOffer(OfferViewModel offer)
    {
        // Clear previous selection
        foreach (var o in AvailableOffers)
        {
            o.IsSelected = false;
        }

        // Select new offer
        offer.IsSelected = true;
        SelectedOffer = offer;
        OnPropertyChanged(nameof(HasSelectedOffer));

        _logger?.LogInformation("Selected offer: {OfferId} - {GpuModel}", offer.Id, offer.GpuModel);
    }

    [RelayCommand]
    [Description("Select an offer by ID and deploy")]
    [McpTool("select_offer_by_id", "Select offer by ID and START INSTANCE PROVISIONING. Only call once - creates billable instance on provider.", NavigatesTo = "page.deployment_success")]
    private void SelectOfferById(string offerId)
    {
        var offer = AvailableOffers.FirstOrDefault(o =>
            o.Id.Equals(offerId, StringComparison.OrdinalIgnoreCase));

        if (offer != null)
        {
            SelectOffer(offer);
            Deploy();
        }
        else
        {
            _logger?.LogWarning("Offer not found: {OfferId}. Available: {Available}",
                offerId, string.Join(", ", AvailableOffers.Select(o => o.Id)));
        }
    }

    [RelayCommand]
    [Description("Refresh the list of available offers")]
    private async Task RefreshOffers()
    {
        await LoadOffersAsync();
    }

    [RelayCommand]
    [Description("Reset all filters to default values")]
    private async Task ResetFilters()
    {
        try
        {
            _logger?.LogInformation("Resetting filters to defaults");
            // The explicit reload below and any reload the reset itself causes restart the same
            // timer, so they fold into one load.
            FilterViewModel.ResetToDefaults();
            await LoadOffersAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to reset filters");
        }
    }

    [RelayCommand]
    [Description("Navigate back to template selection")]
    private void Back()
    {
        _logger?.LogInformation("Back button clicked from offer selection");
        // Raises the event only. Navigation is left to the subscriber.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    [Description("START INSTANCE PROVISIONING with selected offer. Creates billable instance - do not call if you already used select_lowest_price/select_best_value/select_highest_performance/select_offer_by_id")]
    private async Task Deploy()
    {
        if (SelectedOffer == null)
        {
            _logger?.LogWarning("No offer selected for deployment");
            return;
        }

        // Wait for machine accounts to finish loading and select a funded account
        await EnsureMachineAccountsLoaded();

        if (SelectedMachineAccount == null)
        {
            _logger?.LogWarning("No funded machine account available for deployment");
            // Set before the early return so the user sees why nothing happened. The auto-hide in
            // ActualLoadOffersAsync can clear it if a load finishes within that window.
            StatusMessage = "Cannot deploy: no funded machine account selected. Add a funded account in the Wallet tab.";
            return;
        }

        _logger?.LogInformation("Starting deployment with template: {TemplateName}, offer: {OfferId}, machineAccount: {MachineAccount}",
            SelectedTemplate!.Name, SelectedOffer.Id, SelectedMachineAccount.PublicKey);

        // With no subscriber, nothing happens beyond the log entry above.
        DeployRequested?.Invoke(this, (SelectedTemplate, SelectedOffer, SelectedMachineAccount));
    }

    [RelayCommand]
    [Description("Toggle between simple and advanced view modes. Use advanced mode when user has specific requirements like location, region, or detailed specifications")]
    private void ToggleViewMode()
    {
        // Routes through the property so OnIsSimpleModeChanged reloads offers with the changed
        // criteria.
        IsSimpleMode = !IsSimpleMode;
        _logger?.LogInformation("Toggled view mode to: {Mode}", IsSimpleMode ? "Simple" : "Advanced");
    }

    [RelayCommand]
    [Description("Select and deploy the lowest price offer")]
    [McpTool("select_lowest_price", "Select cheapest offer and START INSTANCE PROVISIONING. Only call once - creates billable instance on provider. Do not call deploy separately.", NavigatesTo = "page.deployment_success")]
    private async Task SelectLowestPrice()
    {
        // Make sure offers are loaded
        await EnsureOffersLoaded();

        // Make sure machine accounts are loaded
        await EnsureMachineAccountsLoaded();

        // Ranks compatible offers only, like LowestPriceOffer.
        var cheapestOffer = CompatibleOffers
            .OrderBy(o => o.HourlyPrice)
            .FirstOrDefault();

        if (cheapestOffer != null)
        {
            SelectOffer(cheapestOffer);
            _logger?.LogInformation("Selected lowest price offer: {OfferId} at ${Rate}/hr, machineAccount: {Account}",
                cheapestOffer.Id, cheapestOffer.HourlyPrice, SelectedMachineAccount?.PublicKey ?? "none");
            // Deploy is not awaited. Accounts were already waited for above, so its own wait
            // returns as soon as at least one account is present.
            Deploy();
        }
    }

    [RelayCommand]
    [Description("Select and deploy the best value offer")]
    [McpTool("select_best_value", "Select best value offer and START INSTANCE PROVISIONING. Only call once - creates billable instance on provider. Do not call deploy separately.", NavigatesTo = "page.deployment_success")]
    private async Task SelectBestValue()
    {
        // Make sure offers are loaded
        await EnsureOffersLoaded();

        // Make sure machine accounts are loaded
        await EnsureMachineAccountsLoaded();

        // ComputeSmartPicks runs in full here, so the pick reflects the offers loaded once
        // EnsureOffersLoaded returns.
        var bestValueOffer = BestValueOffer;

        if (bestValueOffer != null)
        {
            SelectOffer(bestValueOffer);
            _logger?.LogInformation("Selected best value offer: {OfferId} - {Uptime}% uptime at ${Rate}/hr, machineAccount: {Account}",
                bestValueOffer.Id, bestValueOffer.UptimePercentage, bestValueOffer.HourlyPrice, SelectedMachineAccount?.PublicKey ?? "none");
            Deploy();
        }
    }

    [RelayCommand]
    [Description("Select and deploy the highest performance offer")]
    [McpTool("select_highest_performance", "Select highest performance offer and START INSTANCE PROVISIONING. Only call once - creates billable instance on provider. Do not call deploy separately.", NavigatesTo = "page.deployment_success")]
    private async Task SelectHighestPerformance()
    {
        // Make sure offers are loaded
        await EnsureOffersLoaded();

        // Make sure machine accounts are loaded
        await EnsureMachineAccountsLoaded();

        // Same ranking as the highest-performance card, but over every compatible offer with no
        // distinct-pick exclusions.
        var highestPerfOffer = CompatibleOffers
            .OrderByDescending(o => GetGpuScore(o.GpuModel))
            .ThenByDescending(o => o.UptimePercentage)
            .FirstOrDefault();

        if (highestPerfOffer != null)
        {
            SelectOffer(highestPerfOffer);
            _logger?.LogInformation("Selected highest performance offer: {OfferId} - {GpuModel}, {Uptime}% uptime, machineAccount: {Account}",
                highestPerfOffer.Id, highestPerfOffer.GpuModel, highestPerfOffer.UptimePercentage, SelectedMachineAccount?.PublicKey ?? "none");
            Deploy();
        }
    }

    /// <summary>
    /// Schedules a load when the list is empty and no load is running, then waits for any scheduled
    /// or running load to finish. Offers may still be absent on return.
    /// </summary>
    private async Task EnsureOffersLoaded()
    {
        if (AvailableOffers.Count == 0 && !IsLoading)
        {
            await LoadOffersAsync();
        }
        // LoadOffersAsync sets _reloadPending synchronously, so this loop sees the request before
        // the timer fires and polls every 100 ms until both flags are clear.
        while (_reloadPending || _isLoadingOffers)
            await Task.Delay(100);
    }

    /// <summary>
    /// Polls up to 20 times at 100 ms intervals and stops as soon as any account appears. If the
    /// wallet returned no funded accounts, the full 2 seconds pass.
    /// </summary>
    private async Task EnsureMachineAccountsLoaded()
    {
        // Wait briefly for machine accounts to finish loading if they're currently loading
        int attempts = 0;
        while (AvailableMachineAccounts.Count == 0 && attempts < 20) // Wait up to 2 seconds
        {
            await Task.Delay(100);
            attempts++;
        }

        // Auto-select the first machine account if none is selected
        if (SelectedMachineAccount == null && AvailableMachineAccounts.Count > 0)
        {
            // Falls back to the first account only when nothing is selected, so a choice already
            // made by the user or an MCP client is kept.
            SelectedMachineAccount = AvailableMachineAccounts[0];
        }
    }

    private SearchCriteria CreateSearchCriteria()
    {
        // SortBy goes to the search service, so offers arrive in the chosen order and the
        // client-side provider filter keeps that order.
        var criteria = FilterViewModel.ToSearchCriteria();
        criteria.SortBy = SortBy;

        // Constrain by template minimum specs — use Math.Max so user filters can only
        // tighten requirements, never loosen below the template floor.
        var specs = SelectedTemplate?.MinimumSpecs;
        if (specs == null) return criteria;

        // Example: a user filter of null and a template value of 16 gives 16. A user filter of 24
        // gives 24. A null filter counts as 0 before the comparison.
        criteria.MinGpuMemoryGB = Math.Max(criteria.MinGpuMemoryGB ?? 0, specs.MinGpuMemoryGB);
        criteria.MinMemoryGB = Math.Max(criteria.MinMemoryGB ?? 0, specs.MinRamGB);
        criteria.MinStorageGB = Math.Max(criteria.MinStorageGB ?? 0, specs.MinDiskGB);

        // Template GPU model lists, count limits and compute or CUDA requirements apply only in
        // simple mode. In advanced mode only the memory and storage floors above come from the
        // template.
        if (IsSimpleMode)
        {
            // Strip wildcard entries like "Tesla-*" before sending to the API.
            if (specs.ExcludedGpuModels?.Count > 0)
            {
                // Example: ["A100", "Tesla-*"] sends ["A100"]. If every entry is a wildcard or
                // empty, the user's own list is left untouched instead of being cleared.
                var concreteExclusions = specs.ExcludedGpuModels
                    .Where(m => !string.IsNullOrEmpty(m) && !m.Contains('*'))
                    .ToList();
                if (concreteExclusions.Count > 0) criteria.ExcludedGpuModels = concreteExclusions;
            }

            if (specs.SupportedGpuModels?.Count > 0)
            {
                var concreteSupported = specs.SupportedGpuModels
                    .Where(m => !string.IsNullOrEmpty(m) && !m.Contains('*'))
                    .ToList();
                if (concreteSupported.Count > 0) criteria.PreferredGpuModels = concreteSupported;
            }

            if (specs.MinGpuCount.HasValue)
                criteria.MinNumGpus = Math.Max(criteria.MinNumGpus ?? 0, specs.MinGpuCount.Value);

            // The tighter ceiling wins. Example: a user maximum of 8 and a template maximum of 4
            // gives 4, and with no user maximum the template's 4 is used.
            if (specs.MaxGpuCount.HasValue)
                criteria.MaxNumGpus = criteria.MaxNumGpus.HasValue
                    ? Math.Min(criteria.MaxNumGpus.Value, specs.MaxGpuCount.Value)
                    : specs.MaxGpuCount.Value;

            // Unlike the numeric floors, these string and CUDA values replace any user-supplied
            // value outright rather than being compared with it.
            if (!string.IsNullOrEmpty(specs.MinComputeCapability))
                criteria.MinComputeCapability = specs.MinComputeCapability;

            if (!string.IsNullOrEmpty(specs.MaxComputeCapability))
                criteria.MaxComputeCapability = specs.MaxComputeCapability;

            if (!string.IsNullOrEmpty(specs.MinCudaDriverVersion))
                criteria.MinCudaDriverVersion = specs.MinCudaDriverVersion;

            if (specs.MinCudaVersion.HasValue)
                criteria.MinCudaVersion = specs.MinCudaVersion;
        }

        return criteria;
    }

    /// <summary>
    /// Match order matters because the first substring hit wins. "RTX 4090" scores 800, and any
    /// model matching none of the listed names scores 100, so scores range from 100 to 1000.
    /// </summary>
    private int GetGpuScore(string gpuModel)
    {
        var gpu = gpuModel.ToUpper();
        if (gpu.Contains("H100")) return 1000;
        if (gpu.Contains("A100")) return 900;
        if (gpu.Contains("4090")) return 800;
        if (gpu.Contains("3090")) return 700;
        if (gpu.Contains("4080")) return 600;
        if (gpu.Contains("3080")) return 500;
        return 100;
    }

    /// <summary>
    /// Prefers offers that meet the template's memory minimums and have at least 90% uptime. If
    /// none qualify, every offer in the pool competes. Offers scored 0 or below, including any
    /// whose score calculation failed, are dropped.
    /// </summary>
    private OfferViewModel? SelectBestValue(IList<OfferViewModel> pool)
    {
        if (pool.Count == 0) return null;
        var viable = pool.Where(MeetsMinimumTemplateRequirements).ToList();
        if (viable.Count == 0)
            viable = pool.ToList();

        return viable
            .Select(offer => new { Offer = offer, Score = CalculateValueScore(offer) })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .FirstOrDefault()?.Offer;
    }

    private bool MeetsMinimumTemplateRequirements(OfferViewModel offer)
    {
        // With no template specs, every offer counts as viable.
        if (SelectedTemplate?.MinimumSpecs == null)
            return true;

        var minimumSpecs = SelectedTemplate.MinimumSpecs;
        // Memory is parsed from the display string, so the parsers' defaults of 8 GB VRAM and 16
        // GB RAM apply when a figure is missing.
        int gpuMemoryGB = ExtractGpuMemoryFromSpecs(offer.Specifications);
        int systemMemoryGB = ExtractSystemMemoryFromSpecs(offer.Specifications);
        
        bool gpuMemoryOk = gpuMemoryGB >= minimumSpecs.MinGpuMemoryGB;
        bool systemMemoryOk = systemMemoryGB >= minimumSpecs.MinRamGB;
        
        bool hasHighUptime = offer.UptimePercentage >= 90;
        
        return gpuMemoryOk && systemMemoryOk && hasHighUptime;
    }

    /// <summary>
    /// Normalizes against all of AvailableOffers, incompatible ones included. Example: with a
    /// maximum price of 2.00, an offer at 0.50 scores a price term of 0.75. A 4090 against an H100
    /// maximum scores 0.8, and 95% uptime against a 99% maximum scores about 0.96. The total is 0.3
    /// + 0.28 + 0.24, about 0.82.
    /// </summary>
    private double CalculateValueScore(OfferViewModel offer)
    {
        try
        {
            var maxPrice = AvailableOffers.Max(o => o.HourlyPrice);
            var maxGpuScore = AvailableOffers.Max(o => GetGpuScore(o.GpuModel));
            // The floor of 1 keeps the uptime term from dividing by zero when every offer reports
            // 0% uptime.
            var maxUptime = Math.Max(AvailableOffers.Max(o => o.UptimePercentage), 1);

            var priceScore = maxPrice > 0 ? (double)(maxPrice - offer.HourlyPrice) / (double)maxPrice : 0;
            var performanceScore = maxGpuScore > 0 ? (double)GetGpuScore(offer.GpuModel) / maxGpuScore : 0;
            var uptimeScore = maxUptime > 0 ? (double)offer.UptimePercentage / maxUptime : 0;
            
            // Weighted combination: Price 40%, Performance 35%, Uptime 25%
            return (priceScore * 0.4) + (performanceScore * 0.35) + (uptimeScore * 0.25);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to calculate value score for offer {OfferId}", offer.Id);
            // An empty AvailableOffers makes Max throw, which lands here. A score of 0 is then
            // removed by the Score > 0 filter in SelectBestValue.
            return 0;
        }
    }

    private int ExtractGpuMemoryFromSpecs(string specifications)
    {
        try
        {
            // Extract GPU memory from specs like "24GB VRAM • 32GB RAM..."
            var parts = specifications.Split('•', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (part.Contains("VRAM", StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the first space-separated token and removes "GB". Example: "24GB VRAM"
                    // gives 24. A part whose token does not parse, such as "24.5GB", is skipped
                    // and the search moves on.
                    var numberPart = part.Trim().Split(' ')[0].Replace("GB", "");
                    if (int.TryParse(numberPart, out var gb))
                        return gb;
                }
            }
            // Used when no part names VRAM with a parsable whole number, and also when
            // specifications is null and the split throws.
            return 8; // Default fallback
        }
        catch
        {
            return 8;
        }
    }

    private int ExtractSystemMemoryFromSpecs(string specifications)
    {
        try
        {
            // Extract system memory from specs like "64GB RAM • 32 vCPUs..."
            var parts = specifications.Split('•', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // The VRAM exclusion is needed because "VRAM" contains "RAM", and without it the
                // GPU memory figure would be read as system memory.
                if (part.Contains("RAM", StringComparison.OrdinalIgnoreCase)
                    && !part.Contains("VRAM", StringComparison.OrdinalIgnoreCase))
                {
                    var numberPart = part.Trim().Split(' ')[0].Replace("GB", "");
                    if (int.TryParse(numberPart, out var gb))
                        return gb;
                }
            }
            // Returned when no RAM figure parses or the string cannot be split.
            return 16; // Default fallback
        }
        catch
        {
            return 16;
        }
    }

    [RelayCommand]
    [Description("Show full details for an offer before deploying")]
    private async Task ShowOfferDetail(OfferViewModel offer)
    {
        var dialog = new OfferDetailDialog(offer);
        // The dialog opens only under a classic desktop lifetime with a main window. Otherwise the
        // command silently does nothing.
        var window = Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

        if (window?.MainWindow != null)
        {
            var result = await dialog.ShowDialog<bool?>(window.MainWindow);
            // A true result means the dialog asked to deploy. Unlike the other select-and-deploy
            // paths, this one awaits Deploy.
            if (result == true)
            {
                SelectOffer(offer);
                await Deploy();
            }
        }
    }

    [McpTool("get_offer_details", "Get full raw details for an offer by ID")]
    [Description("Get full raw details for an offer by ID")]
    private string GetOfferDetails(string offerId)
    {
        var offer = AvailableOffers.FirstOrDefault(o =>
            o.Id.Equals(offerId, StringComparison.OrdinalIgnoreCase));
        // Covers an unknown ID, an offer without an original record, and empty raw details alike
        // with one message.
        if (offer?.OriginalOffer?.RawDetails == null || offer.OriginalOffer.RawDetails.Count == 0)
            return $"No details available for offer {offerId}";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Offer {offerId} - {offer.GpuModel}");
        sb.AppendLine(new string('-', 40));
        // Keys are sorted so the text lists fields in a stable order regardless of how the
        // dictionary holds them.
        foreach (var kvp in offer.OriginalOffer.RawDetails.OrderBy(k => k.Key))
        {
            sb.AppendLine($"{kvp.Key}: {kvp.Value}");
        }
        return sb.ToString();
    }

    private async Task LoadAvailableMachineAccountsAsync()
    {
        if (_walletService == null) return;

        try
        {
            // Without settings, the default NetworkType value is used.
            var currentNetwork = _appSettingsService?.Settings?.CurrentNetworkType ?? default(NetworkType);
            _logger?.LogInformation("Loading available machine accounts for network {Network}", currentNetwork);

            var networkAccounts = await _walletService.LoadAccountsByNetworkAsync(currentNetwork);

            // Filter to only accounts with private keys (machine accounts) and non-zero balance
            var machineAccounts = networkAccounts
                .Where(a => a.HasSecretKey && a.Balance > 0)
                .ToList();

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AvailableMachineAccounts.Clear();
                foreach (var account in machineAccounts)
                {
                    AvailableMachineAccounts.Add(account);
                }

                // Auto-select the first account if available and none is selected
                if (AvailableMachineAccounts.Count > 0 && SelectedMachineAccount == null)
                {
                    // Runs on the UI thread together with the list update, so bindings see the new
                    // list and the default selection together.
                    SelectedMachineAccount = AvailableMachineAccounts[0];
                }
            });

            _logger?.LogInformation("Loaded {Count} machine accounts with non-zero balance", AvailableMachineAccounts.Count);
        }
        catch (Exception ex)
        {
            // On failure the list stays empty, so a later Deploy waits its full 2 seconds and then
            // refuses with the no-funded-account message.
            _logger?.LogError(ex, "Failed to load machine accounts");
        }
    }

    public event EventHandler? BackRequested;
    /// <summary>
    /// The tuple carries everything a handler needs to start provisioning. Deploy raises the event
    /// only when an offer and a machine account are both selected.
    /// </summary>
    public event EventHandler<(BrileVoTemplate template, OfferViewModel offer, AccountInfo machineAccount)>? DeployRequested;

    #region Nested Classes

    /// <summary>
    /// Records compare by value, so an equal ProviderOption rebuilt during a load matches the old
    /// selection. A null ProviderType stands for "All Providers".
    /// </summary>
    public record ProviderOption(string DisplayName, string? ProviderType);
    public record SortOption(string DisplayName, SearchSortOrder Value);

    #endregion
}
