using CaldaDex.Models.Configuration;

using CommunityToolkit.Mvvm.ComponentModel;

using System.Collections.ObjectModel;

namespace CaldaDex.ViewModels.Import;

public partial class ImportPricingOptionViewModel : ObservableObject
{
    /// <summary>
    /// Selects which entry of routeConfig.Quotes this option shows and which "Quote{n}Name"
    /// metadata key names it.
    /// </summary>
    private readonly int _quoteIndex;

    /// <summary>
    /// Position of this option's quote among its route's quotes.
    /// </summary>
    public int QuoteIndex => _quoteIndex;

    [ObservableProperty]
    private string _routeId = string.Empty;

    [ObservableProperty]
    private string _name = "Basic";

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _publicPath = string.Empty;

    [ObservableProperty]
    private string _tags = string.Empty;

    [ObservableProperty]
    private Currency _selectedCurrency = Currency.USDC;

    [ObservableProperty]
    private int _durationMinutes = 1440;

    [ObservableProperty]
    private decimal _price = 1.00m;

    [ObservableProperty]
    private string _durationUnit = "days";

    /// <summary>
    /// Reference to the parent service group for accessing all options
    /// </summary>
    public ServiceViewModel? ParentService { get; set; }

    public ImportPricingOptionViewModel(RouteConfig routeConfig, int quoteIndex = 0)
    {
        // An index past the end of Quotes falls back to the first quote, or to a new QuoteConfig
        // when Quotes is empty.
        _quoteIndex = quoteIndex;

        RouteId = routeConfig.RouteId;
        
        // Get description from metadata
        Description = routeConfig.Metadata.TryGetValue("description", out var desc) ? desc : string.Empty;
        PublicPath = routeConfig.Match.Path;
        
        // Get tags from metadata
        Tags = routeConfig.Metadata.TryGetValue("tags", out var tags) ? tags : string.Empty;

        // Get the appropriate quote for this index
        var quote = quoteIndex < routeConfig.Quotes.Count ? routeConfig.Quotes[quoteIndex] : routeConfig.Quotes.FirstOrDefault() ?? new QuoteConfig();

        // Get quote-specific name from metadata or use a default based on index
        var quoteNameKey = $"Quote{quoteIndex}Name";
        // Name lookup order: per-quote key, then the shared "Name" key, then "Option n" with n
        // counted from 1.
        if (routeConfig.Metadata.TryGetValue(quoteNameKey, out var quoteName))
        {
            Name = quoteName;
        }
        else if (routeConfig.Metadata.TryGetValue("Name", out var baseName))
        {
            Name = baseName;
        }
        else
        {
            Name = $"Option {quoteIndex + 1}";
        }

        // Duration is stored in seconds and integer division drops leftover seconds, so 90 seconds
        // becomes 1 minute.
        SelectedCurrency = quote.Currency;

        // Convert duration from seconds to minutes
        DurationMinutes = quote.PricingStrategy.Duration / 60;

        // Convert price from micro-units to currency units
        Price = (decimal)quote.PricingStrategy.MicroUnitPrice / 1000000m;

        // Determine the best duration unit based on minutes
        DurationUnit = DurationMinutes switch
        {
            >= 43200 => "months",  // 30 days
            >= 10080 => "weeks",   // 7 days
            >= 1440 => "days",    // 24 hours
            >= 60 => "hours",     // 60 minutes
            _ => "minutes"
        };

        // Rate limiting strategies
        RateLimitStrategies = new ObservableCollection<RateLimiterStrategyViewModel>(
            quote.RateLimiterStrategies.Select(r => new RateLimiterStrategyViewModel(r, null)));
    }

    /// <summary>
    /// Parse tags into an array
    /// </summary>
    public string[] TagsArray => string.IsNullOrEmpty(Tags)
        ? Array.Empty<string>()
        : Tags.Split(',', StringSplitOptions.RemoveEmptyEntries)
              .Select(t => t.Trim()).ToArray();

    /// <summary>
    /// Fixed width for the card layout; it does not depend on the content.
    /// </summary>
    public double CardWidth => 240d;

    [ObservableProperty]
    private ObservableCollection<RateLimiterStrategyViewModel> _rateLimitStrategies = new();

    /// <summary>
    /// Get numeric duration for display
    /// </summary>
    public decimal Duration => DurationUnit switch
    {
        "hours" => (decimal)DurationMinutes / 60m,
        "days" => (decimal)DurationMinutes / 1440m,
        "weeks" => (decimal)DurationMinutes / 10080m,
        "months" => (decimal)DurationMinutes / 43200m,
        _ => DurationMinutes
    };

    /// <summary>
    /// Get formatted duration display
    /// </summary>
    public string DurationDisplay
    {
        get
        {
            // Duration is not rounded, so a value such as 36 hours shows as "2 days" under F0;
            // only exactly 1 drops the trailing "s".
            var duration = Duration;
            var unit = DurationUnit;

            // If the value is 1, singularize the unit
            if (duration == decimal.One)
                unit = unit.TrimEnd('s');

            // F0 rounds for display only; Duration itself keeps the fraction, so 90 minutes (1.5
            // hours) prints as "2 hours".
            return $"{duration:F0} {unit}";
        }
    }

    /// <summary>
    /// Get formatted price display
    /// </summary>
    public string PriceDisplay => $"{SelectedCurrency} {Price:F2} per {DurationDisplay}";

    /// <summary>
    /// Get human-readable price summary
    /// </summary>
    public string PriceSummary
    {
        get
        {
            var priceValue = Price;
            var amountStr = SelectedCurrency.ToString();
            // The unit is chosen from DurationMinutes only in the constructor, so a later change
            // to DurationMinutes keeps the old unit and can give fractional values.
            var durationVal = Duration;
            var durationUnit = DurationUnit;

            // Singularize if duration is 1
            if (durationVal == decimal.One)
                durationUnit = durationUnit?.TrimEnd('s');

            // Format price - show decimals only if needed
            var formattedPrice = priceValue == Math.Floor(priceValue) ? $"{priceValue:F0}" : $"{priceValue:F2}";

            // Determine currency term (singular/plural)
            var currencyUnit = SelectedCurrency switch
            {
                Currency.USDC when priceValue == decimal.One => "dollar",
                Currency.USDC => "dollars",
                Currency.EURC when priceValue == decimal.One => "euro",
                Currency.EURC => "euros",
                Currency.Stellar => "XLM",
                _ => amountStr.ToLower()
            };

            // Example: 1440 minutes at price 5 gives "1 day of access for 5 dollars"; price 5.5
            // gives "5.50 dollars".
            return $"{durationVal:F0} {durationUnit} of access for {formattedPrice} {currencyUnit}";
        }
    }

    /// <summary>
    /// Get formatted rate limit summary
    /// </summary>
    public string RateLimitSummary
    {
        get
        {
            // An empty collection gives fixed text rather than an empty join.
            if (RateLimitStrategies.Count == 0)
                return "No rate limits";

            var strategies = RateLimitStrategies.Select(s => s.DisplayText).ToArray();
            return string.Join(", ", strategies);
        }
    }
}
