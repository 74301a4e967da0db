/*
 * Backs the marketplace page and exposes parts of it to MCP clients: it keeps two lists of
 * services, one added from the import screen and one fetched from each server in the marketplace
 * catalogue. It rebuilds the grouped ServerGroups collection from both lists whenever the search
 * text, category, imports, catalogue or an expiry changes. Active subscriptions come from BrileVo
 * access entries in secure storage, saved quotes from the library service, and the balance totals
 * from the wallet's managed accounts on the current network. The constructor starts all loads
 * without waiting, and each load catches and logs its own errors, so a missing or failing service
 * leaves that part empty rather than stopping the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models;
using CaldaDex.Models.Access;
using CaldaDex.Models.Account;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Import;
using CaldaDex.Services.Library;
using CaldaDex.Services.Marketplace;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels.Import;
using CaldaDex.Views.Dialogs;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels;

using CaldaDex.Services.Mcp.Attributes;
using System.ComponentModel;
using ModelContextProtocol.Server;

/// <summary>
/// View model for the Services/Marketplace page
/// </summary>
[McpServerToolType]
public partial class ServicesViewModel : ViewModelBase, IRefreshable, Services.Mcp.IMcpControllable
{
    /// <summary>
    /// Every dependency is nullable because the parameterless constructor sets none of them; each
    /// method that needs one checks for null and returns or skips that step.
    /// </summary>
    private readonly ILogger<ServicesViewModel>? _logger;
    private readonly ILibraryService? _libraryService;
    private readonly INavigationService? _navigationService;
    private readonly IBrileVoService? _brileVoService;
    private readonly IStatusService? _statusService;
    private readonly IWalletService? _walletService;
    private readonly ISecureStorage? _secureStorage;
    private readonly IServiceImportService? _serviceImportService;
    private readonly IMarketplaceService? _marketplaceService;
    private readonly IAppSettingsService? _appSettingsService;

    /// <summary>
    /// Holds the token of the most recent pending search; each new keystroke cancels the previous
    /// token before replacing it.
    /// </summary>
    private CancellationTokenSource? _searchDebounceTokenSource;
    /// <summary>
    /// Delay after the last change to SearchQuery before the groups are rebuilt.
    /// </summary>
    private const int SearchDebounceMilliseconds = 300;

    public override string PageName => "Marketplace";
    public override string PageDescription => "Browse and purchase API access";

    // IMcpControllable implementation
    public string McpAreaId => "services";
    public string McpDescription => "Browse and manage API marketplace - search services, manage subscriptions, and purchase access";
    public string? McpParentAreaId => "app";

    /// <summary>
    /// McpState-tagged properties are read-only state published to MCP clients under the given key;
    /// this count is first set to all stored subscriptions, then overwritten by UpdateTotalsAsync
    /// with only the non-expired ones.
    /// </summary>
    [McpState("active_subscriptions_count", "Number of active API subscriptions")]
    [ObservableProperty]
    private int _activeSubscriptionsCount;

    [McpState("monthly_spend", "Total monthly spend on API services")]
    [ObservableProperty]
    private decimal _monthlySpend;

    [McpState("api_calls_this_month", "Number of API calls made this month")]
    [ObservableProperty]
    private int _apiCallsThisMonth;

    /// <summary>
    /// Set only by UpdateManagedBalancesAsync, as the managed USDC total plus the managed EURC
    /// total.
    /// </summary>
    [McpState("available_credits", "Total available credits (USDC + EURC)")]
    [ObservableProperty]
    private decimal _availableCredits;

    [McpState("managed_xlm_balance", "Total XLM balance across managed accounts")]
    [ObservableProperty]
    private decimal _managedXlmBalance;

    [McpState("managed_usdc_balance", "Total USDC balance across managed accounts")]
    [ObservableProperty]
    private decimal _managedUsdcBalance;

    [McpState("managed_eurc_balance", "Total EURC balance across managed accounts")]
    [ObservableProperty]
    private decimal _managedEurcBalance;

    [McpState("managed_account_count", "Number of managed accounts")]
    [ObservableProperty]
    private int _managedAccountCount;

    /// <summary>
    /// Shared by several commands and by LoadServicesAsync, each of which sets it and then clears
    /// it in its own finally block.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Cleared and refilled on every FilterServicesAsync call, so it only ever holds services that
    /// are unexpired and pass the current search and category.
    /// </summary>
    [McpState("server_groups", "Available services grouped by server/provider")]
    public ObservableCollection<ServerGroupViewModel> ServerGroups { get; }

    /// <summary>
    /// Rebuilt from secure storage by LoadSubscriptionsAsync; DeleteQuote-style removal is not used
    /// here, the whole list is replaced.
    /// </summary>
    [McpState("purchased_subscriptions", "Active API subscriptions")]
    public ObservableCollection<PurchasedSubscriptionViewModel> PurchasedSubscriptions { get; }

    /// <summary>
    /// Rebuilt from the library by LoadSavedQuotesAsync; DeleteQuoteAsync also removes a single
    /// entry directly after a successful delete.
    /// </summary>
    [McpState("saved_quotes", "Saved pricing quotes for services")]
    public ObservableCollection<SavedQuoteViewModel> SavedQuotes { get; }

    // Store all services separately by source for proper filtering and updates
    private readonly List<ServiceViewModel> _importedServices = new();
    /// <summary>
    /// Replaced as a whole on each catalogue load; when a server URL appears here, imported
    /// services with the same URL are hidden from the groups.
    /// </summary>
    private readonly List<ServiceViewModel> _marketplaceServices = new();
    /// <summary>
    /// 0 means no catalogue load is running and 1 means one is, set and reset with Interlocked so
    /// overlapping event handlers cannot start a second load.
    /// </summary>
    private int _isLoadingMarketplace = 0; // Use Interlocked for thread-safety

    /// <summary>
    /// Changes go through OnSearchQueryChanged, so typing never filters directly; the explicit
    /// search command filters at once.
    /// </summary>
    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Triggered when SearchQuery changes - uses debouncing to avoid excessive filtering
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        // Cancel any pending filter operation
        _searchDebounceTokenSource?.Cancel();
        // Cancelling the old token makes its pending Task.Delay throw, so only the last change
        // within 300 ms reaches FilterServicesAsync.
        _searchDebounceTokenSource = new CancellationTokenSource();
        
        // Schedule debounced filter operation
        _ = DebouncedFilterAsync(_searchDebounceTokenSource.Token);
    }

    /// <summary>
    /// Selection holder for the view.
    /// </summary>
    [ObservableProperty]
    private ServiceViewModel? _selectedService;

    /// <summary>
    /// Filled once from every ServiceCategory value, All included, and never changed afterwards.
    /// </summary>
    [McpState("categories", "Available service categories")]
    public ObservableCollection<ServiceCategory> Categories { get; }

    [ObservableProperty]
    private ServiceCategory _selectedCategory = ServiceCategory.All;

    /// <summary>
    /// Triggered when SelectedCategory changes
    /// </summary>
    partial void OnSelectedCategoryChanged(ServiceCategory value)
    {
        // Not awaited, but FilterServicesAsync only awaits an already completed task, so the
        // groups are rebuilt before this handler returns.
        FilterServicesAsync();
    }
    
    /// <summary>
    /// McpEditable lets MCP clients set this flag as well as read it.
    /// </summary>
    [McpEditable("is_available_services_expanded", "Toggle the Available Services section")]
    [ObservableProperty]
    private bool _isAvailableServicesExpanded = true;
    
    /// <summary>
    /// Subscriptions section starts collapsed, services section starts expanded.
    /// </summary>
    [McpEditable("is_active_subscriptions_expanded", "Toggle the Active Subscriptions section")]
    [ObservableProperty]
    private bool _isActiveSubscriptionsExpanded = false;

    /// <summary>
    /// Creates only the collections; no services are set and no data is loaded, so all commands
    /// that need a service return early.
    /// </summary>
    public ServicesViewModel()
    {
        // Initialize collections
        ServerGroups = new ObservableCollection<ServerGroupViewModel>();
        PurchasedSubscriptions = new ObservableCollection<PurchasedSubscriptionViewModel>();
        SavedQuotes = new ObservableCollection<SavedQuoteViewModel>();
        Categories = new ObservableCollection<ServiceCategory>(Enum.GetValues<ServiceCategory>());
    }

    /// <summary>
    /// All parameters are optional, so any subset can be injected; calling with no arguments
    /// selects the parameterless constructor instead.
    /// </summary>
    public ServicesViewModel(
        ILibraryService? libraryService = null,
        INavigationService? navigationService = null,
        IBrileVoService? brileVoService = null,
        IStatusService? statusService = null,
        IWalletService? walletService = null,
        ISecureStorage? secureStorage = null,
        IServiceImportService? serviceImportService = null,
        IMarketplaceService? marketplaceService = null,
        IAppSettingsService? appSettingsService = null,
        ILogger<ServicesViewModel>? logger = null)
    {
        // The service fields are read-only and assigned only here.
        _logger = logger;
        _libraryService = libraryService;
        _navigationService = navigationService;
        _brileVoService = brileVoService;
        _statusService = statusService;
        _walletService = walletService;
        _secureStorage = secureStorage;
        _serviceImportService = serviceImportService;
        _marketplaceService = marketplaceService;
        _appSettingsService = appSettingsService;

        // Initialize collections
        ServerGroups = new ObservableCollection<ServerGroupViewModel>();
        PurchasedSubscriptions = new ObservableCollection<PurchasedSubscriptionViewModel>();
        SavedQuotes = new ObservableCollection<SavedQuoteViewModel>();
        Categories = new ObservableCollection<ServiceCategory>(Enum.GetValues<ServiceCategory>());

        // Subscribe to marketplace updates
        if (_marketplaceService != null)
        {
            // Subscribing before the IsLoaded check means a catalogue that finishes loading in
            // between can start two loads; the Interlocked flag in LoadMarketplaceServicesAsync
            // turns the later one into a no-op while the first runs.
            _marketplaceService.CatalogueUpdated += OnMarketplaceCatalogueUpdated;
            // A catalogue loaded before this view model existed raised its event to no one
            if (_marketplaceService.IsLoaded) _ = LoadMarketplaceServicesAsync();
        }

        // Load data asynchronously
        _ = LoadServicesAsync();
        // Along with the services load above and the quotes load below, these run concurrently
        // without waiting; each catches its own exceptions, so a failure only shows up in the log.
        _ = LoadSubscriptionsAsync();
        _ = LoadSavedQuotesAsync();
    }

    /// <summary>
    /// Refreshes the view by reloading data
    /// </summary>
    public async Task RefreshAsync()
    {
        // Runs the three loads one after another, unlike the constructor, so callers awaiting this
        // see all of them finished.
        await LoadServicesAsync();
        await LoadSubscriptionsAsync();
        await LoadSavedQuotesAsync();
    }

    /// <summary>
    /// Command to search for services
    /// </summary>
    [RelayCommand]
    [Description("Search for services in the marketplace")]
    private async Task SearchServicesAsync()
    {
        // The status text stays for two seconds after the search and is then cleared, whatever
        // text has been set meanwhile.
        try
        {
            IsLoading = true;
            StatusMessage = "Searching services...";
            _logger?.LogInformation("Searching services with query: {Query}", SearchQuery);
            
            // Filter services based on search query
            await FilterServicesAsync();
            
            // Counts services in the rebuilt groups, so expired or filtered-out services are not
            // included.
            StatusMessage = $"Found {ServerGroups.Sum(g => g.Services.Count)} services";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to search services");
            StatusMessage = "Failed to search services";
        }
        finally
        {
            IsLoading = false;
            // IsLoading is already false during this pause, so the page becomes usable while the
            // message is still shown.
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Command to refresh services from provider
    /// </summary>
    [RelayCommand]
    [Description("Refresh the list of available services from providers")]
    private async Task RefreshServicesAsync()
    {
        // LoadServicesAsync sets and clears IsLoading and StatusMessage itself, so these values
        // change while the awaits below run; saved quotes are not reloaded by this command.
        try
        {
            IsLoading = true;
            StatusMessage = "Refreshing services...";
            _logger?.LogInformation("Refreshing services data");
            
            // Services first, then subscriptions; both also recompute the totals through
            // UpdateTotalsAsync.
            await LoadServicesAsync();
            await LoadSubscriptionsAsync();
            
            StatusMessage = "Services refreshed successfully";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh services");
            StatusMessage = "Failed to refresh services";
        }
        finally
        {
            IsLoading = false;
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Command to import services
    /// </summary>
    [RelayCommand]
    [Description("Navigate to the service import screen")]
    private void ImportServices()
    {
        // Without navigation there is no way to show the import screen, so the command does
        // nothing.
        if (_navigationService == null)
            return;

        _logger?.LogInformation("Navigating to Service Import");
        
        // Create and navigate to ServiceImportViewModel with callback to receive imported services
        var serviceImportViewModel = new ServiceImportViewModel(
            _serviceImportService,
            _navigationService,
            logger: null,
            onServicesImported: OnServicesImported  // Pass callback
        );
        
        // Imported services come back later through OnServicesImported, which the import view
        // model calls with its results.
        _navigationService.NavigateTo(serviceImportViewModel, "BrileVo Desktop Manager - Import Services");
    }

    /// <summary>
    /// Adds imported services to the marketplace (async version for background refresh)
    /// </summary>
    public async Task AddImportedServicesAsync(List<ServiceViewModel> services)
    {
        // Same steps as OnServicesImported, except that the group rebuild is awaited here.
        _logger?.LogInformation("Importing {Count} services to marketplace (async)", services.Count);

        // Add services that don't already exist
        foreach (var service in services)
        {
            // A service counts as a duplicate when both Id and ServerUrl match exactly
            // (case-sensitive); because accepted items are added as the loop goes, duplicates
            // within the same list are skipped too.
            var existingService = _importedServices.FirstOrDefault(s => 
                s.Id == service.Id && s.ServerUrl == service.ServerUrl);
            // Duplicates are dropped silently and the already stored instance keeps its state and
            // callback.
            if (existingService == null)
            {
                // Set up expiry callback for countdown timer
                service.OnExpired = (expiredService) =>
                {
                    // When a service expires, refresh the marketplace collection
                    _ = FilterServicesAsync();
                };
                
                // The callback rebuilds the groups when this service's countdown ends, which drops
                // it from ServerGroups since expired services are filtered out.
                _importedServices.Add(service);
            }
        }

        // Refresh the marketplace to show newly imported services
        await FilterServicesAsync();

        // Update status message
        _statusService?.SetStatus($"Imported {services.Count} service{(services.Count == 1 ? "" : "s")}", StatusType.Success);
    }

    /// <summary>
    /// Synchronous wrapper for AddImportedServicesAsync (for backwards compatibility)
    /// </summary>
    public void AddImportedServices(List<ServiceViewModel> services)
    {
        // Goes through the private handler, so the group rebuild runs synchronously before this
        // returns.
        OnServicesImported(services);
    }

    /// <summary>
    /// Finds a service by server URL and route ID. Returns null if not found.
    /// </summary>
    public ServiceViewModel? FindService(string serverUrl, string routeId)
    {
        // Trailing slashes and letter case are ignored on both sides, so "Host/" and "host"
        // compare equal; the route ID also matches without regard to case.
        var normalized = serverUrl.TrimEnd('/').ToLowerInvariant();
        // Imported services are searched before marketplace ones, so the imported copy wins when
        // both match; expired services are still found here, unlike in ServerGroups.
        return _importedServices.Concat(_marketplaceServices)
            .FirstOrDefault(s => s.ServerUrl != null &&
                s.ServerUrl.TrimEnd('/').ToLowerInvariant() == normalized &&
                (string.Equals(s.Id, routeId, StringComparison.OrdinalIgnoreCase) ||
                 s.PricingOptions.Any(p => string.Equals(p.RouteId, routeId, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Handles services imported from ServiceImportView
    /// </summary>
    private void OnServicesImported(List<ServiceViewModel> importedServices)
    {
        // Called by the import screen; the count in the status message is the size of the passed
        // list, so 3 services of which 1 was already present still reads "Imported 3 services",
        // and 1 reads "Imported 1 service".
        _logger?.LogInformation("Importing {Count} services to marketplace", importedServices.Count);

        // Add services that don't already exist
        foreach (var service in importedServices)
        {
            // Same duplicate rule as AddImportedServicesAsync: exact Id and ServerUrl.
            var existingService = _importedServices.FirstOrDefault(s => 
                s.Id == service.Id && s.ServerUrl == service.ServerUrl);
            if (existingService == null)
            {
                // Set up expiry callback for countdown timer
                service.OnExpired = (expiredService) =>
                {
                    // When a service expires, refresh the marketplace collection
                    _ = FilterServicesAsync();
                };
                
                // Storing the service here is what lets FilterServicesAsync show it; services on a
                // server that is also in the marketplace list stay hidden.
                _importedServices.Add(service);
            }
        }

        // Refresh the marketplace to show newly imported services
        FilterServicesAsync();

        // Update status message
        _statusService?.SetStatus($"Imported {importedServices.Count} service{(importedServices.Count == 1 ? "" : "s")}", StatusType.Success);
    }

    /// <summary>
    /// Command to subscribe to a service
    /// </summary>
    [RelayCommand]
    private async Task SubscribeToServiceAsync(ServiceViewModel? service)
    {
        // A null parameter, such as from a command with no bound item, does nothing.
        if (service == null)
            return;

        try
        {
            IsLoading = true;
            StatusMessage = $"Subscribing to {service.Name}...";
            _logger?.LogInformation("Subscribing to service: {ServiceId}", service.Id);
            
            // Waits two seconds before recounting subscriptions and balances.
            await Task.Delay(2000);
            
            // Update totals
            await UpdateTotalsAsync();
            
            StatusMessage = $"Successfully subscribed to {service.Name}";
            _logger?.LogInformation("Successfully subscribed to service: {ServiceId}", service.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to subscribe to service {ServiceId}", service.Id);
            StatusMessage = $"Failed to subscribe to {service.Name}";
        }
        finally
        {
            IsLoading = false;
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Command to view service details
    /// </summary>
    [RelayCommand]
    private async Task ViewServiceDetailsAsync(ServiceViewModel? service)
    {
        // Null parameters are ignored, as in the other item commands.
        if (service == null)
            return;

        _logger?.LogInformation("Viewing service details: {ServiceId}", service.Id);
        StatusMessage = $"Loading details for {service.Name}...";
        
        await Task.Delay(1000);
        
        StatusMessage = null;
    }

    /// <summary>
    /// Command to refresh saved quotes
    /// </summary>
    [RelayCommand]
    [Description("Refresh the list of saved quotes")]
    private async Task RefreshSavedQuotesAsync()
    {
        // Reloads from the library first, then shows the confirmation for 1.5 seconds.
        await LoadSavedQuotesAsync();
        StatusMessage = "Saved quotes refreshed";
        await Task.Delay(1500);
        StatusMessage = null;
    }

    /// <summary>
    /// Command to cleanup expired quotes
    /// </summary>
    [RelayCommand]
    [Description("Remove all expired quotes from storage")]
    private async Task CleanupExpiredQuotesAsync()
    {
        // Without a library service nothing can be deleted, so the command does nothing and shows
        // no message.
        if (_libraryService == null)
            return;

        int cleanedCount = 0;
        
        try
        {
            IsLoading = true;
            StatusMessage = "Cleaning up expired quotes...";

            // The expired set is captured before any await, so it does not change while deletes
            // run or when SavedQuotes is rebuilt afterwards.
            var expiredQuotes = SavedQuotes.Where(q => q.IsExpired).ToList();
            
            foreach (var quote in expiredQuotes)
            {
                _logger?.LogInformation("Removing expired quote: {QuoteId}", quote.Id);
                // Only deletes that report true are counted; a false result is neither logged nor
                // retried.
                if (await _libraryService.DeleteQuoteAsync(quote.GetQuoteFile()))
                {
                    cleanedCount++;
                }
            }

            // Reloading from the library, instead of removing items one by one, makes the list
            // match storage even when some deletes failed.
            await LoadSavedQuotesAsync();
            // With 3 expired quotes of which 2 delete, this reads "Cleaned up 2 expired quotes";
            // with none deleted it reads "No expired quotes to clean up".
            StatusMessage = cleanedCount > 0 
                ? $"Cleaned up {cleanedCount} expired quotes" 
                : "No expired quotes to clean up";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to cleanup expired quotes");
            StatusMessage = "Failed to cleanup expired quotes";
        }
        finally
        {
            IsLoading = false;
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Command to view quote details
    /// </summary>
    [RelayCommand]
    private async Task ViewQuoteDetailsAsync(SavedQuoteViewModel? quote)
    {
        // Returns without a message when the quote is null or there is no library service.
        if (quote == null || _libraryService == null)
            return;

        try
        {
            _logger?.LogInformation("Viewing quote details: {QuoteId}", quote.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to view quote details {QuoteId}", quote.Id);
            StatusMessage = "Failed to load quote details";
            await Task.Delay(1500);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Command to use a saved quote
    /// </summary>
    [RelayCommand]
    private async Task UseQuoteAsync(SavedQuoteViewModel? quote)
    {
        // Quotes that are null or not valid are ignored without any message.
        if (quote == null || !quote.IsValid)
            return;

        try
        {
            StatusMessage = "Using quote for purchase...";
            _logger?.LogInformation("Using quote for purchase: {QuoteId}", quote.Id);
            
            StatusMessage = "Quote ready for purchase";
            await Task.Delay(1500);
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to use quote {QuoteId}", quote.Id);
            StatusMessage = "Failed to use quote";
            await Task.Delay(1500);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Command to delete a quote
    /// </summary>
    [RelayCommand]
    private async Task DeleteQuoteAsync(SavedQuoteViewModel? quote)
    {
        // Both the quote and the library service are needed, since the delete goes through the
        // library's stored file.
        if (quote == null || _libraryService == null)
            return;

        try
        {
            StatusMessage = "Deleting quote...";
            // GetQuoteFile supplies the stored record that the library deletes.
            var success = await _libraryService.DeleteQuoteAsync(quote.GetQuoteFile());
            
            if (success)
            {
                // On success the item is removed directly instead of reloading the whole list; on
                // false the list is left unchanged.
                SavedQuotes.Remove(quote);
                StatusMessage = "Quote deleted";
            }
            else
            {
                StatusMessage = "Failed to delete quote";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete quote {Id}", quote.Id);
            StatusMessage = "Failed to delete quote";
        }
        finally
        {
            await Task.Delay(1500);
            StatusMessage = null;
        }
    }

    // McpTool methods - these are discoverable by the MCP server

    /// <summary>
    /// View details for a service by its ID
    /// </summary>
    [Description("View details for a service by its ID")]
    public async Task ViewServiceDetailsByIdAsync([McpParam("Service ID to view")] string serviceId)
    {
        // Searches only ServerGroups, so a service that is expired or hidden by the current search
        // or category is reported as not found.
        var service = ServerGroups.SelectMany(g => g.Services).FirstOrDefault(s => s.Id == serviceId);
        if (service != null)
        {
            await ViewServiceDetailsAsync(service);
        }
        else
        {
            _statusService?.SetStatus($"Service not found: {serviceId}", Services.Status.StatusType.Warning);
        }
    }

    /// <summary>
    /// View details for a saved quote by its ID
    /// </summary>
    [Description("View details for a saved quote by its ID")]
    public async Task ViewQuoteDetailsByIdAsync([McpParam("Quote ID to view")] string quoteId)
    {
        // Exact, case-sensitive Id match against the loaded quotes; a miss only sets a warning
        // status.
        var quote = SavedQuotes.FirstOrDefault(q => q.Id == quoteId);
        if (quote != null)
        {
            await ViewQuoteDetailsAsync(quote);
        }
        else
        {
            _statusService?.SetStatus($"Quote not found: {quoteId}", Services.Status.StatusType.Warning);
        }
    }

    /// <summary>
    /// Use a saved quote to purchase API access by quote ID
    /// </summary>
    [Description("Use a saved quote to purchase API access by quote ID")]
    public async Task UseQuoteByIdAsync([McpParam("Quote ID to use")] string quoteId)
    {
        // Same lookup as the other quote tools; an invalid quote found here is still ignored by
        // UseQuoteAsync.
        var quote = SavedQuotes.FirstOrDefault(q => q.Id == quoteId);
        if (quote != null)
        {
            await UseQuoteAsync(quote);
        }
        else
        {
            _statusService?.SetStatus($"Quote not found: {quoteId}", Services.Status.StatusType.Warning);
        }
    }

    /// <summary>
    /// Delete a saved quote by its ID
    /// </summary>
    [Description("Delete a saved quote by its ID")]
    public async Task DeleteQuoteByIdAsync([McpParam("Quote ID to delete")] string quoteId)
    {
        // Same lookup; the delete then needs the library service, as in DeleteQuoteAsync.
        var quote = SavedQuotes.FirstOrDefault(q => q.Id == quoteId);
        if (quote != null)
        {
            await DeleteQuoteAsync(quote);
        }
        else
        {
            _statusService?.SetStatus($"Quote not found: {quoteId}", Services.Status.StatusType.Warning);
        }
    }

    /// <summary>
    /// Command to purchase a pricing option - opens the purchase flow
    /// </summary>
    [RelayCommand]
    private async Task PurchasePricingOptionAsync(ImportPricingOptionViewModel? pricingOption)
    {
        // ParentService is set when marketplace services are built; a null option gives a null
        // service, so the check below covers it too.
        var service = pricingOption?.ParentService;
        // A purchase needs the parent service's quote and options plus the BrileVo and wallet
        // services; any missing one ends the command with only a log warning.
        if (service?.Quote == null || service.PricingOptions == null || _brileVoService == null || _walletService == null)
        {
            _logger?.LogWarning("Cannot purchase: missing required data");
            return;
        }

        try
        {
            _logger?.LogInformation("Opening purchase dialog for {ServiceName} - {PricingOption}",
                service.Name, pricingOption.Name);

            // Get route quote from service quote for this pricing option: the route's quotes come
            // in the order of its options
            var routeQuote = service.Quote?.Quotes?.Where(q => q.SignableEntity?.RouteId == pricingOption.RouteId).ElementAtOrDefault(pricingOption.QuoteIndex);
            // Quotes are first narrowed to this option's route and then picked by QuoteIndex: if
            // route R's quotes are [q0, q1], an option with index 1 gets q1, and an index past the
            // end yields null and this error.
            if (routeQuote == null)
            {
                _logger?.LogError("Route quote not found for {RouteId}", pricingOption.RouteId);
                _statusService?.SetStatus("Failed to find pricing details", StatusType.Error);
                return;
            }

            // Get current network
            var currentNetwork = _appSettingsService?.Settings?.CurrentNetworkType ?? default;

            // Create dialog view model - uses the currently active account (global context)
            var dialogViewModel = new PurchasePricingOptionViewModel(
                _walletService,
                _brileVoService,
                _statusService,
                _secureStorage);

            // The dialog model gets the service name, server URL (empty when null), option, route
            // quote, full service quote and current network, falling back to the enum default when
            // no settings are available.
            await dialogViewModel.InitializeAsync(
                service.Name,
                service.ServerUrl ?? "",
                pricingOption,
                routeQuote,
                service.Quote,
                currentNetwork);

            // Create dialog
            var dialog = new Views.Dialogs.PurchasePricingOptionDialog
            {
                DataContext = dialogViewModel
            };

            // Connect close callback
            dialogViewModel.RequestClose += success =>
            {
                // The dialog closes itself with the success value from its view model, which
                // becomes the result returned by ShowDialog below.
                dialog.Close(success);
            };

            // Show dialog
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            // A main window only exists under the classic desktop lifetime; without one no dialog
            // is shown and the command ends quietly.
            if (mainWindow != null)
            {
                // Awaiting the modal result keeps the follow-up steps until the user has finished
                // or closed the purchase.
                var result = await dialog.ShowDialog<bool?>(mainWindow);

                // Only an explicit true reloads subscriptions and shows the success dialog; false
                // or null (closed without a result) does nothing more.
                if (result == true)
                {
                    _logger?.LogInformation("Purchase completed successfully");

                    // Reload subscriptions
                    await LoadSubscriptionsAsync();

                    // Show success dialog
                    var successDialog = new Views.Dialogs.PurchaseSuccessDialog();
                    await successDialog.ShowDialog(mainWindow);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open purchase dialog");
            _statusService?.SetStatus("Failed to open purchase dialog", StatusType.Error);
        }
    }

    private async Task LoadServicesAsync()
    {
        // Rebuilds the groups and then the totals; the status text is cleared in the finally, so a
        // failure message is replaced by null straight away.
        try
        {
            IsLoading = true;
            StatusMessage = "Loading services...";
            _logger?.LogDebug("Loading available services");
            
            // Filter marketplace services (most impactful change)
            await FilterServicesAsync();
            
            // Update totals
            await UpdateTotalsAsync();

            _logger?.LogDebug("Loaded {Count} server groups", ServerGroups.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load services");
            StatusMessage = "Failed to load services";
        }
        finally
        {
            IsLoading = false;
            StatusMessage = null;
        }
    }

    private async Task LoadSubscriptionsAsync()
    {
        try
        {
            // Without secure storage the subscription list is left as it was, but totals are still
            // recomputed below.
            _logger?.LogDebug("Loading active subscriptions");
            
            // Load subscriptions from BrileVo tokens
            if (_secureStorage != null)
            {
                // Each stored BrileVo access entry becomes one subscription item, after the list
                // is cleared.
                var accessList = await _secureStorage.ListBrileVoAccessAsync();
                _logger?.LogDebug("Loaded {Count} BrileVo access tokens", accessList.Count);
                
                // Convert to view models
                PurchasedSubscriptions.Clear();
                foreach (var access in accessList)
                {
                    var subscription = new PurchasedSubscriptionViewModel(access, _secureStorage);
                    // A subscription asking for a refresh reloads the whole list, which replaces
                    // that same item with a new one.
                    subscription.RequestRefresh += async () => await LoadSubscriptionsAsync();
                    PurchasedSubscriptions.Add(subscription);
                }
                
                // This count includes expired entries; UpdateTotalsAsync below replaces it with
                // the non-expired count.
                ActiveSubscriptionsCount = PurchasedSubscriptions.Count;
                _logger?.LogDebug("Created {Count} subscription view models", PurchasedSubscriptions.Count);
            }
            else
            {
                _logger?.LogWarning("SecureStorage not available, cannot load subscriptions");
            }
            
            await UpdateTotalsAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load subscriptions");
        }
    }

    private async Task LoadSavedQuotesAsync()
    {
        // No library service means the quotes list stays empty and no error is logged.
        if (_libraryService == null)
            return;

        try
        {
            _logger?.LogDebug("Loading saved quotes");
            
            // Refresh library from database to get current quotes
            await _libraryService.RefreshLibraryQuotesAsync();
            
            // Convert to view models
            SavedQuotes.Clear();
            // RefreshLibraryQuotesAsync above must finish first, since this reads the library's
            // in-memory list.
            foreach (var quote in _libraryService.Library.Quotes)
            {
                SavedQuotes.Add(new SavedQuoteViewModel(quote));
            }
            
            _logger?.LogDebug("Loaded {Count} saved quotes", SavedQuotes.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load saved quotes");
        }
    }

    /// <summary>
    /// Handles the marketplace catalogue updated event
    /// </summary>
    private void OnMarketplaceCatalogueUpdated(object? sender, EventArgs e)
    {
        // Raised by the marketplace service; the load is not awaited and skips itself if one is
        // already running.
        _logger?.LogInformation("Marketplace catalogue updated, loading services");
        _ = LoadMarketplaceServicesAsync();
    }

    /// <summary>
    /// Loads services from the marketplace catalogue
    /// </summary>
    private async Task LoadMarketplaceServicesAsync()
    {
        // Fetching needs the import service as well, because each catalogue server is read with
        // the same fetch and transform used by the import page.
        if (_marketplaceService == null || _serviceImportService == null)
            return;

        // Prevent multiple concurrent loads
        if (Interlocked.CompareExchange(ref _isLoadingMarketplace, 1, 0) != 0)
        {
            // Another load holds the flag, so this call is dropped rather than queued; an update
            // that arrives during a load is not applied until the next event.
            _logger?.LogDebug("LoadMarketplaceServicesAsync already running, skipping");
            return;
        }

        // The list is cleared before any fetch, so ServerGroups keeps showing the old services
        // until FilterServicesAsync runs at the end.
        try
        {
            // Clear old marketplace services
            _marketplaceServices.Clear();

            // Each listed server's routes and quote, grouped as on the import page
            foreach (var server in _marketplaceService.Catalogue)
            {
                // Servers are fetched one after another in catalogue order.
                var result = await _serviceImportService.FetchServicesAsync(server.Url);
                // A failed result skips only this server; the others are still loaded.
                if (!result.Success)
                {
                    _logger?.LogWarning("Marketplace server {Name} skipped: {Error}", server.Name, result.ErrorMessage);
                    continue;
                }

                // Routes and Quote are used with null-forgiving operators after a successful
                // result.
                foreach (var group in _serviceImportService.TransformToServiceGroups(result.Routes!, result.Quote!, result.NormalizedServerUrl))
                {
                    // Each transformed group becomes one service carrying the group's quote,
                    // server URL and pricing options.
                    var service = new ServiceViewModel(group.ServiceId, group.ServiceName, group.Summary,
                        group.BackendUrl, group.Quote!, group.ServerUrl, group.PricingOptions);
                    foreach (var pricingOption in group.PricingOptions)
                    {
                        // PurchasePricingOptionAsync reaches the service, and its quote, through
                        // this back-reference.
                        pricingOption.ParentService = service;
                    }
                    // When the service expires the groups are rebuilt so it disappears from the
                    // page.
                    service.OnExpired = expiredService => _ = FilterServicesAsync();
                    _marketplaceServices.Add(service);
                }
            }

            // If anything throws before this point, the loop stops, the catch below logs it and
            // ServerGroups is not rebuilt; services already added stay in the list until the next
            // load.
            _logger?.LogInformation("Loaded {Count} total services from marketplace", _marketplaceServices.Count);

            // Refresh the displayed services
            await FilterServicesAsync();
        }
        catch (Exception ex)
        {
            // The finally block that follows resets the flag, so a later catalogue update can load
            // again after an error.
            _logger?.LogError(ex, "Failed to load marketplace services");
        }
        finally
        {
            // Release the lock
            Interlocked.Exchange(ref _isLoadingMarketplace, 0);
        }
    }

    /// <summary>
    /// Debounced search filter - waits 300ms before applying search to avoid excessive filtering
    /// </summary>
    private async Task DebouncedFilterAsync(CancellationToken cancellationToken)
    {
        // Keystrokes at 0, 100 and 200 ms cancel the first two delays, so only one filter runs, at
        // about 500 ms.
        try
        {
            // A cancelled token makes this delay throw TaskCanceledException, which the catch
            // below swallows, so a superseded keystroke never reaches the filter.
            await Task.Delay(SearchDebounceMilliseconds, cancellationToken);
            await FilterServicesAsync();
        }
        catch (TaskCanceledException)
        {
            // Search was cancelled by a new keystroke - this is expected
            // Don't log at debug level as this can happen very frequently during typing
        }
    }

    /// <summary>
    /// Filters services based on search query and category
    /// </summary>
    private async Task FilterServicesAsync()
    {
        // Service filtering is now synchronous, but keep async for potential future use
        await Task.CompletedTask;
        
        // The query is lowercased once here, and MatchesFilter lowercases the service text it
        // compares against it.
        var query = SearchQuery?.ToLower() ?? string.Empty;
        
        // Clear existing grouped services
        ServerGroups.Clear();

        // Group marketplace services by server (API charges model)
        var marketplaceByServer = _marketplaceServices
            .Where(s => !s.IsExpired)  // Filter out expired
            .Where(s => MatchesFilter(s, query))
            .GroupBy(s => s.ServerUrl ?? "");
            
        // Marketplace groups are added first, so they appear before any imported groups.
        foreach (var serverServices in marketplaceByServer)
        {
            // Services whose ServerUrl is null or empty fall under the empty key and are never
            // shown.
            var serverUrl = serverServices.Key;
            if (string.IsNullOrEmpty(serverUrl))
                continue;

            // Find marketplace server info by URL
            var marketplaceServer = _marketplaceService?.Catalogue
                .FirstOrDefault(s => string.Equals(s.Url, serverUrl, StringComparison.OrdinalIgnoreCase));

            // Create server group with marketplace info
            var group = new ServerGroupViewModel(
                marketplaceServer?.Name ?? serverUrl,
                marketplaceServer?.Description ?? "Marketplace server",
                serverUrl);

            // Add services to the group
            foreach (var service in serverServices)
            {
                // The group gets its name and description from the catalogue entry with the same
                // URL, ignoring case, falling back to the URL and "Marketplace server".
                group.Services.Add(service);
            }

            // One group per distinct marketplace server URL.
            ServerGroups.Add(group);
        }

        // Add imported services (not in marketplace)
        var importedByServer = _importedServices
            .Where(s => !s.IsExpired)  // Filter out expired
            .Where(s => MatchesFilter(s, query))
            .Where(s => !_marketplaceServices.Any(m => m.ServerUrl == s.ServerUrl))
            .GroupBy(s => s.ServerUrl ?? "");
            
        // Imported services are dropped here when any marketplace service, even an expired or
        // filtered-out one, has exactly the same ServerUrl.
        foreach (var serverServices in importedByServer)
        {
            var serverUrl = serverServices.Key;
            if (string.IsNullOrEmpty(serverUrl))
                continue;

            // Create server group from imported services
            var group = ServerGroupViewModel.CreateFromServerUrl(serverUrl);

            // Add services to the group
            foreach (var service in serverServices)
            {
                group.Services.Add(service);
            }

            ServerGroups.Add(group);
        }
    }

    /// <summary>
    /// Category is checked first: All lets every category through, any other value needs an exact
    /// match.
    /// </summary>
    private bool MatchesFilter(ServiceViewModel service, string query)
    {
        // Filter by category
        if (SelectedCategory != ServiceCategory.All && service.Category != SelectedCategory)
            return false;

        // Filter by search query
        if (!string.IsNullOrEmpty(query))
        {
            // Case-insensitive substring match on name, description or any tag; for example "wea"
            // matches a name "Weather" because both sides are lowercased.
            return service.Name.ToLower().Contains(query) ||
                   service.Description.ToLower().Contains(query) ||
                   service.Tags.Any(t => t.ToLower().Contains(query));
        }

        // An empty query accepts every service that passed the category check.
        return true;
    }

    /// <summary>
    /// Recounts non-expired subscriptions and reloads balances; errors are logged and the previous
    /// values stay.
    /// </summary>
    private async Task UpdateTotalsAsync()
    {
        try
        {
            // Expiry is read at call time, so the count can change between calls without the list
            // changing.
            var activeSubscriptions = PurchasedSubscriptions.Where(s => !s.IsExpired).ToList();
            ActiveSubscriptionsCount = activeSubscriptions.Count;
            
            // Load managed account balances
            await UpdateManagedBalancesAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update totals");
        }
    }
    
    /// <summary>
    /// Loads and updates managed account balances from network
    /// </summary>
    private async Task UpdateManagedBalancesAsync()
    {
        // Without a wallet service all balance totals keep their previous values.
        if (_walletService == null)
            return;
            
        try
        {
            // Missing settings fall back to the enum's default network.
            var currentNetwork = _appSettingsService?.Settings?.CurrentNetworkType ?? default;
            // Only accounts for the current network are loaded, so totals change when the network
            // changes and the page is reloaded.
            var accounts = await _walletService.LoadAccountsByNetworkAsync(currentNetwork);
            
            // Filter to only managed accounts (with secret keys)
            var managedAccounts = accounts.Where(a => a.HasSecretKey).ToList();
            // Only accounts holding a secret key are counted and summed.
            ManagedAccountCount = managedAccounts.Count;
            
            // Calculate XLM total
            ManagedXlmBalance = managedAccounts.Sum(a => a.Balance);
            
            // Calculate USDC total (only for accounts with trustline)
            ManagedUsdcBalance = managedAccounts
                .Where(a => a.HasTrustline(Currency.USDC))
                .Sum(a => a.CurrencyBalances.GetValueOrDefault(Currency.USDC));
            
            // Calculate EURC total (only for accounts with trustline)
            ManagedEurcBalance = managedAccounts
                .Where(a => a.HasTrustline(Currency.EURC))
                .Sum(a => a.CurrencyBalances.GetValueOrDefault(Currency.EURC));
            
            // Update available credits (USDC + EURC combined)
            AvailableCredits = ManagedUsdcBalance + ManagedEurcBalance;
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level only, and totals computed before the failing step
            // keep their new values while the rest keep their old ones; with accounts A (10 XLM, 5
            // USDC) and B (2 XLM, 3 EURC), both with trustlines, a full run gives 12 XLM, 5 USDC,
            // 3 EURC and 8 credits.
            _logger?.LogDebug(ex, "Failed to load managed account balances");
        }
    }
}
