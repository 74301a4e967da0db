/*
 * Wraps a service entry and its quote for display, filling fixed defaults for category, tags and
 * rating and counting down to the quote's expiry. The constructor computes the first countdown
 * text, then starts a thread-pool timer whose ticks post UpdateExpirationTime to the Avalonia UI
 * thread. Each run reads the validity end of the first quote, rewrites ExpirationTimeRemaining and
 * retunes the timer interval by how much time is left. Once that end passes, it flags the view
 * model as expired and calls OnExpired.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldaDex.ViewModels.Import;
using ServerClients.Models;

namespace CaldaDex.ViewModels
{
    public partial class ServiceViewModel : ObservableObject
    {
        /// <summary>
        /// Ticks on a thread-pool thread and is set to null once the quote has lapsed, so later
        /// runs skip Change.
        /// </summary>
        private System.Threading.Timer? _expirationTimer;
        
        /// <summary>
        /// Bound countdown text, null when there is no quote or no validity end to count down to.
        /// </summary>
        [ObservableProperty] private string? _expirationTimeRemaining;
        
        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public ServiceCategory Category { get; }
        public string Provider { get; }
        public string PricingDisplay { get; }
        public string[] Tags { get; }
        public float Rating { get; }
        public string ApiEndpoint { get; }
        public string DetailedDescription { get; }
        public Quote Quote { get; }
        public string ServerUrl { get; }
        public ObservableCollection<ImportPricingOptionViewModel> PricingOptions { get; }
        public bool IsExpired { get; private set; }
        public Action<ServiceViewModel>? OnExpired { get; set; }
        
        /// <summary>
        /// Enum names with underscores read with spaces, so a member Foo_Bar would show as Foo Bar.
        /// </summary>
        public string CategoryDisplay => Category.ToString().Replace("_", " ");
        public string RatingDisplay => $"⭐ {Rating:F1}";
        public string TagsDisplay => string.Join(", ", Tags);
        /// <summary>
        /// Maps the category to an icon glyph string, and any category not listed falls back to the
        /// last glyph.
        /// </summary>
        public string CategoryIcon => Category switch
        {
            ServiceCategory.AI => "\uF544",
            ServiceCategory.Data => "\uF080",
            ServiceCategory.Blockchain => "\uF0C1",
            ServiceCategory.Storage => "\uF0A0",
            ServiceCategory.Security => "\uF023",
            ServiceCategory.Communication => "\uF095",
            _ => "\uF0AD"
        };
        
        public ServiceViewModel(string id, string name, string description, string apiEndpoint, Quote quote, string serverUrl, ObservableCollection<ImportPricingOptionViewModel> pricingOptions )
        {
            Id = id;
            Name = name;
            Description = description;
            ApiEndpoint = apiEndpoint;
            Quote = quote;
            ServerUrl = serverUrl;
            PricingOptions = pricingOptions;
            
            // Compute display properties
            Category = ServiceCategory.AI; // Default category
            // A null server URL shows as the fallback text.
            Provider = serverUrl ?? "Unknown Provider";
            // Pluralises by count: 1 gives "1 pricing option", while 0 or 3 give "0 pricing
            // options" and "3 pricing options".
            PricingDisplay = $"{pricingOptions.Count} pricing option{(pricingOptions.Count == 1 ? "" : "s")}";
            Tags = Array.Empty<string>();
            Rating = 0.0f;
            DetailedDescription = description;
            
            // Initialize expiration time
            UpdateExpirationTime();
            
            // Create timer that updates every second
            _expirationTimer = new System.Threading.Timer(
                _ => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateExpirationTime),
                null,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(1)
            );
        }
        
        /// <summary>
        /// Runs from the constructor and, through the UI thread, from the timer, so the expiry
        /// callback can change bound collections.
        /// </summary>
        private void UpdateExpirationTime()
        {
            // Without any quotes there is nothing to count down, so the text is cleared.
            if (Quote?.Quotes == null || Quote.Quotes.Count == 0)
            {
                ExpirationTimeRemaining = null;
                return;
            }
            
            // Check the validity end of the first quote
            var firstQuote = Quote.Quotes[0];
            // Only a RouteQuote carries the validity end, so any other signable entity yields null
            // and clears the text.
            var signableEntity = firstQuote.SignableEntity as RouteQuote;
            
            if (signableEntity == null || !signableEntity.ValidityEndUnixTimestamp.HasValue)
            {
                ExpirationTimeRemaining = null;
                return;
            }
            
            // The Unix timestamp is in seconds and is compared against UTC now, so the local time
            // zone does not change the result.
            var expirationTime = DateTimeOffset.FromUnixTimeSeconds(signableEntity.ValidityEndUnixTimestamp.Value).UtcDateTime;
            var timeRemaining = expirationTime - DateTime.UtcNow;
            
            if (timeRemaining.TotalSeconds <= 0)
            {
                // Quote has expired
                ExpirationTimeRemaining = "Expired";
                // The timer is disposed and cleared so no new ticks are scheduled once the quote
                // has lapsed.
                _expirationTimer?.Dispose();
                _expirationTimer = null;
                IsExpired = true;
                // Raised after IsExpired is set, so handlers already see the view model flagged as
                // expired.
                OnExpired?.Invoke(this);
                return;
            }
            
            // Within 3 hours - show seconds precision
            if (timeRemaining.TotalHours < 3)
            {
                // Update timer to run every second
                if (_expirationTimer != null)
                {
                    // Change resets both the due time and the period on each run, so the next tick
                    // comes one second from now.
                    _expirationTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                }
                
                // Example: 2 h 5 m 7 s left gives "2h 5m 7s remaining", and 45 s left falls
                // through to "45s remaining".
                if (timeRemaining.TotalHours >= 1)
                    ExpirationTimeRemaining = $"{(int)timeRemaining.TotalHours}h {timeRemaining.Minutes}m {timeRemaining.Seconds}s remaining";
                else if (timeRemaining.TotalMinutes >= 1)
                    ExpirationTimeRemaining = $"{(int)timeRemaining.TotalMinutes}m {timeRemaining.Seconds}s remaining";
                else
                    ExpirationTimeRemaining = $"{(int)timeRemaining.TotalSeconds}s remaining";
            }
            // More than 3 hours - optimize to 5 second intervals
            else
            {
                // Update timer to run every 5 seconds to save resources
                if (_expirationTimer != null)
                {
                    // Beyond three hours the text shows no seconds, so a tick every five seconds
                    // is enough.
                    _expirationTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
                }
                
                // Example: 30 hours left has TotalDays 1.25 and shows "1d 6h remaining", while 5 h
                // 20 m shows "5h 20m remaining".
                if (timeRemaining.TotalDays >= 1)
                    ExpirationTimeRemaining = $"{(int)timeRemaining.TotalDays}d {timeRemaining.Hours}h remaining";
                else
                    ExpirationTimeRemaining = $"{(int)timeRemaining.TotalHours}h {timeRemaining.Minutes}m remaining";
            }
        }
    }
}
