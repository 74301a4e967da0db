using CaldaDex.Models.DeepLink;

namespace CaldaDex.Services.DeepLink;

/// <summary>
/// Service for handling deep links (BRILEVO:// URLs).
/// </summary>
public interface IDeepLinkService
{
	/// <summary>
	/// Parses a deep link URI.
	/// </summary>
	/// <param name="uri">The deep link URI (e.g., BRILEVO://add/?url=...).</param>
	/// <returns>The parsed deep link request.</returns>
	/// <exception cref="ArgumentException">Thrown if the URI is invalid.</exception>
	DeepLinkRequest ParseDeepLink(string uri);

	/// <summary>
	/// Handles a deep link request by bringing the app to foreground and showing appropriate UI.
	/// </summary>
	/// <param name="request">The parsed deep link request.</param>
	/// <returns>True if the request was handled successfully.</returns>
	Task<bool> HandleDeepLinkAsync(DeepLinkRequest request);

	/// <summary>
	/// Queues a deep link URI for later processing.
	/// </summary>
	/// <param name="uri">The deep link URI.</param>
	void QueueDeepLink(string uri);

	/// <summary>
	/// Processes all queued deep links.
	/// </summary>
	/// <returns>The number of processed deep links.</returns>
	Task<int> ProcessQueuedDeepLinksAsync();

	/// <summary>
	/// Event fired when a deep link is received (either at startup or via single-instance forwarding).
	/// </summary>
	event EventHandler<DeepLinkRequest> DeepLinkReceived;
}
