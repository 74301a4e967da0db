/*
 * Backs a dialog that edits a pricing option's name, path, funds recipient, currency, price,
 * duration and rate limiters, and exposes the same fields, lists and commands to MCP clients
 * through attributes. The constructor fills the choice lists, builds one edit item for each rate
 * limiter type, and then copies the option's values into local properties. Edits stay local until
 * Save writes them back into the option passed in and raises DialogResult with true; Cancel raises
 * it with false and writes nothing. An item change handler and a preset flag work together so that
 * at least one rate limiter stays enabled outside presets.
 */
using CaldaDex.Models.Account;
using CaldaDex.Models.Configuration;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace CaldaDex.ViewModels;

/// <summary>
/// Dialog for editing an existing pricing option.
/// </summary>
[McpServerToolType]
public partial class PricingOptionEditDialogViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// The option instance being edited. It is only written to in Save, so cancelling leaves it
    /// unchanged.
    /// </summary>
    private readonly PricingOptionViewModel _originalPricingOption;
    /// <summary>
    /// Set only while ApplyPreset runs, so the handler does not re-enable items that the preset is
    /// switching off.
    /// </summary>
    private bool _isApplyingPreset;

    public string McpAreaId => "dialog.pricing_option_edit";
    public string McpDescription => "Edit pricing option settings including rate limits, duration, and funds recipient";
    public string McpParentAreaId => "servers";

    [ObservableProperty]
    [McpEditable("name", "Name of the pricing option")]
    private string _name = "Basic";

    [ObservableProperty]
    [McpEditable("public_path", "Public path for the route")]
    private string _publicPath = string.Empty;

    [ObservableProperty]
    [McpEditable("selected_funds_recipient", "Stellar address to receive payments")]
    private string _selectedFundsRecipient = string.Empty;

    /// <summary>
    /// Gets the wallet account info for the selected funds recipient.
    /// </summary>
    public WalletAccountDisplayInfo? SelectedFundsRecipientAccount
    {
        // Resolves the key to an account by searching the list, and returns null when no account
        // has that key.
        get => FundsRecipientAccounts.FirstOrDefault(a => a.PublicKey == SelectedFundsRecipient);
        set
        {
            // A null value or the already selected key is ignored. Otherwise the key is stored and
            // the account property is announced.
            if (value != null && value.PublicKey != SelectedFundsRecipient)
            {
                SelectedFundsRecipient = value.PublicKey;
                OnPropertyChanged(nameof(SelectedFundsRecipientAccount));
            }
        }
    }

    /// <summary>
    /// The account property is computed from the key, so bindings learn of a change through this
    /// hook whenever the key changes.
    /// </summary>
    partial void OnSelectedFundsRecipientChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedFundsRecipientAccount));
    }

    [ObservableProperty]
    [McpEditable("selected_currency", "Currency for pricing (USDC, EURC, XLM)")]
    private Currency _selectedCurrency = Currency.USDC;

    [ObservableProperty]
    [McpEditable("price", "Price amount")]
    private decimal _price = 1.00m;

    [ObservableProperty]
    [McpEditable("duration", "Access duration value")]
    private decimal _duration = 1;

    [ObservableProperty]
    [McpEditable("duration_unit", "Duration unit (minutes, hours, days)")]
    private string _durationUnit = "days";

    [ObservableProperty]
    private ObservableCollection<WalletAccountDisplayInfo> _fundsRecipientAccounts = new();

    [ObservableProperty]
    private ObservableCollection<Currency> _supportedCurrencies = new();

    [ObservableProperty]
    private ObservableCollection<string> _durationUnits = new();

    [ObservableProperty]
    private ObservableCollection<RateLimiterEditItem> _rateLimiterEditItems = new();

    /// <summary>
    /// The MCP state lists are rebuilt from the collections on every read, so each read returns a
    /// fresh snapshot.
    /// </summary>
    [McpState("available_currencies", "Available currencies")]
    public List<string> AvailableCurrencies => SupportedCurrencies.Select(c => c.ToString()).ToList();

    [McpState("available_duration_units", "Available duration units")]
    public List<string> AvailableDurationUnits => DurationUnits.ToList();

    [McpState("available_funds_recipients", "Available wallet accounts")]
    public List<object> AvailableFundsRecipients =>
        FundsRecipientAccounts.Select(a => (object)new { public_key = a.PublicKey, display_name = a.DisplayName }).ToList();

    [McpState("rate_limiters", "List of rate limiters with type, value, units, and enabled state")]
    public List<object> RateLimiters =>
        RateLimiterEditItems.Select(r => (object)new
        {
            type = r.Type,
            label = r.DisplayLabel,
            value = r.Value,
            units = r.Units,
            enabled = r.IsEnabled,
            can_disable = r.CanDisable
        }).ToList();

    public PricingOptionEditDialogViewModel(
        PricingOptionViewModel pricingOption,
        IEnumerable<WalletAccountDisplayInfo> fundsRecipientAccounts,
        IEnumerable<Currency> supportedCurrencies,
        IEnumerable<string> durationUnits)
    {
        // Each collection is cleared and refilled in place rather than replaced.
        _originalPricingOption = pricingOption;

        FundsRecipientAccounts.Clear();
        foreach (var account in fundsRecipientAccounts)
        {
            FundsRecipientAccounts.Add(account);
        }

        SupportedCurrencies.Clear();
        foreach (var currency in supportedCurrencies)
        {
            SupportedCurrencies.Add(currency);
        }

        DurationUnits.Clear();
        foreach (var unit in durationUnits)
        {
            DurationUnits.Add(unit);
        }

        // The rate limiter items must exist before loading, because syncing looks them up by type.
        InitializeRateLimiterEditItems();
        LoadFromPricingOption(pricingOption);
    }

    private void LoadFromPricingOption(PricingOptionViewModel pricingOption)
    {
        Name = pricingOption.Name;
        SelectedFundsRecipient = pricingOption.SelectedFundsRecipient;
        SelectedCurrency = pricingOption.SelectedCurrency;
        Price = pricingOption.Price;
        Duration = pricingOption.Duration;
        DurationUnit = pricingOption.DurationUnit;
        PublicPath = pricingOption.PublicPath;

        // Runs after the key is assigned, so a recipient missing from the wallet list is still
        // selectable.
        EnsureFundsRecipientInList(pricingOption.SelectedFundsRecipient);
        SyncRateLimiterEditItems(pricingOption);
    }

    private void EnsureFundsRecipientInList(string fundsRecipient)
    {
        // An empty or null recipient adds no entry.
        if (string.IsNullOrEmpty(fundsRecipient))
            return;

        if (!FundsRecipientAccounts.Any(a => a.PublicKey == fundsRecipient))
        {
            // Long keys are shortened to their first and last six characters. A 56-character key
            // becomes 6 + "..." + 6 = 15 characters, and keys of 12 or fewer characters are shown
            // whole.
            var truncatedKey = fundsRecipient.Length > 12
                ? fundsRecipient[..6] + "..." + fundsRecipient[^6..]
                : fundsRecipient;

            var externalAccount = new WalletAccountDisplayInfo
            {
                PublicKey = fundsRecipient,
                DisplayName = "External: " + truncatedKey,
                Alias = "External Account",
                ManagementType = AccountManagement.WatchOnly,
                Icon = "\uf06e"
            };
            // The external entry is placed first in the list.
            FundsRecipientAccounts.Insert(0, externalAccount);
        }
    }

    private void InitializeRateLimiterEditItems()
    {
        RateLimiterEditItems.Clear();

        // Builds exactly one edit item for each of these seven types, all disabled with default
        // values. Type strings must match those used by strategies, presets and
        // CreateStrategyFromEditItem.
        var allTypes = new[]
        {
            ("CallCount", "calls"),
            ("CallRate", "calls/window"),
            ("StreamRateUpload", "bytes/sec"),
            ("StreamRateDownload", "bytes/sec"),
            ("DataLimitUpload", "bytes"),
            ("DataLimitDownload", "bytes"),
            ("Credit", "credits")
        };

        foreach (var (type, units) in allTypes)
        {
            var item = new RateLimiterEditItem
            {
                Type = type,
                Units = units,
                Value = GetDefaultValueForType(type),
                IsEnabled = false
            };
            // Subscribing lets the dialog react whenever an item reports an IsEnabled change.
            item.PropertyChanged += OnRateLimiterEditItemChanged;
            RateLimiterEditItems.Add(item);
        }
    }

    /// <summary>
    /// The default value used when an item is reset. Any unlisted type gets 100.
    /// </summary>
    private static decimal GetDefaultValueForType(string type) => type switch
    {
        "CallCount" => 100,
        "CallRate" => 60,
        "StreamRateUpload" => 100000,
        "StreamRateDownload" => 500000,
        "DataLimitUpload" => 50000000,
        "DataLimitDownload" => 100000000,
        "Credit" => 1000,
        _ => 100
    };

    private void SyncRateLimiterEditItems(PricingOptionViewModel pricingOption)
    {
        // Resets every item first, so types absent from the option end up disabled with their
        // defaults.
        foreach (var item in RateLimiterEditItems)
        {
            item.IsEnabled = false;
            item.Value = GetDefaultValueForType(item.Type);
        }

        foreach (var strategy in pricingOption.RateLimitStrategies)
        {
            // A strategy whose type matches no item is skipped.
            var item = RateLimiterEditItems.FirstOrDefault(i => i.Type == strategy.Type);
            if (item != null)
            {
                item.IsEnabled = true;
                item.Value = GetValueFromStrategy(strategy);
            }
        }

        UpdateDisableConstraints();
    }

    /// <summary>
    /// Reads the field that matches the strategy type. When that field is null, a fixed fallback is
    /// used, for example CallRate with no MaxCalls gives 60.
    /// </summary>
    private static decimal GetValueFromStrategy(RateLimiterStrategyViewModel strategy) => strategy.Type switch
    {
        "CallCount" => strategy.Count ?? 100,
        "CallRate" => strategy.MaxCalls ?? 60,
        "StreamRateUpload" or "StreamRateDownload" => strategy.BytesPerSecond ?? 100000,
        "DataLimitUpload" or "DataLimitDownload" => strategy.Bytes ?? 50000000,
        "Credit" => strategy.Credits ?? 1000,
        _ => 100
    };

    /// <summary>
    /// Only enabled items are updated. With two enabled, both get CanDisable true, and with one
    /// enabled it gets false. Disabled items keep their previous flag.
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

    private void OnRateLimiterEditItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is RateLimiterEditItem item && e.PropertyName == nameof(RateLimiterEditItem.IsEnabled))
        {
            // Disabling an item outside a preset is undone if it would leave no item enabled. The
            // handler then returns without updating constraints, and the re-enable raises this
            // handler again, which updates them.
            if (!item.IsEnabled && !_isApplyingPreset)
            {
                var enabledCount = RateLimiterEditItems.Count(i => i.IsEnabled);
                if (enabledCount < 1)
                {
                    item.IsEnabled = true;
                    return;
                }
            }
            UpdateDisableConstraints();
        }
    }

    [RelayCommand]
    [McpTool("save", "Save pricing option changes")]
    private void Save()
    {
        // Writes into the shared option instance, so the caller sees the changes without any copy
        // being returned.
        _originalPricingOption.Name = Name;
        _originalPricingOption.SelectedFundsRecipient = SelectedFundsRecipient;
        _originalPricingOption.SelectedCurrency = SelectedCurrency;
        _originalPricingOption.Price = Price;
        _originalPricingOption.Duration = Duration;
        _originalPricingOption.DurationUnit = DurationUnit;
        _originalPricingOption.PublicPath = PublicPath;

        // Strategies are rebuilt from scratch, and only enabled items produce one. The summary is
        // refreshed after the list is complete.
        _originalPricingOption.RateLimitStrategies.Clear();
        foreach (var editItem in RateLimiterEditItems.Where(i => i.IsEnabled))
        {
            var strategy = CreateStrategyFromEditItem(editItem);
            var strategyVm = new RateLimiterStrategyViewModel(strategy, _originalPricingOption);
            _originalPricingOption.RateLimitStrategies.Add(strategyVm);
        }
        _originalPricingOption.RefreshRateLimitsSummary();

        // Raised only after all writes, so a listener that closes the dialog sees the saved state.
        DialogResult?.Invoke(this, true);
    }

    [RelayCommand]
    [McpTool("cancel", "Cancel the pricing option edit dialog")]
    private void Cancel()
    {
        DialogResult?.Invoke(this, false);
    }

    [McpTool("set_rate_limiter", "Set a rate limiter's value and enabled state")]
    public void SetRateLimiter(
        [McpParam("Rate limiter type (CallCount, CallRate, Credit, StreamRateUpload, StreamRateDownload, DataLimitUpload, DataLimitDownload)")] string type,
        [McpParam("Value for the rate limiter")] decimal value,
        [McpParam("Whether the rate limiter is enabled")] bool isEnabled)
    {
        // An unknown type is ignored without error. The value is set before the enabled state, and
        // a request to disable the last enabled item is reverted by the change handler.
        var item = RateLimiterEditItems.FirstOrDefault(i => i.Type == type);
        if (item != null)
        {
            item.Value = value;
            item.IsEnabled = isEnabled;
            // RateLimiters is computed, so its change is raised explicitly for MCP state readers.
            OnPropertyChanged(nameof(RateLimiters));
        }
    }

    /// <summary>
    /// Carries true for save and false for cancel. It is null-checked at each raise, so it may have
    /// no subscribers.
    /// </summary>
    public event EventHandler<bool>? DialogResult;

    /// <summary>
    /// Decimal to int or long casts truncate toward zero, so 99.9 becomes 99, and values outside
    /// the target range throw OverflowException. An unlisted type returns a config with only Type
    /// set.
    /// </summary>
    private static RateLimiterStrategyConfig CreateStrategyFromEditItem(RateLimiterEditItem editItem)
    {
        var strategy = new RateLimiterStrategyConfig { Type = editItem.Type };

        switch (editItem.Type)
        {
            case "CallCount":
                strategy.Count = (int)editItem.Value;
                break;
            case "CallRate":
                strategy.MaxCalls = (int)editItem.Value;
                // The call rate window is fixed at 60 seconds here and is not editable in the
                // dialog.
                strategy.WindowSeconds = 60;
                break;
            case "StreamRateUpload":
            case "StreamRateDownload":
                strategy.BytesPerSecond = (long)editItem.Value;
                // The stream rate window is fixed at 300 seconds.
                strategy.WindowDurationInSeconds = 300;
                break;
            case "DataLimitUpload":
            case "DataLimitDownload":
                strategy.Bytes = (long)editItem.Value;
                break;
            case "Credit":
                strategy.Credits = (int)editItem.Value;
                break;
        }

        return strategy;
    }

    [RelayCommand]
    [McpTool("apply_light_preset", "Apply Light preset (Basic API - 100 calls)")]
    private void ApplyLightPreset()
    {
        // Light leaves only CallCount enabled, with a value of 100.
        ApplyPreset(
            ("CallCount", 100m)
        );
    }

    [RelayCommand]
    [McpTool("apply_standard_preset", "Apply Standard preset (Streaming - 50 calls + download)")]
    private void ApplyStandardPreset()
    {
        // Standard enables CallCount at 50 and StreamRateDownload at 500000, and disables every
        // other type.
        ApplyPreset(
            ("CallCount", 50m),
            ("StreamRateDownload", 500000m)
        );
    }

    [RelayCommand]
    [McpTool("apply_premium_preset", "Apply Premium preset (ML - 25 calls + bidirectional)")]
    private void ApplyPremiumPreset()
    {
        ApplyPreset(
            ("CallCount", 25m),
            ("StreamRateUpload", 100000m),
            ("StreamRateDownload", 1000000m)
        );
    }

    /// <summary>
    /// Disables every item and then enables only the listed types with the given values. Types not
    /// in the preset keep their current values but end up disabled.
    /// </summary>
    private void ApplyPreset(params (string type, decimal value)[] preset)
    {
        // The flag lets the loop switch off all items, including the last enabled one, without the
        // handler turning it back on.
        _isApplyingPreset = true;
        foreach (var item in RateLimiterEditItems)
        {
            item.IsEnabled = false;
        }

        foreach (var (type, value) in preset)
        {
            var item = RateLimiterEditItems.FirstOrDefault(i => i.Type == type);
            if (item != null)
            {
                item.Value = value;
                item.IsEnabled = true;
            }
        }
        // Cleared before the final constraint update, so later user changes are guarded again.
        _isApplyingPreset = false;

        // Recomputes CanDisable once, after all preset items are set, from the final set of
        // enabled items.
        UpdateDisableConstraints();
    }
}
