/*
 * Turns a server address into importable service groups. FetchServicesAsync normalizes the URL,
 * requests the route list and a quote concurrently through the BrileVo service, reports progress
 * to the status service and wraps the outcome in a ServiceFetchResult. TransformToServiceGroups
 * then takes those routes and that quote and builds one RouteConfig per route ID from the signed
 * quote entries. It adds route metadata to each RouteConfig and groups them into view models with
 * one pricing option per quote. The class keeps no state between calls apart from its injected
 * services.
 */
using CaldaDex.Models.Configuration;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Library;
using CaldaDex.Services.Status;
using CaldaDex.ViewModels.Import;
using ServerClients.Models;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Import;

/// <summary>
/// Service for importing services from BrileVo servers with configuration generation capabilities
/// </summary>
public class ServiceImportService : IServiceImportService
{
    private readonly IBrileVoService _brileVoService;
    private readonly IStatusService _statusService;
    private readonly ILogger<ServiceImportService> _logger;

    public ServiceImportService(
        IBrileVoService brileVoService,
        IStatusService statusService,
        ILogger<ServiceImportService> logger)
    {
        _brileVoService = brileVoService;
        _statusService = statusService;
        _logger = logger;
    }

    /// <summary>
    /// Fetches services from an BrileVo server URL
    /// </summary>
    public async Task<ServiceFetchResult> FetchServicesAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        // NormalizeServerUrl returns a null or whitespace input unchanged, so this check is what
        // rejects it, and that failure carries no URL.
        var normalizedUrl = NormalizeServerUrl(serverUrl);
        
        if (string.IsNullOrWhiteSpace(normalizedUrl))
        {
            return ServiceFetchResult.Failed("Server URL is required");
        }

        _statusService.SetStatus($"Fetching services from {normalizedUrl}", StatusType.Info);

        try
        {
            _logger.LogInformation("Fetching routes and quotes from {ServerUrl}", normalizedUrl);

            // Step 1: Connecting to server
            _statusService.SetStatus($"Connecting to {normalizedUrl}...", StatusType.Info);
            
            _statusService.SetStatus($"Requesting routes and quotes from {normalizedUrl}...", StatusType.Info);
            
            // Fetch routes and quotes in parallel for better performance
            var routesTask = _brileVoService.GetRoutesAsync(normalizedUrl);
            // Both requests are started before either is awaited, so they overlap.
            var quoteTask = _brileVoService.RequestQuoteAsync(normalizedUrl);

            // If either call throws, WhenAll rethrows and the catch blocks below turn the
            // exception into a failed result. The awaits that follow only read results from tasks
            // that have already finished.
            await Task.WhenAll(routesTask, quoteTask);

            var routes = await routesTask;
            var quote = await quoteTask;

            _logger.LogInformation("Received {RouteCount} routes and {QuoteCount} quotes", 
                routes?.Count ?? 0, quote?.Quotes?.Count ?? 0);

            // Step 2: Processing response from server
            _statusService.SetStatus($"Received {routes?.Count ?? 0} routes and {quote?.Quotes?.Count ?? 0} quotes", StatusType.Info);

            // A null or empty side on either list counts as no services. For example, five routes
            // with zero quotes still fails.
            if ((routes?.Count ?? 0) == 0 || (quote?.Quotes?.Count ?? 0) == 0)
            {
                _statusService.SetStatus($"No services found at this URL", StatusType.Warning);
                return ServiceFetchResult.Failed("No services found at this URL", normalizedUrl);
            }

            _statusService.SetStatus($"Processing service data...", StatusType.Info);
            _statusService.SetStatus($"Successfully fetched services from {normalizedUrl}", StatusType.Success);
            // Both values are non-null here because the count check above rejected nulls.
            return ServiceFetchResult.Successful(routes!, quote!, normalizedUrl);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged at information level and, unlike the general catch below,
            // posts no error status.
            _logger.LogInformation("Service fetch cancelled for {ServerUrl}", normalizedUrl);
            return ServiceFetchResult.Failed("Operation cancelled", normalizedUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch services from {ServerUrl}", normalizedUrl);
            // The exception message goes both to the status service and into the returned result.
            _statusService.SetStatus($"Failed to fetch services: {ex.Message}", StatusType.Error);
            return ServiceFetchResult.Failed($"Failed to fetch services: {ex.Message}", normalizedUrl);
        }
    }

