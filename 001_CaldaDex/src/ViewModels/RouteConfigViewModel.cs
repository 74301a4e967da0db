/*
 * Edits one route of a service configuration: the constructor copies a RouteConfig into observable
 * fields, the UI edits those fields, and UpdateRouteConfig writes them back into a RouteConfig.
 * Duration is kept as whole minutes and shown through Duration in a chosen unit, while price is
 * kept as a decimal and stored as millionths. Loading goes through the generated properties, so
 * their change hooks run during construction as well. Each of those hooks sets HasUnsavedChanges
 * and calls the parent's OnRouteChanged, and MarkAsSaved clears the flag. The parent supplies the
 * recipient accounts and the sibling routes.
 */
using CaldaDex.Models.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace CaldaDex.ViewModels
{
	public partial class RouteConfigViewModel : ObservableObject
	{
		[ObservableProperty]
		private string _routeId = string.Empty;

		[ObservableProperty]
		private string _description = string.Empty;

		[ObservableProperty]
		private string _pathPattern = string.Empty;

		[ObservableProperty]
		private string _selectedFundsRecipient = string.Empty;

		[ObservableProperty]
		private Currency _selectedCurrency = Currency.Stellar;

		[ObservableProperty]
		private int _durationMinutes = 60;

		[ObservableProperty]
		private decimal _price = 0.005m;

		[ObservableProperty]
		private ObservableCollection<RateLimiterStrategyViewModel> _rateLimitStrategies = [];

		private readonly ServiceConfigurationViewModel _parent;

		[ObservableProperty]
		private bool _isExpanded = false;

		[ObservableProperty]
		private bool _hasUnsavedChanges = false;

		[ObservableProperty]
		private string _durationUnit = "minutes";

		[ObservableProperty]
		private QualityPreset _selectedQualityPreset;

		// Alias for PathPattern (named as "PublicUrl" in the UI)
		public string PublicUrl
		{
			get => PathPattern;
			set => PathPattern = value;
		}

		// Duration expressed in the currently selected duration unit
		public decimal Duration
		{
			// Divides the stored minutes by the unit's size, so 90 minutes with the unit "hours"
			// reads as 1.5.
			get
			{
				// Convert minutes to the selected unit
				return DurationUnit switch
				{
					"hours" => DurationMinutes / 60m,
					"days" => DurationMinutes / 1440m,
					"weeks" => DurationMinutes / 10080m,
					"months" => DurationMinutes / 43200m, // 30-day month
					_ => DurationMinutes // Minutes
				};
			}
			// The int casts truncate, so 1.5 hours gives 90 minutes but 0.01 hours (0.6 minutes)
			// gives 0. The unit itself is not changed here.
			set
			{
				// Convert from the selected unit to minutes
				var minutes = DurationUnit switch
				{
					"hours" => (int)(value * 60m),
					"days" => (int)(value * 1440m),
					"weeks" => (int)(value * 10080m),
					"months" => (int)(value * 43200m),
					_ => (int)value // Minutes
				};
				DurationMinutes = minutes;
			}
		}

		// Single selected account for funds recipient
		public WalletAccountDisplayInfo SelectedFundsRecipientAccount
		{
			get
			{
				// Returns null when no recipient key is set or the parent has no account list.
				if (string.IsNullOrEmpty(_selectedFundsRecipient) || _parent?.FundsRecipientAccounts == null)
					return null;

				// Matches by public key and yields null if the stored key is not in the parent's
				// list.
				return _parent.FundsRecipientAccounts.FirstOrDefault(a => a.PublicKey == _selectedFundsRecipient);
			}
			set
			{
				// A null value leaves the stored key as it is, but the notification below still
				// fires so bindings read back the current account.
				if (value != null)
				{
					SelectedFundsRecipient = value.PublicKey;
				}
				OnPropertyChanged(nameof(SelectedFundsRecipientAccount));
			}
		}

		/// <summary>
		/// Integer division drops remainders, so 90 minutes shows "1 hr" and 2000 minutes shows "1
		/// days".
		/// </summary>
		public string DurationDisplay => DurationMinutes < 60
			? $"{DurationMinutes} min"
			: DurationMinutes < 1440
				? $"{DurationMinutes / 60} hr"
				: $"{DurationMinutes / 1440} days";

		public string RateLimitsSummary
		{
			get
			{
				if (!RateLimitStrategies.Any())
					return "No limits";

				var summaries = new System.Collections.Generic.List<string>();
				foreach (var strategy in RateLimitStrategies.Take(2)) // Show max 2 in summary
				{
					// Type is lower-cased before matching, so its case does not matter. A null or
					// unknown type adds no text but still counts toward the "+N more" total.
					switch (strategy.Type?.ToLower())
					{
						case "callcount":
							summaries.Add($"{strategy.Count} calls");
							break;
						case "streamrateupload":
							summaries.Add($"{strategy.BytesPerSecond} B/s up");
							break;
						case "streamratedownload":
							summaries.Add($"{strategy.BytesPerSecond} B/s down");
							break;
						case "datalimitupload":
							summaries.Add($"{strategy.Bytes} B up");
							break;
						case "datalimitdownload":
							summaries.Add($"{strategy.Bytes} B down");
							break;
						case "credit":
							summaries.Add($"{strategy.Credits} credits");
							break;
					}
				}

				var result = string.Join(", ", summaries);
				// With five strategies, two are described and " +3 more" is appended.
				if (RateLimitStrategies.Count > 2)
					result += $" +{RateLimitStrategies.Count - 2} more";

				return result;
			}
		}

		public string SelectedCurrencyDisplay => SelectedCurrency.ToString();

		public RouteConfigViewModel(string routeId, RouteConfig route, ServiceConfigurationViewModel parent, bool isExpanded = false)
		{
			_parent = parent;
			_routeId = routeId;
			IsExpanded = isExpanded;
			LoadFromRouteConfig(route);
		}

		[RelayCommand]
		public void ExpandRoute()
		{
			IsExpanded = true;

			// Collapse all other routes when this one is expanded
			foreach (var otherRoute in _parent.Routes.Where(r => r != this))
			{
				otherRoute.IsExpanded = false;
			}
		}

		private void LoadFromRouteConfig(RouteConfig route)
		{
			// Get description from metadata
			Description = route.Metadata.TryGetValue("Description", out var desc) ? desc : string.Empty;

			// Use the actual path pattern
			PathPattern = route.Match.Path;

			// Get quote config
			var quote = route.Quotes.FirstOrDefault() ?? new QuoteConfig();
			SelectedFundsRecipient = quote.ServerFundsRecipient;
			SelectedCurrency = quote.Currency;
			// The stored duration is in seconds, and integer division drops leftover seconds, so
			// 150 seconds loads as 2 minutes.
			DurationMinutes = quote.PricingStrategy.Duration / 60;
			// A stored price of 5000 micro-units becomes 0.005.
			Price = quote.PricingStrategy.MicroUnitPrice / 1_000_000m;

			// Set duration unit based on minutes value
			UpdateDurationUnit();

			// Load rate limit strategies
			RateLimitStrategies.Clear();
			foreach (var strategy in quote.RateLimiterStrategies)
			{
				RateLimitStrategies.Add(new RateLimiterStrategyViewModel(strategy, null));
			}
		}

		private void UpdateDurationUnit()
		{
			if (DurationMinutes < 60)
			{
				DurationUnit = "minutes";
			}
			else if (DurationMinutes < 1440) // Less than 24 hours
			{
				DurationUnit = "hours";
			}
			else if (DurationMinutes < 10080) // Less than 7 days
			{
				DurationUnit = "days";
			}
			else if (DurationMinutes < 43200) // Less than 30 days
			{
				DurationUnit = "weeks";
			}
			else
			{
				DurationUnit = "months";
			}
		}

		/// <summary>
		/// Mutates the given route in place and writes only to its first quote, creating that quote
		/// if the list is empty.
		/// </summary>
		public void UpdateRouteConfig(RouteConfig route)
		{
			// Update description in metadata
			route.Metadata["Description"] = Description;

			// Use the path pattern directly
			route.Match.Path = PathPattern;

			// Update quote config
			if (route.Quotes.Count == 0)
			{
				route.Quotes.Add(new QuoteConfig());
			}

			var quote = route.Quotes[0];
			quote.ServerFundsRecipient = SelectedFundsRecipient;
			quote.Currency = SelectedCurrency;
			quote.PricingStrategy.Duration = DurationMinutes * 60;
			// The cast drops fractions of a micro-unit, so a price of 0.0000015 is stored as 1.
			quote.PricingStrategy.MicroUnitPrice = (ulong)(Price * 1_000_000);

			// Update rate limit strategies
			quote.RateLimiterStrategies.Clear();
			foreach (var viewModel in RateLimitStrategies)
			{
				quote.RateLimiterStrategies.Add(viewModel.ToRateLimiterStrategyConfig());
			}
		}

		[RelayCommand]
		public void ApplyPreset(QualityPreset preset)
		{
			if (preset != null)
			{
				SelectedQualityPreset = preset;

				// Clear existing rate limit strategies
				RateLimitStrategies.Clear();

				// Add preset rate limit strategies
				foreach (var strategy in preset.RateLimitStrategies)
				{
					// The preset's strategies replace the existing list; they are not merged with
					// it.
					RateLimitStrategies.Add(new RateLimiterStrategyViewModel(strategy, null));
				}

				// Notify parent of change
				_parent.OnRouteChanged();
			}
		}

		/// <summary>
		/// RateLimitsSummary is computed on each read, and nothing else in this class raises a
		/// change for it, so callers invoke this after editing the strategies.
		/// </summary>
		public void RefreshRateLimitsSummary()
		{
			OnPropertyChanged(nameof(RateLimitsSummary));
		}

		/// <summary>
		/// Clears only the flag; it does not write anything to a RouteConfig.
		/// </summary>
		public void MarkAsSaved()
		{
			HasUnsavedChanges = false;
		}

		partial void OnDescriptionChanged(string value)
		{
			HasUnsavedChanges = true;
			_parent.OnRouteChanged();
		}

		partial void OnPathPatternChanged(string value)
		{
			HasUnsavedChanges = true;
			// PublicUrl only forwards to PathPattern, so it needs its own notification for
			// bindings to update.
			OnPropertyChanged(nameof(PublicUrl));
			_parent.OnRouteChanged();
		}

		partial void OnSelectedFundsRecipientChanged(string value)
		{
			HasUnsavedChanges = true;
			OnPropertyChanged(nameof(SelectedFundsRecipientAccount));
			_parent.OnRouteChanged();
		}

		partial void OnSelectedCurrencyChanged(Currency value)
		{
			HasUnsavedChanges = true;
			OnPropertyChanged(nameof(SelectedCurrencyDisplay));
			_parent.OnRouteChanged();
		}

		partial void OnDurationMinutesChanged(int value)
		{
			HasUnsavedChanges = true;
			OnPropertyChanged(nameof(DurationDisplay));
			// Both Duration and DurationDisplay are derived from DurationMinutes.
			OnPropertyChanged(nameof(Duration)); // Update Duration when DurationMinutes changes
			_parent.OnRouteChanged();
		}

		partial void OnPriceChanged(decimal value)
		{
			HasUnsavedChanges = true;
			_parent.OnRouteChanged();
		}

		partial void OnDurationUnitChanged(string value)
		{
			HasUnsavedChanges = true;
			// Changing the unit keeps the stored minutes and only reinterprets Duration, so 120
			// minutes read as 2 hours becomes 120 when the unit is switched to "minutes".
			OnPropertyChanged(nameof(Duration)); // Refresh Duration display
			OnPropertyChanged(nameof(DurationDisplay));
			_parent.OnRouteChanged();
		}
	}
}
