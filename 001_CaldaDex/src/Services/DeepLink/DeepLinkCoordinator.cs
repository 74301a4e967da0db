using CaldaDex.Models.Access;
using CaldaDex.Models.DeepLink;
using CaldaDex.Services.Import;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Status;
using CaldaDex.ViewModels;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.DeepLink;

/// <summary>
/// Default implementation of deeplink coordination for handling brilevo:// deeplinks.
/// </summary>
public class DeepLinkCoordinator : IDeepLinkCoordinator
{
    private readonly IServiceImportService _serviceImportService;
    private readonly ISecureStorage _secureStorage;
    private readonly IStatusService _statusService;
    private readonly INavigationService _navigationService;
    private readonly ILogger<DeepLinkCoordinator> _logger;

    /// <summary>
    /// The ServicesViewModel used for finding and adding imported services.
    /// </summary>
    public ServicesViewModel? ServicesViewModel { get; set; }

    /// <summary>
    /// Fired when the user has an existing subscription and wants to view it.
    /// The handler should show a dialog and return true if user wants to purchase more, false otherwise.
    /// </summary>
    public event Func<ExistingSubscriptionInfo, Task<bool>>? ShowExistingSubscriptionDialog;

    /// <summary>
    /// Fired when navigation to purchase view is needed.
    /// </summary>
    public event Func<PurchaseNavigationInfo, Task>? NavigateToPurchase;

    /// <summary>
    /// Fired when a token needs to be returned via callback URL.
    /// </summary>
    public event Func<TokenCallbackInfo, Task>? ReturnTokenViaCallback;

