/*
 * Fetches the services offered at a server URL the user types, shows them as selectable groups,
 * and passes the chosen ones back through a callback. Each URL edit cancels the previous token
 * source and starts a delayed fetch with a fresh token, so only the last edit within 1.5 seconds
 * reaches the import service. The fetch fills ServiceGroups. The selection command toggles entries
 * there, and the import command reads them to build ServiceViewModel objects. All four
 * dependencies are optional, and the code skips any that are missing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Services;
using CaldaDex.Services.Import;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels.Import;

/// <summary>
/// ViewModel for the import services page
/// </summary>
public partial class ServiceImportViewModel : ViewModelBase
{
    private readonly ILogger<ServiceImportViewModel> _logger;
    private readonly CaldaDex.Services.Import.IServiceImportService _serviceImportService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Receives the built services on import. When it is null, importing only navigates back.
    /// </summary>
    private readonly Action<List<ServiceViewModel>> _onServicesImported;
    /// <summary>
    /// Replaced on every URL change. Only the current instance's token is uncancelled, which is how
    /// older fetches detect that they are stale.
    /// </summary>
    private CancellationTokenSource? _debounceTokenSource;
    private const int DebounceMilliseconds = 1500;

    public override string PageName => "Import Services";
    public override string PageDescription => "Import services from external sources";

    [ObservableProperty]
    private string _serverUrl = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ImportServiceGroupViewModel> _serviceGroups = new();

    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _hasSelectedServices = false;

    public ServiceImportViewModel(
        CaldaDex.Services.Import.IServiceImportService? serviceImportService = null,
        INavigationService? navigationService = null,
        ILogger<ServiceImportViewModel>? logger = null,
        Action<List<ServiceViewModel>>? onServicesImported = null)
    {
        // These fields may still hold null despite the ! operator, and each later use checks for
        // null first.
        _logger = logger!;
        _serviceImportService = serviceImportService!;
        _navigationService = navigationService!;
        _onServicesImported = onServicesImported!;
    }

    partial void OnServerUrlChanged(string value)
    {
        // Cancel any pending debounced fetch
        _debounceTokenSource?.Cancel();
        // A fresh source is created even for an empty URL, so a fetch still waiting on the old
        // token stays cancelled.
        _debounceTokenSource = new CancellationTokenSource();
        
        // Empty or whitespace input clears the results at once and starts no fetch.
        if (string.IsNullOrWhiteSpace(value))
        {
            ServiceGroups.Clear();
            ErrorMessage = null;
        }
        else
        {
            // Debounce the fetch to avoid spamming the API while the user is typing
            _ = DebouncedFetchServicesAsync(_debounceTokenSource.Token);
        }
    }

    /// <summary>
    /// For example, with edits at 0 ms and 1000 ms, the first delay is cancelled at 1000 ms and
    /// ends silently here, and the second fetch starts at 2500 ms.
    /// </summary>
    private async Task DebouncedFetchServicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation stops the delay. Once the fetch has started, a newer edit does not stop
            // the request, but its result is then discarded.
            await Task.Delay(DebounceMilliseconds, cancellationToken);
            // The same token is passed on so FetchServicesAsync can tell whether a newer edit
            // arrived while it waited.
            await FetchServicesAsync(cancellationToken);
        }
        catch (TaskCanceledException)
        {
            // Debounce was cancelled, ignore
        }
    }

    private async Task FetchServicesAsync(CancellationToken token)
    {
        // Without the import service nothing is fetched or cleared.
        if (_serviceImportService is null)
        {
            _logger?.LogWarning("ServiceImportService not available for import");
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Old groups are removed before the request, so the list is empty while loading and
            // stays empty on failure.
            ServiceGroups.Clear();

            // The token is not given to the service, so cancellation is only checked after the
            // call returns.
            var result = await _serviceImportService.FetchServicesAsync(ServerUrl);

            // A newer edit replaced the token source meanwhile, and dropping this result keeps an
            // older URL's groups from being shown.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // On failure the service's own message is shown and the list stays empty.
            if (!result.Success)
            {
                ErrorMessage = result.ErrorMessage;
                return;
            }

            // Transform routes and quote into service groups using the service
            var importedGroups = _serviceImportService.TransformToServiceGroups(
                result.Routes,
                result.Quote,
                result.NormalizedServerUrl);

            foreach (var group in importedGroups)
            {
                ServiceGroups.Add(group);
            }

            _logger?.LogInformation("Created {GroupCount} service groups", ServiceGroups.Count);
        }
        catch (Exception ex)
        {
            // Exceptions from a superseded fetch are not reported, just as its successful results
            // are discarded.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _logger?.LogError(ex, "Failed to fetch services from {ServerUrl}", ServerUrl);
            ErrorMessage = $"Failed to fetch services: {ex.Message}";
        }
        finally
        {
            // Runs on every exit, including both early returns above.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ToggleServiceSelection(ImportServiceGroupViewModel serviceGroup)
    {
        // Flipping the flag and then recomputing keeps HasSelectedServices in step with the
        // groups.
        serviceGroup.IsSelected = !serviceGroup.IsSelected;
        UpdateHasSelectedServices();
    }

    private void UpdateHasSelectedServices()
    {
        // True when at least one group is selected, and false for an empty list.
        HasSelectedServices = ServiceGroups.Any(g => g.IsSelected);
    }

    [RelayCommand]
    private async Task ImportSelectedServicesAsync()
    {
        // Materialized once so the loop and the logged count see the same selection.
        var selectedGroups = ServiceGroups.Where(g => g.IsSelected).ToList();
        _logger?.LogInformation("Importing {Count} selected service groups", selectedGroups.Count);

        // Create ServiceViewModel instances from imported service groups
        // The quote is now stored per-service from the import process
        var importedServices = new List<ServiceViewModel>();

        foreach (var group in selectedGroups)
        {
            // Groups without a quote are skipped, so the imported list can be shorter than the
            // selection.
            if (group.Quote is null)
            {
                continue;
            }

            var service = new ServiceViewModel(
                group.ServiceId,
                group.ServiceName,
                group.Summary,
                group.BackendUrl,
                group.Quote,
                group.ServerUrl,
                group.PricingOptions);

            // Set parent references for pricing options
            foreach (var pricingOption in group.PricingOptions)
            {
                // Each pricing option gets a back reference to the service built from its group.
                pricingOption.ParentService = service;
            }

            importedServices.Add(service);
        }

        // Call the callback to update the main view model
        _onServicesImported?.Invoke(importedServices);

        // Navigate back
        if (_navigationService is not null)
        {
            // By this point the callback has already run, even with an empty list.
            _navigationService.GoBack();
        }

        // The method completes synchronously, and this await only gives the async method something
        // to await.
        await Task.CompletedTask;
    }
}
