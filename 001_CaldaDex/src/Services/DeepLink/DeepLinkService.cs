using System.Collections.Concurrent;
using System.Web;
using CaldaDex.Models.DeepLink;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.DeepLink;

/// <summary>
/// Default implementation of the deeplink parsing service.
/// </summary>
public class DeepLinkService : IDeepLinkService
{
    private const string UriScheme = "brilevo";
    private readonly ILogger<DeepLinkService> _logger;
    private readonly IDeepLinkCoordinator _coordinator;
    /// <summary>
    /// Thread-safe first-in-first-out store of raw URI strings, filled by QueueDeepLink and emptied
    /// by ProcessQueuedDeepLinksAsync.
    /// </summary>
    private readonly ConcurrentQueue<string> _queuedDeepLinks = new();

    /// <inheritdoc />
    public event EventHandler<DeepLinkRequest>? DeepLinkReceived;

    public DeepLinkService(
        IDeepLinkCoordinator coordinator,
        ILogger<DeepLinkService> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
    }

    /// <inheritdoc />
    public DeepLinkRequest ParseDeepLink(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return DeepLinkRequest.Invalid("URI is empty", uri);
        }

        try
        {
            _logger.LogInformation("Parsing deeplink: {Uri}", uri);

            // Parse the URI
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri))
            {
                return DeepLinkRequest.Invalid("Invalid URI format", uri);
            }

            // Validate scheme
            if (!string.Equals(parsedUri.Scheme, UriScheme, StringComparison.OrdinalIgnoreCase))
            {
                return DeepLinkRequest.Invalid($"Invalid scheme: expected '{UriScheme}', got '{parsedUri.Scheme}'", uri);
            }

            // Extract the action from the host
            var action = parsedUri.Host;
            if (string.IsNullOrEmpty(action))
            {
                return DeepLinkRequest.Invalid("Missing action in URI", uri);
            }

            // Parse query parameters
            var queryParams = HttpUtility.ParseQueryString(parsedUri.Query);

            var serverUrl = queryParams["server"];
            var routeId = queryParams["route"];
            var quoteIndexStr = queryParams["quote"];
            var optionName = queryParams["option"];
            var callback = queryParams["callback"];

            // Validate required parameters
            if (string.IsNullOrEmpty(serverUrl))
            {
                return DeepLinkRequest.Invalid("Missing 'server' parameter", uri);
            }

            if (string.IsNullOrEmpty(routeId))
            {
                return DeepLinkRequest.Invalid("Missing 'route' parameter", uri);
            }

            // Parse optional quote index
            int? quoteIndex = null;
            // A missing or non-numeric quote, such as quote=abc, leaves quoteIndex null instead of
            // making the request invalid. Any text int.TryParse accepts is kept, negative numbers
            // included.
            if (!string.IsNullOrEmpty(quoteIndexStr) && int.TryParse(quoteIndexStr, out var parsedQuoteIndex))
            {
                quoteIndex = parsedQuoteIndex;
            }

            // Decode URL-encoded values
            serverUrl = HttpUtility.UrlDecode(serverUrl);

            _logger.LogInformation(
                "Parsed deeplink - Action: {Action}, Server: {Server}, Route: {Route}, QuoteIndex: {QuoteIndex}, Option: {Option}, Callback: {Callback}",
                action, serverUrl, routeId, quoteIndex, optionName, callback);

            return DeepLinkRequest.Create(action, serverUrl, routeId, quoteIndex, optionName, callback, uri);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse deeplink: {Uri}", uri);
            return DeepLinkRequest.Invalid($"Failed to parse URI: {ex.Message}", uri);
        }
    }

    /// <inheritdoc />
    public async Task<bool> HandleDeepLinkAsync(DeepLinkRequest request)
    {
        if (!request.IsValid)
        {
            _logger.LogWarning("Cannot handle invalid deeplink request: {Error}", request.ErrorMessage);
            return false;
        }

        // DeepLinkReceived subscribers run synchronously before the coordinator. If one throws,
        // the catch below returns false and the coordinator is not called.
        try
        {
            _logger.LogInformation(
                "Handling deeplink request - Action: {Action}, Server: {Server}, Route: {Route}",
                request.Action, request.ServerUrl, request.RouteId);

            // Fire the event for any subscribers
            DeepLinkReceived?.Invoke(this, request);

            // Use the coordinator to handle the request
            return await _coordinator.HandleDeepLinkAsync(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle deeplink request");
            return false;
        }
    }

    /// <inheritdoc />
    public void QueueDeepLink(string uri)
    {
        // Null or blank URIs are dropped without logging, so they never reach the queue.
        if (string.IsNullOrWhiteSpace(uri))
            return;

        _logger.LogInformation("Queuing deeplink for later processing: {Uri}", uri);
        _queuedDeepLinks.Enqueue(uri);
    }

    /// <inheritdoc />
    public async Task<int> ProcessQueuedDeepLinksAsync()
    {
        // Counts only links whose handling returned true, so a drained queue can still return 0.
        var processed = 0;

        // TryDequeue removes each URI before it is handled, so a link that fails to parse or
        // handle is discarded, not retried. URIs queued while the loop runs are picked up too.
        while (_queuedDeepLinks.TryDequeue(out var uri))
        {
            _logger.LogInformation("Processing queued deeplink: {Uri}", uri);

            var request = ParseDeepLink(uri);
            if (await HandleDeepLinkAsync(request))
            {
                processed++;
            }
        }

        if (processed > 0)
        {
            _logger.LogInformation("Processed {Count} queued deeplink(s)", processed);
        }

        return processed;
    }
}