    /// <summary>
    /// Transforms routes and quotes into service group view models
    /// </summary>
    public List<ImportServiceGroupViewModel> TransformToServiceGroups(
        List<ProxiedRoute> routes, 
        Quote quote, 
        string serverUrl)
    {
        // Filled as each group is completed. If anything below throws, the outer catch logs it and
        // the groups built so far are still returned.
        var serviceGroups = new List<ImportServiceGroupViewModel>();

        try
        {
            // Create a lookup of quotes by route ID
            var quotesByRoute = new Dictionary<string, Models.Configuration.RouteConfig>();
            
            if (quote.Quotes != null)
            {
                foreach (var routeQuote in quote.Quotes)
                {
                    // Quote entries without a signable entity carry no route ID or price and are
                    // skipped.
                    if (routeQuote.SignableEntity == null)
                        continue;
                        
                    try
                    {
                        // A missing route ID becomes the empty string, so all such entries collect
                        // under one key.
                        var routeId = routeQuote.SignableEntity.RouteId ?? string.Empty;
                        // Missing pricing fields fall back to type Basic, duration 3600 and price
                        // 0. A missing currency becomes value 0 of the configuration enum.
                        var quoteConfig = new QuoteConfig
                        {
                            ServerFundsRecipient = routeQuote.SignableEntity.ServerFundsRecipient ?? string.Empty,
                            Currency = (Models.Configuration.Currency)(routeQuote.SignableEntity.Currency ?? 0),
                            PricingStrategy = new PricingStrategyConfig
                            {
                                Type = routeQuote.SignableEntity.PricingStrategy?.Type?.ToString() ?? "Basic",
                                Duration = routeQuote.SignableEntity.PricingStrategy?.Duration ?? 3600,
                                MicroUnitPrice = (ulong)(routeQuote.SignableEntity.PricingStrategy?.MicroUnitPrice ?? 0)
                            },
                            RateLimiterStrategies = ConvertRateLimiterStrategies(routeQuote.SignableEntity.RateLimiterStrategies)
                        };

                        // Several quote entries for the same route ID accumulate in one
                        // RouteConfig. For example, three entries for one ID give a Quotes list of
                        // three, which later yields three pricing options.
                        if (!quotesByRoute.ContainsKey(routeId))
                        {
                            quotesByRoute[routeId] = new Models.Configuration.RouteConfig
                            {
                                RouteId = routeId,
                                Quotes = new List<QuoteConfig> { quoteConfig }
                            };
                        }
                        else
                        {
                            quotesByRoute[routeId].Quotes.Add(quoteConfig);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad entry is logged and dropped, so the remaining quotes still
                        // convert.
                        _logger.LogWarning(ex, "Failed to convert RouteQuote to RouteConfig for route {RouteId}", 
                            routeQuote.SignableEntity.RouteId);
                    }
                }
            }

            // Enhance with route metadata
            foreach (var route in routes)
            {
                // A route without an ID cannot match any quote and is ignored.
                if (string.IsNullOrEmpty(route.RouteId))
                    continue;

                // Only routes that have at least one quote get metadata. Quotes with no matching
                // route stay in the map without any metadata.
                if (quotesByRoute.TryGetValue(route.RouteId, out var routeConfig))
                {
                    if (route.RouteMetadata?.AdditionalData != null)
                    {
                        foreach (var kvp in route.RouteMetadata.AdditionalData)
                        {
                            // Values are stored as strings, with null becoming empty. A later
                            // route with the same ID overwrites keys set by an earlier one.
                            routeConfig.Metadata[kvp.Key] = kvp.Value?.ToString() ?? "";
                        }
                    }

                    // Routes list only metadata; the public path a route serves is kept there.
                    if (routeConfig.Metadata.TryGetValue("PublicPath", out var publicPath))
                        routeConfig.Match.Path = publicPath;
                }
            }

            // Group by description if available, otherwise use RouteId
            var groupedRoutes = quotesByRoute.Values.GroupBy(rc => 
                rc.Metadata.TryGetValue("Description", out var desc) ? desc : rc.RouteId)
                .ToList();

            // Groups are keyed by Description metadata when present and by route ID otherwise.
            // Because route IDs are unique in the map, each route without a description forms its
            // own group.
            foreach (var group in groupedRoutes)
            {
                var description = group.Key;
                // The group's ID and path come only from its first RouteConfig, so routes that
                // share a description but serve different paths show the first one's path.
                var firstRoute = group.First();
                var pathPattern = firstRoute.Match?.Path ?? "";

                var serviceGroup = new ImportServiceGroupViewModel(
                    firstRoute.RouteId, 
                    description, 
                    pathPattern)
                {
                    Quote = quote,
                    ServerUrl = serverUrl
                };

                // Add pricing options for each configuration variant
                foreach (var routeConfig in group)
                {
                    // Math.Max guarantees at least one option even for a config with no quotes.
                    // With two quotes, options are created for indices 0 and 1.
                    var variants = Math.Max(1, routeConfig.Quotes.Count);
                    for (int i = 0; i < variants; i++)
                    {
                        var pricingOption = new ImportPricingOptionViewModel(routeConfig, i);
                        serviceGroup.PricingOptions.Add(pricingOption);
                    }
                }

                // Called once, after every pricing option has been added to the group.
                serviceGroup.RefreshSummary();
                serviceGroups.Add(serviceGroup);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error transforming routes and quotes to service groups");
        }

        return serviceGroups;
    }

    /// <summary>
    /// Normalizes a server URL by adding protocol if missing
    /// </summary>
    public string NormalizeServerUrl(string url)
    {
        // Null, empty or whitespace input is returned as is, without trimming, and the caller's
        // emptiness check handles it.
        if (string.IsNullOrWhiteSpace(url))
            return url;

        url = url.Trim();
        
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "http://" + url;
        }

        return url;
    }

    /// <summary>
    /// Converts BrileVo rate limiter strategies to configuration format
    /// </summary>
    private List<RateLimiterStrategyConfig> ConvertRateLimiterStrategies(List<RateLimiterStrategy>? strategies)
    {
        var configStrategies = new List<RateLimiterStrategyConfig>();

        // A null list yields an empty list, never null.
        if (strategies == null)
            return configStrategies;

        foreach (var strategy in strategies)
        {
            RateLimiterStrategyConfig? config = null;

            // The variants are tested in this fixed order, and only the first non-null one is
            // converted.
            if (strategy.RateLimiterStrategyCallCount != null)
            {
                config = new RateLimiterStrategyConfig
                {
                    Type = "CallCount",
                    Count = strategy.RateLimiterStrategyCallCount.Count
                };
            }
            else if (strategy.RateLimiterStrategyCallRate != null)
            {
                config = new RateLimiterStrategyConfig
                {
                    Type = "CallRate",
                    MaxCalls = strategy.RateLimiterStrategyCallRate.MaxCalls,
                    WindowSeconds = strategy.RateLimiterStrategyCallRate.WindowSeconds
                };
            }
            else if (strategy.RateLimiterStrategyCredit != null)
            {
                config = new RateLimiterStrategyConfig
                {
                    Type = "Credit",
                    Credits = strategy.RateLimiterStrategyCredit.Credits
                };
            }
            else if (strategy.RateLimiterStrategyDataLimitDownload != null)
            {
                config = new RateLimiterStrategyConfig
                {
                    Type = "DataLimitDownload",
                    Bytes = strategy.RateLimiterStrategyDataLimitDownload.Bytes
                };
            }
            else if (strategy.RateLimiterStrategyDataLimitUpload != null)
            {
                config = new RateLimiterStrategyConfig
                {
                    Type = "DataLimitUpload",
                    Bytes = strategy.RateLimiterStrategyDataLimitUpload.Bytes
                };
            }
            else if (strategy.RateLimiterStrategyStreamRateDownload != null)
            {
                // A missing window duration becomes 0.
                config = new RateLimiterStrategyConfig
                {
                    Type = "StreamRateDownload",
                    BytesPerSecond = strategy.RateLimiterStrategyStreamRateDownload.BytesPerSecond,
                    WindowDurationInSeconds = (ulong)(strategy.RateLimiterStrategyStreamRateDownload.WindowDurationInSeconds ?? 0)
                };
            }
            else if (strategy.RateLimiterStrategyStreamRateUpload != null)
            {
                config = new RateLimiterStrategyConfig
                {
                    Type = "StreamRateUpload",
                    BytesPerSecond = strategy.RateLimiterStrategyStreamRateUpload.BytesPerSecond,
                    WindowDurationInSeconds = (ulong)(strategy.RateLimiterStrategyStreamRateUpload.WindowDurationInSeconds ?? 0)
                };
            }

            // An entry with no recognised variant leaves config null and is dropped.
            if (config != null)
                configStrategies.Add(config);
        }

        return configStrategies;
    }
}
