using ServerClients.Models;

namespace CaldaDex.Models.Library;

/// <summary>
/// A service server's signed quote kept in the library, with when and why it was saved.
/// </summary>
public class LibraryQuote
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The server the quote came from.
    /// </summary>
    public string ServerUri { get; set; } = string.Empty;

    public Quote Quote { get; set; } = new();

    public DateTime SavedAt { get; set; } = DateTime.UtcNow;

    public string QuoteDescription { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;
}
