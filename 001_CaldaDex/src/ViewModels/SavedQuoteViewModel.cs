using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ServerClients;
using CaldaDex.Models.Library;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for displaying a saved quote in the library.
/// Wraps LibraryQuote and provides UI-specific properties.
/// </summary>
public class SavedQuoteViewModel : ObservableObject
{
    private readonly LibraryQuote _libraryQuote;
    
    public SavedQuoteViewModel(LibraryQuote quoteFile)
    {
        // Every property reads through this wrapped quote, so it must not be null.
        _libraryQuote = quoteFile ?? throw new ArgumentNullException(nameof(quoteFile));
    }
    
    /// <summary>
    /// Gets the unique quote identifier
    /// </summary>
    public string Id => _libraryQuote.Id;
    
    /// <summary>
    /// Gets the server URI
    /// </summary>
    public string ServerUri => _libraryQuote.ServerUri;
    
    /// <summary>
    /// Gets the validity end timestamp from the first route quote
    /// </summary>
    public DateTime ValidityEnd
    {
        get
        {
            var firstQuote = _libraryQuote.Quote.Quotes.FirstOrDefault();
            // Only the first route quote sets validity, and the others are ignored. A quote with
            // no routes or no end timestamp throws. That also makes ValidityDisplay, IsExpired,
            // ExpirationStatus and SortPriority throw.
            if (firstQuote?.SignableEntity.ValidityEndUnixTimestamp != null)
            {
                // The timestamp is in Unix seconds. For example, 86400 gives one day after the
                // epoch, in UTC.
                return DateTimeOffset.FromUnixTimeSeconds(firstQuote.SignableEntity.ValidityEndUnixTimestamp.Value).UtcDateTime;
            }
            throw new Exception("Empty quote");
        }
    }
    
    /// <summary>
    /// Gets when the quote was saved to the library
    /// </summary>
    public DateTime SavedAt => _libraryQuote.SavedAt;
    
    /// <summary>
    /// Gets the number of routes in the quote
    /// </summary>
    public int RouteCount => _libraryQuote.Quote.Quotes.Count();
    
    /// <summary>
    /// Gets the quote description
    /// </summary>
    public string Description => _libraryQuote.QuoteDescription;
    
    /// <summary>
    /// Gets the quote notes
    /// </summary>
    public string Notes => _libraryQuote.Notes;
    
    /// <summary>
    /// Gets the server name for display (cleaned URI)
    /// </summary>
    public string ServerName
    {
        get
        {
            try
            {
                if (Uri.TryCreate(ServerUri, UriKind.Absolute, out var uri))
                {
                    return uri.Host;
                }
            }
            catch
            {
                // If URI parsing fails, return the original string
            }
            return ServerUri;
        }
    }
    
    /// <summary>
    /// Gets validity display text
    /// </summary>
    public string ValidityDisplay
    {
        get
        {
            var now = DateTime.UtcNow;
            var timeRemaining = ValidityEnd - now;
            
            // Casts truncate toward zero. 90 minutes left shows "1h remaining", and 30 seconds
            // shows "0m remaining". An end time equal to now counts as expired, matching
            // IsExpired.
            if (timeRemaining.TotalSeconds <= 0)
                return "Expired";
            else if (timeRemaining.TotalHours < 1)
                return $"{(int)timeRemaining.TotalMinutes}m remaining";
            else if (timeRemaining.TotalDays < 1)
                return $"{(int)timeRemaining.TotalHours}h remaining";
            else
                return $"{(int)timeRemaining.TotalDays}d remaining";
        }
    }
    
    /// <summary>
    /// Gets saved display text
    /// </summary>
    public string SavedDisplay
    {
        get
        {
            var now = DateTime.UtcNow;
            var timeSince = now - SavedAt;
            
            // Relative text covers up to 7 days. Older entries show an absolute date formatted
            // with the current culture.
            if (timeSince.TotalMinutes < 1)
                return "Just now";
            else if (timeSince.TotalHours < 1)
                return $"{(int)timeSince.TotalMinutes}m ago";
            else if (timeSince.TotalDays < 1)
                return $"{(int)timeSince.TotalHours}h ago";
            else if (timeSince.TotalDays < 7)
                return $"{(int)timeSince.TotalDays}d ago";
            else
                return SavedAt.ToString("MMM d, yyyy");
        }
    }
    
    /// <summary>
    /// Gets route count display
    /// </summary>
    public string RouteCountDisplay => RouteCount == 1 ? "1 route" : $"{RouteCount} routes";
    
    /// <summary>
    /// Gets whether the quote is expired
    /// </summary>
    public bool IsExpired => DateTime.UtcNow >= ValidityEnd;
    
    /// <summary>
    /// Gets whether the quote is expiring soon (within 8 hours)
    /// </summary>
    public bool IsExpiringSoon
    {
        get
        {
            var now = DateTime.UtcNow;
            var timeRemaining = ValidityEnd - now;
            // The window is inclusive: exactly 8 hours left counts as expiring soon, while
            // already-expired quotes never do.
            return !IsExpired && timeRemaining.TotalHours <= 8;
        }
    }
    
    /// <summary>
    /// Gets whether the quote is valid (not expired)
    /// </summary>
    public bool IsValid => !IsExpired;
    
    /// <summary>
    /// Gets the expiration status enum
    /// </summary>
    public ExpirationStatus ExpirationStatus
    {
        get
        {
            // Expired is checked first because an expired quote also has no time remaining.
            if (IsExpired)
                return ExpirationStatus.Expired;
            if (IsExpiringSoon)
                return ExpirationStatus.ExpiringSoon;
            return ExpirationStatus.Valid;
        }
    }
    
    /// <summary>
    /// Gets the CSS class name for styling based on expiration status
    /// </summary>
    public string ExpirationStyleClass
    {
        get
        {
            return ExpirationStatus switch
            {
                ExpirationStatus.Expired => "quote-expired",
                ExpirationStatus.ExpiringSoon => "quote-expiring",
                _ => "quote-valid"
            };
        }
    }
    
    /// <summary>
    /// Gets the expiration warning message
    /// </summary>
    public string? ExpirationWarning
    {
        get
        {
            return ExpirationStatus switch
            {
                ExpirationStatus.Expired => "This quote has expired and cannot be used for purchases.",
                ExpirationStatus.ExpiringSoon => "This quote will expire soon. Consider using it or obtaining a new quote.",
                _ => null
            };
        }
    }
    
    /// <summary>
    /// Gets a sort priority for stable ordering (lower number = higher priority)
    /// </summary>
    public int SortPriority
    {
        get
        {
            // Example: an expiring-soon quote saved 3 days ago scores 500 + 97 = 597. A quote not
            // expiring soon and saved 150 days ago scores 0.
            var priority = 0;
            
            // Expiring soon gets higher priority (lower number)
            if (IsExpiringSoon)
                priority += 500;
                
            // Newer quotes get higher priority
            var daysSinceSaved = (DateTime.UtcNow - SavedAt).TotalDays;
            // The age bonus drops by one per whole day and is clamped at 0 after 100 days.
            priority += Math.Max(0, 100 - (int)daysSinceSaved);
            
            return priority;
        }
    }
    
    /// <summary>
    /// Gets search text for filtering
    /// </summary>
    public string SearchText => 
        $"{ServerName} {Description} {Notes}".ToLowerInvariant();
    
    /// <summary>
    /// Internal method to get the underlying LibraryQuote for operations
    /// </summary>
    internal LibraryQuote GetQuoteFile() => _libraryQuote;
}
