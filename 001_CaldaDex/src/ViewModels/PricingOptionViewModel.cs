/*
 * Presents one quote of a route as an editable pricing card and writes edits back into the shared
 * route configuration. The constructor builds seven rate-limiter toggle rows, then loads name,
 * path, recipient, currency, duration and price from the quote picked by the quote index. Edits
 * flow back through generated property-change hooks, which refresh the derived display strings and
 * notify the parent group. Toggle rows add or remove rate-limiter view models, and
 * UpdateRouteConfig copies everything back into the quote in seconds and micro units. Overlay
 * visibility also depends on the parent's editing lock, so the parent must call
 * NotifyShowProposedOverlayChanged when that lock changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.Configuration;

namespace CaldaDex.ViewModels
{
    public partial class PricingOptionViewModel : ObservableObject
    {
        /// <summary>
        /// Owning group; every field change calls back into it, so it must be assigned before any
        /// property is set.
        /// </summary>
        private readonly ServiceGroupViewModel _parent;
        /// <summary>
        /// Route object shared with the parent and edited in place by UpdateRouteConfig, not
        /// copied.
        /// </summary>
        private readonly RouteConfig _routeConfig;
        /// <summary>
        /// Selects both the entry in Quotes and the metadata key "Quote{n}Name" this card reads and
        /// writes.
        /// </summary>
        private readonly int _quoteIndex;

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
        private string _selectedFundsRecipient = string.Empty;

        [ObservableProperty]
        private Currency _selectedCurrency = Currency.USDC;

        [ObservableProperty]
        private int _durationMinutes = 1440; // 24 hours

        [ObservableProperty]
        private decimal _price = 1.00m;

        [ObservableProperty]
        private bool _isProposed = false;

        [ObservableProperty]
        private bool _isEditing = false;

        [ObservableProperty]
        private bool _isReadOnly;

        /// <summary>
        /// Only "minutes", "hours", "days", "weeks" and "months" are converted; any other text is
        /// treated as minutes by Duration.
        /// </summary>
        [ObservableProperty]
        private string _durationUnit = "days";

        /// <summary>
        /// Live strategies that are written into the quote on save; kept in step with the enabled
        /// toggle rows.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<RateLimiterStrategyViewModel> _rateLimitStrategies = new();

        /// <summary>
        /// Fixed set of seven toggle rows, one per limiter type, built once in the constructor.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<RateLimiterEditItem> _rateLimiterEditItems = new();

        public RouteConfig RouteConfig => _routeConfig;

        /// <summary>
        /// Order matters: _parent is set before loading because each property set during the load
        /// notifies it, and the toggle rows must exist before the load syncs them with the quote's
        /// strategies.
        /// </summary>
        public PricingOptionViewModel(string routeId, RouteConfig route, ServiceGroupViewModel parent, int quoteIndex = 0)
        {
            _routeId = routeId;
            _parent = parent;
            _routeConfig = route;
            _quoteIndex = quoteIndex;

            InitializeRateLimiterEditItems();
            LoadFromRouteConfig(route);
        }

        /// <summary>
        /// Neither overlay property observes the parent's lock, so NotifyShowProposedOverlayChanged
        /// has to be called when it changes.
        /// </summary>
        public bool ShowProposedOverlay => IsProposed && !_parent.LockedForEditing;

        public bool ShowAnimatedOverlay => !_parent.LockedForEditing && !IsProposed;

        public bool IsCardVisible => !IsProposed || !_parent.LockedForEditing;

        public double CardWidth => IsEditing
            ? double.NaN // Expands to fill grid/stack width
            : 240;

        /// <summary>
        /// Splits on commas and trims each piece, so "api, beta" gives ["api", "beta"]; an empty
        /// Tags gives an empty array.
        /// </summary>
        public string[] TagsArray => string.IsNullOrEmpty(Tags)
            ? Array.Empty<string>()
            : Tags.Split(',', StringSplitOptions.RemoveEmptyEntries)
                  .Select(t => t.Trim())
                  .ToArray();

        public string TagsDisplay => TagsArray.Length > 0
            ? string.Join(", ", TagsArray)
            : "No tags";

        /// <summary>
        /// Converts the stored minutes to the selected unit, with a month fixed at 30 days and a
        /// week at 7; for example 180 minutes in "hours" reads as 3, and setting 2.5 in "hours"
        /// stores 150 minutes, while fractional minutes are truncated by the int cast.
        /// </summary>
        public decimal Duration
        {
            get => DurationUnit switch
            {
                "hours" => (decimal)DurationMinutes / 60,
                "days" => (decimal)DurationMinutes / 1440,
                "weeks" => (decimal)DurationMinutes / 10080,
                "months" => (decimal)DurationMinutes / 43200,
                _ => DurationMinutes // minutes
            };
            set => DurationMinutes = DurationUnit switch
            {
                "hours" => (int)(value * 60),
                "days" => (int)(value * 1440),
                "weeks" => (int)(value * 10080),
                "months" => (int)(value * 43200),
                _ => (int)value // minutes
            };
        }

        /// <summary>
        /// The unit loses its trailing "s" only when the value is exactly 1, so 1440 minutes in
        /// days prints "1 day"; the number is rounded to a whole value.
        /// </summary>
        public string DurationDisplay
        {
            get
            {
                var duration = Duration;
                var unit = DurationUnit;
                if (duration == 1) unit = unit.TrimEnd('s');
                return $"{duration:F0} {unit}";
            }
        }

        public string PriceDisplay => $"{SelectedCurrency} {Price:F2} per {DurationDisplay}";

        /// <summary>
        /// Builds a sentence such as "1 day of access for 5 dollars"; whole prices drop the
        /// decimals while 2.5 prints as "2.50", and currencies without a listed name are
        /// lower-cased.
        /// </summary>
        public string PriceSummary
        {
            get
            {
                var price = Price;
                var currency = SelectedCurrency.ToString();
                var duration = Duration;
                // The unit is made singular here for every duration, so "days" becomes "day" in
                // the sentence.
                var unit = DurationUnit?.TrimEnd('s');
                if (duration == 1)
                {
                    unit = unit?.TrimEnd('s');
                }

                var priceFormatted = price == Math.Floor(price)
                    ? $"{price:F0}"
                    : $"{price:F2}";

                // USDC and EURC pick singular or plural names by whether the price is exactly 1.
                var currencyName = currency switch
                {
                    "USDC" when price != 1.0m => "dollars",
                    "USDC" => "dollar",
                    "EURC" when price != 1.0m => "euros",
                    "EURC" => "euro",
                    "XLM" => "XLM",
                    _ => currency.ToLower()
                };

                return $"{duration:F0} {unit} of access for {priceFormatted} {currencyName}";
            }
        }

        public string CurrencyIcon => SelectedCurrency switch
        {
            Currency.USDC => "$",
            Currency.EURC => "€",
            Currency.Stellar => "✱",
            _ => "€",
        };

        /// <summary>
        /// Shows at most two strategy texts plus a count of the rest, e.g. four strategies give "A,
        /// B +2 more"; changes to the collection do not refresh this, so RefreshRateLimitsSummary
        /// must be called.
        /// </summary>
        public string RateLimitsSummary
        {
            get
            {
                if (!RateLimitStrategies.Any()) return "No limits";

                var summaries = RateLimitStrategies.Take(2).Select(s => s.DisplayText).ToList();
                var summary = string.Join(", ", summaries);
                if (RateLimitStrategies.Count > 2)
                    summary += $" +{RateLimitStrategies.Count - 2} more";

                return summary;
            }
        }

        [RelayCommand]
        public void StartEdit()
        {
            IsEditing = true;
            OnPropertyChanged(nameof(CardWidth));
        }

        [RelayCommand]
        public void CancelEdit()
        {
            IsEditing = false;
            OnPropertyChanged(nameof(CardWidth));
        }

        /// <summary>
        /// The config is written before the parent is notified, so the parent sees the saved
        /// values.
        /// </summary>
        [RelayCommand]
        public void SaveChanges()
        {
            UpdateRouteConfig();
            IsEditing = false;
            OnPropertyChanged(nameof(CardWidth));
            _parent.OnRouteChanged();
        }

        /// <summary>
        /// Removal is delegated to the parent, which is then told separately that an option was
        /// removed.
        /// </summary>
        [RelayCommand]
        public void Remove()
        {
            _parent.RemovePricingOption(RouteId);
            _parent.OnPricingOptionRemoved();
        }

        /// <summary>
        /// These hooks also fire while LoadFromRouteConfig runs, so the parent receives change
        /// notices during construction.
        /// </summary>
        partial void OnNameChanged(string value)
        {
            _parent.OnRouteChanged();
        }

        partial void OnDescriptionChanged(string value)
        {
            _parent.OnRouteChanged();
        }

        partial void OnPublicPathChanged(string value)
        {
            _parent.OnRouteChanged();
        }

        partial void OnSelectedFundsRecipientChanged(string value)
        {
            _parent.OnRouteChanged();
        }

        /// <summary>
        /// Derived strings are recomputed on read, so each one must be announced explicitly for
        /// bindings to update.
        /// </summary>
        partial void OnSelectedCurrencyChanged(Currency value)
        {
            OnPropertyChanged(nameof(PriceDisplay));
            OnPropertyChanged(nameof(CurrencyIcon));
            OnPropertyChanged(nameof(PriceSummary));
            _parent.OnRouteChanged();
        }

        partial void OnDurationMinutesChanged(int value)
        {
            OnPropertyChanged(nameof(DurationDisplay));
            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(PriceDisplay));
            OnPropertyChanged(nameof(PriceSummary));
            _parent.OnRouteChanged();
        }

        partial void OnPriceChanged(decimal value)
        {
            OnPropertyChanged(nameof(PriceDisplay));
            OnPropertyChanged(nameof(PriceSummary));
            _parent.OnRouteChanged();
        }

        partial void OnIsProposedChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowProposedOverlay));
            OnPropertyChanged(nameof(ShowAnimatedOverlay));
            OnPropertyChanged(nameof(IsCardVisible));
        }

        partial void OnIsEditingChanged(bool value)
        {
            OnPropertyChanged(nameof(CardWidth));
        }

        /// <summary>
        /// By the time this runs the new unit is already stored, so assigning Duration converts the
        /// old displayed number with the new unit; for example 1440 minutes switched from days to
        /// hours reads 1 day, is stored as 1 hour, and becomes 60 minutes.
        /// </summary>
        partial void OnDurationUnitChanged(string oldValue, string newValue)
        {
            // An empty previous unit means no earlier number to keep, so only the notifications
            // run.
            if (!string.IsNullOrEmpty(oldValue))
            {
                // Keep the displayed number, reinterpreted in the new unit
                Duration = oldValue switch
                {
                    "minutes" => DurationMinutes,
                    "hours" => (decimal)DurationMinutes / 60,
                    "days" => (decimal)DurationMinutes / 1440,
                    "weeks" => (decimal)DurationMinutes / 10080,
                    "months" => (decimal)DurationMinutes / 43200,
                    _ => DurationMinutes
                };
            }

            OnPropertyChanged(nameof(Duration));
            OnPropertyChanged(nameof(DurationDisplay));
            OnPropertyChanged(nameof(PriceDisplay));
            OnPropertyChanged(nameof(PriceSummary));
            _parent.OnRouteChanged();
        }

        /// <summary>
        /// Name lookup falls back from the quote-specific key, to the route's "Name", to "Option n"
        /// counted from 1.
        /// </summary>
        private void LoadFromRouteConfig(RouteConfig route)
        {
            // Get quote-specific name from metadata: Quote0Name, Quote1Name, etc.
            var quoteNameKey = $"Quote{_quoteIndex}Name";
            if (route.Metadata.TryGetValue(quoteNameKey, out var quoteName))
            {
                Name = quoteName;
            }
            else if (route.Metadata.TryGetValue("Name", out var routeName))
            {
                Name = routeName;
            }
            else
            {
                Name = $"Option {_quoteIndex + 1}";
            }
            PublicPath = route.Match.Path;

            // Load quote-specific data
            var quote = _quoteIndex < route.Quotes.Count 
                ? route.Quotes[_quoteIndex] 
                : route.Quotes.FirstOrDefault() ?? new QuoteConfig();
            
            SelectedFundsRecipient = quote.ServerFundsRecipient;
            SelectedCurrency = quote.Currency;
            // The quote stores seconds; integer division drops leftover seconds, so 90 seconds
            // loads as 1 minute.
            DurationMinutes = quote.PricingStrategy.Duration / 60;
            // Prices are stored in millionths, so 2_500_000 loads as 2.5.
            Price = (decimal)quote.PricingStrategy.MicroUnitPrice / 1_000_000;
            // Run after DurationMinutes is set because it picks the unit from the minutes.
            UpdateDurationUnit();

            // Load rate limiter strategies from this quote
            RateLimitStrategies.Clear();
            foreach (var rateLimiter in quote.RateLimiterStrategies)
            {
                RateLimitStrategies.Add(new RateLimiterStrategyViewModel(rateLimiter, this));
            }

            // Runs after the strategies are rebuilt so the toggle rows reflect them.
            SyncRateLimiterEditItems();
        }

        private void InitializeRateLimiterEditItems()
        {
            RateLimiterEditItems.Clear();

            // Create all 7 predefined rate limiter types
            var rateLimiterDefinitions = new[]
            {
                ("CallCount", "calls"),
                ("CallRate", "calls/window"),
                ("StreamRateUpload", "bytes/sec"),
                ("StreamRateDownload", "bytes/sec"),
                ("DataLimitUpload", "bytes"),
                ("DataLimitDownload", "bytes"),
                ("Credit", "credits")
            };

            // Each row starts disabled with a default value, and its change handler is attached so
            // later toggles and value edits reach this view model.
            foreach (var (type, units) in rateLimiterDefinitions)
            {
                var editItem = new RateLimiterEditItem
                {
                    Type = type,
                    Units = units,
                    Value = GetDefaultValueForType(type),
                    IsEnabled = false
                };
                editItem.PropertyChanged += OnRateLimiterEditItemChanged;
                RateLimiterEditItems.Add(editItem);
            }
        }

        private static decimal GetDefaultValueForType(string type)
        {
            return type switch
            {
                "CallCount" => 100m,
                "CallRate" => 60m,
                "StreamRateUpload" => 100_000m,
                "StreamRateDownload" => 500_000m,
                "DataLimitUpload" => 50_000_000m,
                "DataLimitDownload" => 100_000_000m,
                "Credit" => 1000m,
                _ => 100m
            };
        }

        /// <summary>
        /// Rows are reset before the strategies are applied. Enabling a row raises its handler,
        /// whose duplicate check in EnableRateLimiter stops a second strategy of the same type from
        /// being added.
        /// </summary>
        private void SyncRateLimiterEditItems()
        {
            // Reset all to disabled
            foreach (var item in RateLimiterEditItems)
            {
                item.IsEnabled = false;
                item.Value = GetDefaultValueForType(item.Type);
            }

            // Enable and set values for existing strategies
            foreach (var strategy in RateLimitStrategies)
            {
                var editItem = RateLimiterEditItems.FirstOrDefault(i => i.Type == strategy.Type);
                if (editItem != null)
                {
                    // IsEnabled is set before Value so that the value change passes the enabled
                    // check in the handler.
                    editItem.IsEnabled = true;
                    editItem.Value = GetValueFromStrategy(strategy);
                }
            }

            UpdateDisableConstraints();
        }

        /// <summary>
        /// Null fields fall back to fixed values; both stream types fall back to 100_000 and both
        /// data types to 50_000_000.
        /// </summary>
        private static decimal GetValueFromStrategy(RateLimiterStrategyViewModel strategy)
        {
            return strategy.Type switch
            {
                "CallCount" => strategy.Count ?? 100,
                "CallRate" => strategy.MaxCalls ?? 60,
                "StreamRateUpload" or "StreamRateDownload" => strategy.BytesPerSecond ?? 100_000,
                "DataLimitUpload" or "DataLimitDownload" => strategy.Bytes ?? 50_000_000,
                "Credit" => strategy.Credits ?? 1000,
                _ => 100
            };
        }

        /// <summary>
        /// Only enabled rows are updated: with one enabled row its CanDisable becomes false, and
        /// disabled rows keep whatever value they had.
        /// </summary>
        private void UpdateDisableConstraints()
        {
            var enabledCount = RateLimiterEditItems.Count(i => i.IsEnabled);
            var canDisable = enabledCount > 1;

            foreach (var item in RateLimiterEditItems.Where(i => i.IsEnabled))
            {
                item.CanDisable = canDisable;
            }
        }

        /// <summary>
        /// Only IsEnabled and Value changes are acted on; value edits on disabled rows are ignored.
        /// </summary>
        private void OnRateLimiterEditItemChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not RateLimiterEditItem editItem) return;

            switch (e.PropertyName)
            {
                case nameof(RateLimiterEditItem.IsEnabled):
                    if (editItem.IsEnabled)
                    {
                        EnableRateLimiter(editItem);
                    }
                    else
                    {
                        DisableRateLimiter(editItem);
                    }
                    break;

                case nameof(RateLimiterEditItem.Value):
                    if (editItem.IsEnabled)
                    {
                        UpdateRateLimiterValue(editItem);
                    }
                    break;
            }
        }

        private void EnableRateLimiter(RateLimiterEditItem editItem)
        {
            // Check if already exists
            if (RateLimitStrategies.Any(s => s.Type == editItem.Type))
                return;

            var strategyConfig = CreateStrategyFromEditItem(editItem);
            var strategyVm = new RateLimiterStrategyViewModel(strategyConfig, this);
            RateLimitStrategies.Add(strategyVm);

            UpdateDisableConstraints();
            _parent.OnRouteChanged();
        }

        /// <summary>
        /// The row has already switched off when this runs, so a count of zero means it was the
        /// last enabled row and it is switched back on; that re-enable reaches EnableRateLimiter,
        /// which returns early because the strategy still exists.
        /// </summary>
        private void DisableRateLimiter(RateLimiterEditItem editItem)
        {
            // Enforce minimum one enabled
            var enabledCount = RateLimiterEditItems.Count(i => i.IsEnabled);
            if (enabledCount < 1)
            {
                editItem.IsEnabled = true; // Re-enable
                return;
            }

            var strategy = RateLimitStrategies.FirstOrDefault(s => s.Type == editItem.Type);
            if (strategy != null)
            {
                RateLimitStrategies.Remove(strategy);
                UpdateDisableConstraints();
                _parent.OnRouteChanged();
            }
        }

        /// <summary>
        /// Decimal values are truncated by the casts, so 99.9 calls becomes 99.
        /// </summary>
        private void UpdateRateLimiterValue(RateLimiterEditItem editItem)
        {
            var strategy = RateLimitStrategies.FirstOrDefault(s => s.Type == editItem.Type);
            if (strategy == null) return;

            switch (editItem.Type)
            {
                case "CallCount":
                    strategy.Count = (int)editItem.Value;
                    break;
                case "CallRate":
                    strategy.MaxCalls = (int)editItem.Value;
                    break;
                case "StreamRateUpload":
                case "StreamRateDownload":
                    strategy.BytesPerSecond = (long)editItem.Value;
                    break;
                case "DataLimitUpload":
                case "DataLimitDownload":
                    strategy.Bytes = (long)editItem.Value;
                    break;
                case "Credit":
                    strategy.Credits = (int)editItem.Value;
                    break;
            }

            _parent.OnRouteChanged();
        }

        /// <summary>
        /// Only CallRate and the two stream types get window fields, 60 and 300 seconds; the other
        /// types carry just their amount.
        /// </summary>
        private static RateLimiterStrategyConfig CreateStrategyFromEditItem(RateLimiterEditItem editItem)
        {
            var config = new RateLimiterStrategyConfig { Type = editItem.Type };

            switch (editItem.Type)
            {
                case "CallCount":
                    config.Count = (int)editItem.Value;
                    break;
                case "CallRate":
                    config.MaxCalls = (int)editItem.Value;
                    config.WindowSeconds = 60; // 1 minute window
                    break;
                case "StreamRateUpload":
                case "StreamRateDownload":
                    config.BytesPerSecond = (long)editItem.Value;
                    config.WindowDurationInSeconds = 300; // 5 minutes window
                    break;
                case "DataLimitUpload":
                case "DataLimitDownload":
                    config.Bytes = (long)editItem.Value;
                    break;
                case "Credit":
                    config.Credits = (int)editItem.Value;
                    break;
            }

            return config;
        }

        /// <summary>
        /// Picks the largest unit whose threshold the minutes reach, e.g. 180 minutes gives "hours"
        /// and displays 3 hours.
        /// </summary>
        private void UpdateDurationUnit()
        {
            var minutes = DurationMinutes;

            // Auto-update duration unit based on duration minutes
            if (DurationMinutes < 60)
            {
                DurationUnit = "minutes";
            }
            else if (DurationMinutes < 1440)
            {
                DurationUnit = "hours";
            }
            else if (DurationMinutes < 10080)
            {
                DurationUnit = "days";
            }
            else if (DurationMinutes < 43200)
            {
                DurationUnit = "weeks";
            }
            else
            {
                DurationUnit = "months";
            }

            // Changing DurationUnit reinterprets the duration through OnDurationUnitChanged and
            // alters DurationMinutes; for 180 minutes switching from days to hours, 0.125 day
            // becomes 7 minutes, so the saved value is restored here.
            DurationMinutes = minutes;
        }

        /// <summary>
        /// Name is always written under the quote-specific key, never to the route's plain "Name"
        /// entry.
        /// </summary>
        public void UpdateRouteConfig()
        {
            _routeConfig.Metadata[$"Quote{_quoteIndex}Name"] = Name;
            _routeConfig.Match.Path = PublicPath;

            // Pads with default quotes until the index exists; with one quote and index 2, two
            // quotes are added.
            while (_routeConfig.Quotes.Count <= _quoteIndex)
            {
                _routeConfig.Quotes.Add(new QuoteConfig());
            }

            var quote = _routeConfig.Quotes[_quoteIndex];
            quote.ServerFundsRecipient = SelectedFundsRecipient;
            quote.Currency = SelectedCurrency;
            quote.PricingStrategy.Duration = DurationMinutes * 60; // minutes to seconds
            // The ulong cast drops any fraction of a micro unit.
            quote.PricingStrategy.MicroUnitPrice = (ulong)(Price * 1_000_000); // decimal to micro
            // The quote's limiter list is rebuilt from the current strategies, so removed
            // strategies disappear from the config.
            quote.RateLimiterStrategies.Clear();
            foreach (var rateLimiter in RateLimitStrategies)
            {
                quote.RateLimiterStrategies.Add(rateLimiter.ToRateLimiterStrategyConfig());
            }
        }

        public void RefreshRateLimitsSummary()
        {
            OnPropertyChanged(nameof(RateLimitsSummary));
        }

        /// <summary>
        /// Called when the parent's editing lock changes, since all three properties read it.
        /// </summary>
        public void NotifyShowProposedOverlayChanged()
        {
            OnPropertyChanged(nameof(ShowAnimatedOverlay));
            OnPropertyChanged(nameof(ShowProposedOverlay));
            OnPropertyChanged(nameof(IsCardVisible));
        }
    }
}