    public DeepLinkCoordinator(
        IServiceImportService serviceImportService,
        ISecureStorage secureStorage,
        IStatusService statusService,
        INavigationService navigationService,
        ILogger<DeepLinkCoordinator> logger)
    {
        _serviceImportService = serviceImportService;
        _secureStorage = secureStorage;
        _statusService = statusService;
        _navigationService = navigationService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<bool> HandleDeepLinkAsync(DeepLinkRequest request)
    {
        if (!request.IsValid)
        {
            _logger.LogWarning("Cannot handle invalid deeplink request: {Error}", request.ErrorMessage);
            return false;
        }

        try
        {
            _logger.LogInformation(
                "Handling deeplink - Action: {Action}, Server: {Server}, Route: {Route}",
                request.Action, request.ServerUrl, request.RouteId);

            // Validate action
            var isUseAction = string.Equals(request.Action, "use", StringComparison.OrdinalIgnoreCase);
            var isPurchaseAction = string.Equals(request.Action, "purchase", StringComparison.OrdinalIgnoreCase);

            // Unknown actions are rejected before any storage lookup or network fetch.
            if (!isUseAction && !isPurchaseAction)
            {
                _logger.LogWarning("Unknown deeplink action: {Action}", request.Action);
                _statusService.SetStatus($"Unknown deeplink action: {request.Action}", StatusType.Warning);
                return false;
            }

            // Step 1: Check if user already has an existing token for this route
            var existingAccess = await _secureStorage.FindByServerAndRouteAsync(request.ServerUrl, request.RouteId);

            // CASE: USE ACTION + TOKEN EXISTS = Returns existing token via callback
            if (isUseAction && existingAccess != null)
            {
                _logger.LogInformation(
                    "Use: Returning existing token for route {RouteId} via callback",
                    request.RouteId);

                // The callback fires only when a handler is subscribed and the link supplied a
                // callback. The request still counts as handled (true) when neither holds.
                if (ReturnTokenViaCallback != null && !string.IsNullOrEmpty(request.Callback))
                {
                    await ReturnTokenViaCallback(new TokenCallbackInfo
                    {
                        ServerUrl = request.ServerUrl,
                        RouteId = request.RouteId,
                        EncodedAccessToken = existingAccess.EncodedAccessToken,
                        Callback = request.Callback!
                    });
                }

                return true;
            }

            // CASE: PURCHASE ACTION + TOKEN EXISTS = Handle existing subscription
            if (isPurchaseAction && existingAccess != null)
            {
                _logger.LogInformation(
                    "Found existing subscription for route {RouteId}",
                    request.RouteId);

                // A purchase with a stored token never reaches the import lookup below. That path
                // decides between dialog, navigation and import itself.
                return await HandleExistingSubscriptionAsync(existingAccess, request);
            }

            // Step 2: Check if the service is already imported
            var importedService = FindImportedService(request.ServerUrl, request.RouteId);
            // FindImportedService returns null when ServicesViewModel is unset, so the request
            // then falls through to a server fetch.
            if (importedService != null)
            {
                // CASE: USE ACTION + NO TOKEN + SERVICE ALREADY IMPORTED = Open purchase view
                // CASE: PURCHASE ACTION + NO TOKEN + SERVICE ALREADY IMPORTED = Open purchase view
                _logger.LogInformation(
                    "Found imported service for route {RouteId}",
                    request.RouteId);

                return await NavigateToPurchaseAsync(importedService, request);
            }

            // Step 3: Service not imported - fetch from server
            // CASE: USE ACTION + NO TOKEN + SERVICE NOT IMPORTED = Import service, then open purchase view
            // CASE: PURCHASE ACTION + NO TOKEN + SERVICE NOT IMPORTED = Import service, then open purchase view
            _logger.LogInformation(
                "Service not imported, starting auto-import from {ServerUrl}",
                request.ServerUrl);

            return await AutoImportAndPurchaseAsync(request);
        }
        catch (Exception ex)
        {
            // Exceptions thrown by event handlers and the import service also end up here and are
            // reported as a failed deeplink.
            _logger.LogError(ex, "Failed to handle deeplink request");
            _statusService.SetStatus($"Failed to process deeplink: {ex.Message}", StatusType.Error);
            return false;
        }
    }

    private async Task<bool> HandleExistingSubscriptionAsync(BrileVoAccess existingAccess, DeepLinkRequest request)
    {
        _statusService.SetStatus(
            $"Found existing subscription to {existingAccess.ServiceName}",
            StatusType.Info);

        // Show dialog asking if user wants to view existing or view pricing options
        if (ShowExistingSubscriptionDialog != null)
        {
            var info = new ExistingSubscriptionInfo
            {
                ServiceName = existingAccess.ServiceName,
                ServerUrl = existingAccess.ServerUrl,
                RouteId = existingAccess.RouteId,
                PurchasedAt = existingAccess.PurchasedAt,
                PricingTier = existingAccess.PricingTier
            };

            // Invoking a multicast Func returns only the last subscriber's task, so with several
            // handlers only the last one decides whether to continue.
            var wantsToPurchaseMore = await ShowExistingSubscriptionDialog(info);

            // With no dialog handler subscribed this is skipped, and an existing subscription goes
            // straight on to the purchase flow.
            if (!wantsToPurchaseMore)
            {
                // User wants to keep existing subscription
                _logger.LogInformation("User chose to view existing subscription");
                // True here means handled. The user declined to buy more and nothing further
                // happens.
                return true;
            }
        }

        // User wants to purchase more - navigate to purchase view
        var importedService = FindImportedService(request.ServerUrl, request.RouteId);
        if (importedService != null)
        {
            return await NavigateToPurchaseAsync(importedService, request);
        }

        // Service not found among imported services - import it
        return await AutoImportAndPurchaseAsync(request);
    }

    private async Task<bool> NavigateToPurchaseAsync(ServiceViewModel service, DeepLinkRequest request)
    {
        _logger.LogInformation("Navigating to purchase for {ServiceName}", service.Name);

        _statusService.SetStatus($"Opening purchase for {service.Name}...", StatusType.Info);

        if (NavigateToPurchase != null)
        {
            // The options of all the group's routes are in one list: the requested quote of the
            // requested route is counted from that route's first option.
            var routeStart = service.PricingOptions.ToList().FindIndex(p =>
                string.Equals(p.RouteId, request.RouteId, StringComparison.OrdinalIgnoreCase));

            // The options of every route in the group sit in one list, so a per-route quote index
            // is shifted by that route's first position. Example: options [A0, A1, B0, B1, B2]
            // with route B and quote=1 gives routeStart 2 and QuoteIndex 3; with no quote it gives
            // 2. When the route is first (0) or not found (-1), the request's QuoteIndex passes
            // through unchanged, and may be null.
            await NavigateToPurchase(new PurchaseNavigationInfo
            {
                Service = service,
                QuoteIndex = routeStart > 0 ? routeStart + (request.QuoteIndex ?? 0) : request.QuoteIndex,
                OptionName = request.OptionName,
                Callback = request.Callback
            });
        }

        // Returns true even when no navigation handler is subscribed.
        return true;
    }

    private async Task<bool> AutoImportAndPurchaseAsync(DeepLinkRequest request)
    {
        _statusService.SetStatus($"Fetching services from {request.ServerUrl}...", StatusType.Info);

        // Fetch services from the server
        var fetchResult = await _serviceImportService.FetchServicesAsync(request.ServerUrl);

        if (!fetchResult.Success)
        {
            _logger.LogError("Failed to fetch services: {Error}", fetchResult.ErrorMessage);
            _statusService.SetStatus($"Failed to fetch services: {fetchResult.ErrorMessage}", StatusType.Error);
            return false;
        }

        // Find the target route
        var serviceGroups = _serviceImportService.TransformToServiceGroups(
            fetchResult.Routes,
            fetchResult.Quote,
            fetchResult.NormalizedServerUrl);

        // A group matches either by its own ServiceId or when any of its options carries the
        // route, so a route id naming one option still finds its whole group.
        var targetGroup = serviceGroups.FirstOrDefault(g =>
            string.Equals(g.ServiceId, request.RouteId, StringComparison.OrdinalIgnoreCase) ||
            g.PricingOptions.Any(p => string.Equals(p.RouteId, request.RouteId, StringComparison.OrdinalIgnoreCase)));

        if (targetGroup == null)
        {
            _logger.LogWarning("Route {RouteId} not found in fetched services", request.RouteId);
            _statusService.SetStatus($"Service '{request.RouteId}' not found at {request.ServerUrl}", StatusType.Warning);
            return false;
        }

        // Create the service view model
        var service = new ServiceViewModel(
            targetGroup.ServiceId,
            targetGroup.ServiceName,
            targetGroup.Summary,
            targetGroup.BackendUrl,
            targetGroup.Quote,
            targetGroup.ServerUrl,
            targetGroup.PricingOptions);

        // The options reach the constructor before the service exists, so the back-reference to
        // the parent can only be set after construction.
        foreach (var pricingOption in targetGroup.PricingOptions)
        {
            pricingOption.ParentService = service;
        }

        // Add the service to the imported list
        if (ServicesViewModel != null)
        {
            // When ServicesViewModel is unset the service is not kept in the list, yet navigation
            // still happens. A later deeplink for the same route would fetch it again.
            await ServicesViewModel.AddImportedServicesAsync(new List<ServiceViewModel> { service });
        }

        _statusService.SetStatus($"Successfully loaded {service.Name}", StatusType.Success);

        // Now navigate to purchase
        return await NavigateToPurchaseAsync(service, request);
    }

    /// <summary>
    /// Finds a service in the imported services that matches the server URL and route ID.
    /// </summary>
    private ServiceViewModel? FindImportedService(string serverUrl, string routeId)
    {
        // Every lookup goes through here, so until ServicesViewModel is assigned the coordinator
        // treats every service as not imported.
        if (ServicesViewModel == null)
        {
            _logger.LogWarning("ServicesViewModel not set, cannot search imported services");
            return null;
        }

        return ServicesViewModel.FindService(serverUrl, routeId);
    }
}

/// <summary>
/// Contains information about an existing subscription.
/// </summary>
public class ExistingSubscriptionInfo
{
    public string ServiceName { get; init; } = string.Empty;
    public string ServerUrl { get; init; } = string.Empty;
    public string RouteId { get; init; } = string.Empty;
    public DateTime PurchasedAt { get; init; }
    public string PricingTier { get; init; } = string.Empty;
}

/// <summary>
/// Contains information needed to navigate to a purchase view.
/// </summary>
public class PurchaseNavigationInfo
{
    public ServiceViewModel Service { get; init; } = null!;
    public int? QuoteIndex { get; init; }
    public string? OptionName { get; init; }
    public string? Callback { get; init; }
}

/// <summary>
/// Contains information for token callback navigation.
/// </summary>
public class TokenCallbackInfo
{
    public string ServerUrl { get; init; } = string.Empty;
    public string RouteId { get; init; } = string.Empty;
    public string EncodedAccessToken { get; init; } = string.Empty;
    public string Callback { get; init; } = string.Empty;
}
