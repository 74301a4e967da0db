namespace CaldaDex.Models.DeepLink;

/// <summary>
/// Represents a parsed deep link request for dashboard integration
/// </summary>
public class DeepLinkRequest
{
    /// <summary>
    /// The action to perform (e.g., "rent")
    /// </summary>
    public string Action { get; init; } = string.Empty;
    
    /// <summary>
    /// The BrileVo server URL
    /// </summary>
    public string ServerUrl { get; init; } = string.Empty;
    
    /// <summary>
    /// The quote route ID
    /// </summary>
    public string RouteId { get; init; } = string.Empty;
    
    /// <summary>
    /// Optional quote option index
    /// </summary>
    public int? QuoteIndex { get; init; }
    
    /// <summary>
    /// Optional option name hint used as a fallback if index is stale
    /// </summary>
    public string? OptionName { get; init; }

    /// <summary>
    /// Optional callback URL the dashboard provided for the app to POST
    /// the rented cluster's connection info back to on success.
    /// </summary>
    public string? Callback { get; init; }
    
    /// <summary>
    /// The raw URI that was parsed
    /// </summary>
    public string RawUri { get; init; } = string.Empty;
    
    /// <summary>
    /// Validation status - true if request is valid
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(Action) && 
                          !string.IsNullOrEmpty(ServerUrl) && 
                          !string.IsNullOrEmpty(RouteId);
    
    /// <summary>
    /// Error message if parsing failed
    /// </summary>
    public string? ErrorMessage { get; init; }
    
    /// <summary>
    /// Creates a successful parse result
    /// </summary>
    public static DeepLinkRequest Create(string action, string serverUrl, string routeId, 
        int? quoteIndex, string? optionName, string? callback, string rawUri)
    {
        // Does not check its arguments; use IsValid to find out whether the action, server URL and
        // route ID are all present.
        return new DeepLinkRequest
        {
            Action = action,
            ServerUrl = serverUrl,
            RouteId = routeId,
            QuoteIndex = quoteIndex,
            OptionName = optionName,
            Callback = callback,
            RawUri = rawUri
        };
    }
    
    /// <summary>
    /// Creates a failed parse result with error message
    /// </summary>
    public static DeepLinkRequest Invalid(string errorMessage, string rawUri)
    {
        // Leaves Action, ServerUrl and RouteId empty, so IsValid is always false for these
        // results.
        return new DeepLinkRequest
        {
            ErrorMessage = errorMessage,
            RawUri = rawUri
        };
    }
}
