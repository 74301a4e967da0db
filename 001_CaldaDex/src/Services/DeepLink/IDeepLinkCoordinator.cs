using CaldaDex.Models.DeepLink;

namespace CaldaDex.Services.DeepLink;

/// <summary>
/// Coordinates deep-link navigation across connect, route, and purchase flows.
/// </summary>
public interface IDeepLinkCoordinator
{
    /// <summary>
    /// Handles a deep-link request by routing to the appropriate flow.
    /// </summary>
    /// <param name="request">The deep-link request to handle</param>
    Task<bool> HandleDeepLinkAsync(DeepLinkRequest request);
}
