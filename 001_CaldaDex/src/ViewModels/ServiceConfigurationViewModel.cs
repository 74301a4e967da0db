using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Template;
using Microsoft.Extensions.Logging;
using CaldaDex.Controls.JsonEditor;
using CaldaDex.Models.Account;
using CaldaDex.Models.Configuration;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.Controls.Icons;
using CaldaDex.Views.Dialogs;
using CaldaDex.Services.ControlPlane;
using ModelContextProtocol.Server;
using NJsonSchema;

namespace CaldaDex.ViewModels;

/// <summary>
/// ViewModel for Service Configuration dialog
/// </summary>
[McpServerToolType]
public partial class ServiceConfigurationViewModel : ViewModelBase, IDisposable, IMcpControllable
{
    private readonly Instance _instance;
    private readonly ISecureStorage _secureStorage;
    private readonly IHostingService _hostingService;
    private readonly IStatusService _statusService;
    private readonly ILogger<ServiceConfigurationViewModel>? _logger;
    private readonly string _serviceVariableName;
    private readonly string _serviceDisplayName;
    private readonly bool _isClusterMode;
    private readonly string? _clusterTenantId;
    private readonly ControlPlaneApiService? _cpService;
    /// <summary>
    /// Holds the whole cluster document as last loaded or saved, so a save can rebuild the root and
    /// replace only the BrileVo section. The routing and node sections then come back unchanged.
    /// </summary>
    private string? _clusterFullConfigJson; // Preserves root JSON (routing + nodes) for cluster saves
    private readonly System.Threading.Timer? _refreshTimer;

    // MCP support
    public override string PageName => "Service Configuration";
    public override string? PageDescription => "Configure routes, pricing, and parameters for a deployed service";

    /// <summary>
    /// MCP Area ID for this ViewModel
    /// </summary>
    public string? McpAreaId => "page.service_configuration";

    public string McpDescription => "Configure instance pricing, routes, and service settings. Toggle Advanced mode for JSON editing.";

    /// <summary>
    /// Parent area ID for hierarchical MCP navigation
    /// </summary>
    public string? McpParentAreaId => "servers";

    /// <summary>
    /// Service groups summary for MCP bindings (display list)
    /// </summary>
    [McpState("display_service_groups", "Service groups shown in the UI with overlay/override status")]
    public List<object> DisplayServiceGroupsSummary => 
        DisplayServiceGroups.Select(g => new { 
            ServiceId = g.ServiceId, 
            ServiceName = g.ServiceName, 
            HasOverlay = g.HasOverlay, 
            IsServiceSpecific = g.IsServiceSpecific,
            RouteIds = g.PricingOptions.Where(p => !p.IsProposed).Select(p => p.RouteId).ToList()
        }).Cast<object>().ToList();

    /// <summary>
    /// Instance info for MCP bindings
    /// </summary>
    [McpState("instance_info", "Summary of the instance being configured")]
    public string InstanceInfo => $"Instance {_instance?.Id ?? "unknown"} ({_instance?.HostingProvider.ProviderDisplayName ?? "Unknown Provider"}) - {_instance?.GpuModel} @ ${_instance?.HourlyRate ?? 0m:F3}/hr";

    /// <summary>
    /// Builds a shallow copy that drops every route belonging to a proposed pricing option. Global,
    /// Clusters and ExtensionData are the same instances as CurrentConfiguration, so editing them
    /// on the result also edits the live configuration.
    /// </summary>
    private BrileVoConfiguration? GetConfigurationWithoutProposed()
    {
        if (CurrentConfiguration == null) return null;

        var result = new BrileVoConfiguration
        {
            Global = CurrentConfiguration.Global,
            Clusters = CurrentConfiguration.Clusters,
            Routes = new Dictionary<string, RouteConfig>(),
            ExtensionData = CurrentConfiguration.ExtensionData
        };

        // Only include routes that are NOT proposed
        var proposedRouteIds = ServiceGroups.SelectMany(g => g.PricingOptions.Where(p => p.IsProposed).Select(p => p.RouteId)).ToHashSet();

        foreach (var route in CurrentConfiguration.Routes)
        {
            if (!proposedRouteIds.Contains(route.Key))
            {
                result.Routes[route.Key] = route.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// Serialization failures are logged and turned into an empty string, so callers read "" both
    /// for no configuration and for a configuration that could not be serialized.
    /// </summary>
    public string ConfigurationJson
    {
        get
        {
            try
            {
                var configWithoutProposed = GetConfigurationWithoutProposed();
                if (configWithoutProposed == null) return string.Empty;
                return JsonSerializer.Serialize(configWithoutProposed, BrileVoConfiguration.SerializerOptions);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to serialize configuration to JSON");
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Quote validity in hours (stored as hours in configuration)
    /// </summary>
    public decimal QuoteValidityHours
    {
        // Falls back to 1 hour when there is no configuration or no Global section, so the editor
        // always has a number to show.
        get => (decimal?)CurrentConfiguration?.Global?.QuoteValidityDuration.TotalHours ?? 1m;
        set
        {
            // Without a Global section the value is dropped and no change notification is raised,
            // so the view snaps back to the getter's fallback.
            if (CurrentConfiguration?.Global != null)
            {
                // The decimal goes through double, so fractional hours such as 1/3 can come back
                // as slightly different values on the next read.
                CurrentConfiguration.Global.QuoteValidityDuration = TimeSpan.FromHours((double)value);
                OnPropertyChanged(nameof(QuoteValidityHours));
            }
        }
    }

    /// <summary>
    /// Quote validity duration converted to the selected unit for display
    /// </summary>
    public decimal QuoteValidityDuration
    {
        get
        {
            var hours = QuoteValidityHours;
            // Months count as 30 days. Example: 720 hours shows as 1 month, 30 days, 4.2857 weeks
            // or 43200 minutes. An unknown unit passes the hours through unchanged.
            return QuoteValidityUnit switch
            {
                "minutes" => hours * 60,
                "hours" => hours,
                "days" => hours / 24,
                "weeks" => hours / (24 * 7),
                "months" => hours / (24 * 30),
                _ => hours
            };
        }
        set
        {
            // This is the inverse of the getter's conversion, using the same 30-day month.
            // Example: 2 days becomes 48 hours. An unknown unit is taken as hours.
            decimal hours = QuoteValidityUnit switch
            {
                "minutes" => value / 60,
                "hours" => value,
                "days" => value * 24,
                "weeks" => value * 24 * 7,
                "months" => value * 24 * 30,
                _ => value
            };
            QuoteValidityHours = hours;
            // QuoteValidityDuration itself is not re-announced here, because the
            // QuoteValidityHours setter and the unit change handler already cover the dependent
            // properties.
            OnPropertyChanged(nameof(QuoteValiditySummary));
        }
    }

    /// <summary>
    /// Summary text showing quote validity in selected unit
    /// </summary>
    public string QuoteValiditySummary
    {
        get
        {
            var duration = QuoteValidityDuration;
            // Every unit in DurationUnits ends in 's', so this first trim already yields the
            // singular form. The later branches only change a unit that does not end in 's'.
            var unit = QuoteValidityUnit.TrimEnd('s'); // Remove plural for singular
            if (duration == 1)
                unit = unit.TrimEnd('s'); // Ensure singular
            else if (!QuoteValidityUnit.EndsWith('s'))
                unit = QuoteValidityUnit; // Keep plural as is

            // F0 rounds for display, so 0.5 days shows as "0 day" or "1 days" rather than a
            // fraction.
            return $"(quotes requested will be valid for {duration:F0} {unit} and purchases against them are guaranteed)";
        }
    }

    /// <summary>
    /// Server cost information showing provider and hourly rate
    /// </summary>
    public string ServerCostInfo
    {
        get
        {
            // In cluster mode _instance is assigned null!, so these null checks are what keep this
            // property from throwing there.
            var instanceId = _instance?.Id ?? "unknown";
            var providerName = _instance?.HostingProvider.ProviderDisplayName ?? "Unknown Provider";
            var hourlyCost = _instance?.HourlyRate ?? 0m;

            return $"${hourlyCost:F2}/hour ({providerName}) • Instance: {instanceId}";
        }
    }

    /// <summary>
    /// Routes summary for MCP bindings
    /// </summary>
    [McpState("routes_summary", "Summary of configured routes with paths and pricing")]
    public List<object> RoutesSummary => 
        Routes.Select(r => new { 
            RouteId = r.RouteId, 
            PathPattern = r.PathPattern, 
            Description = r.Description, 
            Price = $"${r.Price:F4}/{r.DurationUnit}",
            FundsRecipient = string.IsNullOrEmpty(r.SelectedFundsRecipient) ? "Not set" : r.SelectedFundsRecipient.Substring(0, 8) + "..."
        }).Cast<object>().ToList();

    /// <summary>
    /// Currently expanded route in accordion (only one route can be expanded at a time)
    /// </summary>
    public RouteConfigViewModel? ExpandedRoute
    {
        // Only one route is expected to have IsExpanded set. If several are set, the first wins.
        get => Routes.FirstOrDefault(r => r.IsExpanded);
        set
        {
            // Collapse all routes first
            foreach (var route in Routes)
            {
                route.IsExpanded = false;
            }

            // Expand the selected route
            if (value != null)
            {
                value.IsExpanded = true;
            }
        }
    }

    /// <summary>
    /// Starts at construction time in UTC.
    /// </summary>
    private DateTime _lastFileCheckTime = DateTime.UtcNow;

    [ObservableProperty]
    private BrileVoConfiguration? _currentConfiguration;

    [ObservableProperty]
    private ConfigurationStatus? _configurationStatus;

    [ObservableProperty]
    private ObservableCollection<WalletAccountDisplayInfo> _fundsRecipientAccounts = new();

    [ObservableProperty]
    private ObservableCollection<WalletAccountDisplayInfo> _signingAccounts = new();

    [ObservableProperty]
    private ObservableCollection<QualityPreset> _qualityPresets = new();

    [ObservableProperty]
    [McpState("is_loading", "Whether the configuration is currently loading")]
    private bool _isLoading = false;

    [ObservableProperty]
    private int _selectedTabIndex = 0;

    [ObservableProperty]
    private ObservableCollection<ServiceGroupViewModel> _serviceGroups = new();

    [ObservableProperty]
    private ObservableCollection<ServiceGroupViewModel> _applicableServiceGroups = new();
    
    [ObservableProperty]
    private ObservableCollection<ServiceGroupViewModel> _otherServiceGroups = new();
    
    /// <summary>
    /// Service groups to display in the list, with overlays applied for service-specific overrides
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ServiceGroupViewModel> _displayServiceGroups = new();

    [ObservableProperty]
    private ObservableCollection<RouteConfigViewModel> _routes = new();

    [ObservableProperty]
    [McpState("has_unsaved_changes", "Whether there are unsaved changes to the configuration")]
    private bool _hasUnsavedChanges = false;

    [ObservableProperty]
    [McpState("title", "Title of the configuration dialog")]
    private string _title = "Service Configuration";

    [ObservableProperty]
    [McpState("configuration_json", "The full BrileVo configuration as editable JSON (only available in Advanced mode)", SummaryOnly = true)]
    [McpEditable("configuration_json", "Edit the full BrileVo configuration JSON (requires Advanced mode to be enabled first)")]
    private string _editableConfigurationJson = string.Empty;

    [ObservableProperty]
    private string _quoteValidityUnit = "hours";
    [ObservableProperty]
    private ObservableCollection<string> _validationErrors = new();
    [ObservableProperty]
    private ObservableCollection<string> _validationWarnings = new();

    [ObservableProperty]
    private ObservableCollection<JsonError> _jsonErrors = new();

    [ObservableProperty]
    private bool _hasNoValidationIssues = true;

    [ObservableProperty]
    private int _totalRoutes = 0;

    [ObservableProperty]
    private int _totalAccounts = 0;

    [ObservableProperty]
    [McpState("configuration_status", "Current validation status of the configuration")]
    private string _configurationStatusText = "Unknown";

    /// <summary>
    /// Gets or sets whether this is a server instance (vs a single service)
    /// Server: shows all routes
    /// Single service: shows this service's routes with overlays
    /// </summary>
    [ObservableProperty]
    private bool _serverMode = false;

    [ObservableProperty]
    [McpState("advanced_mode", "Whether Advanced mode is enabled showing the JSON editor")]
    [McpEditable("advanced_mode", "Toggle Advanced mode to show/hide the JSON configuration editor")]
    private bool _advancedMode = false;

    /// <summary>
    /// The quote-validity properties read through CurrentConfiguration, so replacing it must
    /// re-announce all three, or bindings keep showing the old values.
    /// </summary>
    partial void OnCurrentConfigurationChanged(BrileVoConfiguration? value)
    {
        OnPropertyChanged(nameof(QuoteValidityHours));
        OnPropertyChanged(nameof(QuoteValidityDuration));
        OnPropertyChanged(nameof(QuoteValiditySummary));
    }

    partial void OnQuoteValidityUnitChanged(string value)
    {
        OnPropertyChanged(nameof(QuoteValidityDuration));
        OnPropertyChanged(nameof(QuoteValiditySummary));
    }

    partial void OnServerModeChanged(bool value)
    {
        // Refresh display when server mode changes
        UpdateDisplayServiceGroups();
    }

    /// <summary>
    /// The view switches are computed from AdvancedMode and have no change notification of their
    /// own, so they are raised here.
    /// </summary>
    partial void OnAdvancedModeChanged(bool value)
    {
        // Notify computed properties that depend on AdvancedMode
        OnPropertyChanged(nameof(ShowTabControl));
        OnPropertyChanged(nameof(ShowSimpleView));
        OnPropertyChanged(nameof(ShowJsonButtons));

        // Refresh JSON view when switching to Advanced mode
        if (value)
        {
            // Entering advanced mode reloads the editor text from the live configuration, so
            // unapplied text left from an earlier advanced session is discarded.
            RefreshJsonView();
        }
        else
        {
            // When exiting advanced mode, update display groups
            UpdateDisplayServiceGroups();
        }
    }

    /// <summary>
    /// True when in single service mode (configuring for a specific service)
    /// </summary>
    public bool IsSingleServiceMode => !string.IsNullOrEmpty(_singleServiceName);

    /// <summary>
    /// True when this ViewModel represents the infrastructure service config
    /// (or the cluster infrastructure when _isClusterMode)
    /// </summary>
    public bool IsInfrastructureMode => string.IsNullOrEmpty(_singleServiceName);

    [ObservableProperty]
    private string? _singleServiceName;

    /// <summary>
    /// Create service-specific pricing via MCP by route ID
    /// </summary>
    [McpTool("create_service_specific_pricing_by_route_id", "Create a model-specific route override from a general route (unhides the route for editing)")]
    public void CreateServiceSpecificPricingByRouteId(
        [McpParam("Route ID from the general template (e.g., 'comfyui-generate')")] string routeId)
    {
        // Find the general group containing this route
        var generalGroup = ApplicableServiceGroups.FirstOrDefault(g => 
            g.PricingOptions.Any(p => p.RouteId == routeId));
        
        if (generalGroup == null)
        {
            _statusService?.SetStatus($"General route not found: {routeId}", StatusType.Warning, false);
            return;
        }

        CreateServiceSpecificPricing(generalGroup);
    }

    /// <summary>
    /// Stop editing a service group via MCP by route ID
    /// </summary>
    [McpTool("done_editing_by_route_id", "Finish editing a service group (click Done) by route ID")]
    public void DoneEditingByRouteId(
        [McpParam("Route ID contained in the service group")] string routeId)
    {
        var group = DisplayServiceGroups.FirstOrDefault(g => 
            g.PricingOptions.Any(p => p.RouteId == routeId));
        
        if (group == null)
        {
            _statusService?.SetStatus($"Service group not found for route: {routeId}", StatusType.Warning, false);
            return;
        }
        
        // Setting LockedForEditing to true is what ends editing here; the flag is never set to
        // false in this class.
        group.LockedForEditing = true;
    }

    /// <summary>
    /// Create a service-specific pricing option from a general pricing option
    /// </summary>
    [RelayCommand]
    private void CreateServiceSpecificPricing(ServiceGroupViewModel generalGroup)
    {
        // An override needs a concrete service name to put in place of the variable, so nothing
        // happens in server or cluster mode.
        if (string.IsNullOrEmpty(_singleServiceName) || CurrentConfiguration == null)
        {
            _logger?.LogWarning("Cannot create service-specific pricing without service name");
            return;
        }

        // Create the ServiceId with the service name substituted (for metadata)
        var serviceIdWithName = generalGroup.ServiceId.Replace($"{{{_serviceVariableName}}}", _singleServiceName);

        // Create the new service-specific ServiceGroup
        var serviceSpecificGroup = generalGroup.MakeSpecific(_serviceVariableName, _singleServiceName);

        // Insert the new routes before the general ones and add to ServiceGroups list
        var insertBeforeRouteId = generalGroup.PricingOptions.FirstOrDefault(p => !p.IsProposed)?.RouteId;
        foreach (var pricingOption in serviceSpecificGroup.PricingOptions)
        {
            // With no saved general route to anchor to, the routes are appended, and any existing
            // route with the same ID is overwritten.
            if (!string.IsNullOrEmpty(insertBeforeRouteId))
            {
                CurrentConfiguration.InsertRouteBefore(
                    pricingOption.RouteConfig.RouteId,
                    pricingOption.RouteConfig,
                    insertBeforeRouteId);
            }
            else
            {
                CurrentConfiguration.Routes[pricingOption.RouteConfig.RouteId] = pricingOption.RouteConfig;
            }
        }
        
        // The group is added to ServiceGroups by hand instead of by calling LoadRoutes, so the
        // open view objects stay in place. Routes is not rebuilt here, so it lacks the new routes
        // until the next reload.
        ServiceGroups.Add(serviceSpecificGroup);
        
        // Update display list
        UpdateDisplayServiceGroups();
        
        HasUnsavedChanges = true;
        _statusService?.SetStatus($"Created service-specific pricing for {_singleServiceName}", StatusType.Info, false);
    }

    /// <summary>
    /// A null or empty serviceId puts the view in server mode. In this constructor the instance,
    /// hosting service, secure storage and status service are required, and logger may be null.
    /// </summary>
    public ServiceConfigurationViewModel(string serviceVariableName, string serviceDisplayName, string? serviceId, Instance selectedInstance, ISecureStorage secureStorage, IHostingService hostingService, IStatusService statusService, ILogger<ServiceConfigurationViewModel>? logger = null)
    {
        _instance = selectedInstance ?? throw new ArgumentNullException(nameof(selectedInstance));
        _hostingService = hostingService ?? throw new ArgumentNullException(nameof(hostingService));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _logger = logger;
        _serviceVariableName = serviceVariableName;
        _serviceDisplayName = serviceDisplayName;
        _singleServiceName = serviceId;
        _statusService = statusService ?? throw new ArgumentNullException(nameof(statusService));

        // If serviceId is null, we're in server mode (configuring the whole instance)
        if (string.IsNullOrEmpty(serviceId))
        {
            // The backing field is set directly so that OnServerModeChanged does not run before
            // the groups exist.
            _serverMode = true;
        }

        // Initialize lists
        LoadSupportedCurrencies();
        LoadDurationUnits();
        InitializeRateLimiterEditItems();

        // Start async initialization in background
        _ = Task.Run(LoadAsync).ContinueWith(t =>
        {
            if (t.Exception != null)
            {
                _logger?.LogError(t.Exception, "Unhandled error during ServiceConfiguration load");
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Cluster-mode constructor
    /// </summary>
    public ServiceConfigurationViewModel(string tenantId, ControlPlaneApiService cpService, ISecureStorage secureStorage, IStatusService statusService, ILogger<ServiceConfigurationViewModel>? logger = null)
    {
        _isClusterMode = true;
        _clusterTenantId = tenantId;
        _cpService = cpService;
        _instance = null!;
        _hostingService = null!;
        _secureStorage = secureStorage;
        _statusService = statusService;
        _logger = logger;
        _serviceVariableName = "INFRASTRUCTURE";
        _serviceDisplayName = "Cluster";
        _singleServiceName = null;
        _serverMode = true;

        LoadSupportedCurrencies();
        LoadDurationUnits();
        InitializeRateLimiterEditItems();

        _ = Task.Run(LoadAsync).ContinueWith(t =>
        {
            if (t.Exception != null)
            {
                _logger?.LogError(t.Exception, "Unhandled error during cluster config load");
            }
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Toggle between Simple and Advanced modes via MCP
    /// </summary>
    [McpTool("toggle_advanced_mode", "Toggle between Simple and Advanced (JSON editor) modes")]
    public void ToggleAdvancedMode()
    {
        AdvancedMode = !AdvancedMode;
    }

    /// <summary>
    /// Refreshes the JSON view based on current configuration
    /// </summary>
    public void RefreshJsonView()
    {
        // The editor text is replaced with the saved form, with proposed routes left out.
        // Unapplied edits in the editor are lost.
        var json = ConfigurationJson;
        EditableConfigurationJson = json;
        OnPropertyChanged(nameof(ConfigurationJson));
    }

    /// <summary>
    /// Apply the edited JSON back to the configuration
    /// </summary>
    [RelayCommand]
    [McpTool("apply_json_edits", "Apply the edited JSON to the current configuration (use after editing configuration_json)")]
    public async Task ApplyJsonEditsAsync()
    {
        // No schema validation is done here. SaveJsonChanges is the path that validates before
        // applying.
        await UpdateConfigurationFromJsonString(EditableConfigurationJson);
    }

    /// <summary>
    /// Show tab control only in Advanced mode
    /// </summary>
    public bool ShowTabControl => AdvancedMode;

    /// <summary>
    /// Show simple server button only in Simple mode
    /// </summary>
    public bool ShowSimpleView => !AdvancedMode;

    /// <summary>
    /// Show "Server?" checkbox only when configuring a specific service
    /// </summary>
    public bool ShowServerToggle => IsSingleServiceMode;

    /// <summary>
    /// Show "Advanced" checkbox only when configuring the infrastructure or cluster
    /// </summary>
    public bool ShowAdvancedToggle => IsInfrastructureMode;

    /// <summary>
    /// Show JSON action buttons only in Advanced mode
    /// </summary>
    public bool ShowJsonButtons => AdvancedMode;

    [ObservableProperty]
    private ObservableCollection<Currency> _supportedCurrencies = new();

    [ObservableProperty]
    private ObservableCollection<string> _durationUnits = new();

    [ObservableProperty]
    private bool _isRateLimiterEditMode = false;

    [ObservableProperty]
    private ObservableCollection<RateLimiterEditItem> _rateLimiterEditItems = new();

    private void LoadSupportedCurrencies()
    {
        SupportedCurrencies.Clear();
        var currencies = Enum.GetValues<Currency>();
        foreach (var currency in currencies)
        {
            SupportedCurrencies.Add(currency);
        }
    }

    private void LoadDurationUnits()
    {
        DurationUnits.Clear();
        var units = new[] { "minutes", "hours", "days", "weeks", "months" };
        foreach (var unit in units)
        {
            DurationUnits.Add(unit);
        }
    }

    private void InitializeRateLimiterEditItems()
    {
        RateLimiterEditItems.Clear();

        // Define all rate limiter types with their properties
        var rateLimiterTypes = new[]
        {
        new { Type = "CallCount", Units = "total calls" },
        new { Type = "CallRate", Units = "calls per window" },
        new { Type = "StreamRateUpload", Units = "bytes per second" },
        new { Type = "StreamRateDownload", Units = "bytes per second" },
        new { Type = "DataLimitUpload", Units = "total bytes" },
        new { Type = "DataLimitDownload", Units = "total bytes" },
        new { Type = "Credit", Units = "total credits" }
    };

        foreach (var limiterType in rateLimiterTypes)
        {
            RateLimiterEditItems.Add(new RateLimiterEditItem
            {
                Type = limiterType.Type,
                Units = limiterType.Units,
                Value = GetDefaultValueForType(limiterType.Type),
                IsEnabled = false // Will be set based on current data
            });
        }
    }

    /// <summary>
    /// Units follow the comments above: bytes for the stream and data limits, counts for the
    /// others. Any unknown type gets 100.
    /// </summary>
    private static decimal GetDefaultValueForType(string type) => type switch
    {
        "CallCount" => 100m,
        "CallRate" => 60m,
        "StreamRateUpload" => 100000m,
        "StreamRateDownload" => 500000m,
        "DataLimitUpload" => 50000000m,
        "DataLimitDownload" => 100000000m,
        "Credit" => 1000m,
        _ => 100m
    };

    /// <summary>
    /// Loads service configurations with comprehensive status updates
    /// </summary>
    private async Task LoadAsync()
    {
        _statusService.SetStatus("Loading Configuration", StatusType.Info, false);
        try
        {
            // Properties bound to the view are set only on the UI thread, because this method
            // starts on a background thread.
            await Dispatcher.UIThread.InvokeAsync(() => IsLoading = true);
            _statusService.SetStatus("Loading configuration from instance...", StatusType.Info, false);

            // Load actual configuration from the instance
            BrileVoConfiguration? config;

            if (_isClusterMode)
            {
                _statusService.SetStatus("Loading configuration from cluster...", StatusType.Info, false);
                // The cluster endpoint returns the whole root document; only its BrileVoProxy
                // section is edited here.
                var fullJson = await _cpService!.GetClusterConfigJsonAsync(_clusterTenantId!);
                if (string.IsNullOrEmpty(fullJson))
                    throw new Exception("No configuration found for the cluster");

                // Preserve root JSON so we can save back the full config (routing + nodes)
                _clusterFullConfigJson = fullJson;

                // Parse root and extract the brilevo config section
                var root = JsonSerializer.Deserialize<RootConfiguration>(fullJson, BrileVoConfiguration.SerializerOptions);
                config = root?.BrileVoProxy;
            }
            else
            {
                // A configuration cached on the instance wins over a remote fetch, so it may be
                // older than what is on the server.
                config = _instance.CachedConfiguration ?? await _hostingService.GetInstanceConfigurationAsync(_instance);
            }

            if (config == null)
            {
                throw new Exception("No configuration found");
            }

            _statusService.SetStatus("Loading wallet accounts...", StatusType.Info, false);
            // Load wallet accounts
            var fundsAccounts = await GetFundsRecipientAccountsAsync();

            var signingAccounts = await GetSigningAccountsAsync();

            _statusService.SetStatus("Loading presets and routes...", StatusType.Info, false);

            var presets = GetQualityPresets();

            // Update UI on main thread
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CurrentConfiguration = config;
                ConfigurationStatus = CurrentConfiguration!.GetValidationStatus();

                FundsRecipientAccounts.Clear();
                foreach (var account in fundsAccounts)
                {
                    FundsRecipientAccounts.Add(account);
                }

                SigningAccounts.Clear();
                foreach (var account in signingAccounts)
                {
                    SigningAccounts.Add(account);
                }

                QualityPresets.Clear();
                foreach (var preset in presets)
                {
                    QualityPresets.Add(preset);
                }

                // The order matters. LoadRoutes builds the groups that UpdateDisplayServiceGroups
                // reads, and the stats and defaults need Routes to be filled. HasUnsavedChanges is
                // reset last, because the default-setting steps may mark the configuration as
                // changed.
                LoadRoutes();
                UpdateOverviewStats();
                InitializeRouteData();

                // Initialize display service groups
                UpdateDisplayServiceGroups();

                HasUnsavedChanges = false;
            });

            // Validation errors are reported in the status text as "warnings", and loading is not
            // blocked by them.
            _statusService.SetStatus(ConfigurationStatus?.IsValid ?? false ? "Configuration loaded successfully" : $"Configuration loaded with {ConfigurationStatus?.ValidationErrors.Count ?? 0} warnings"
                , ConfigurationStatus?.IsValid ?? false ? StatusType.Success : StatusType.Warning, false);

        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load service configuration");
            _statusService.SetStatus($"Failed to load configuration: {ex.Message}", StatusType.Error, false);

        }
        finally
        {
            // IsLoading is cleared on every path, including failures, so the view is never left in
            // the loading state.
            await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsLoading = false;
                }
            );
        }
    }

    /// <summary>
    /// Initialize comprehensive route data with defaults
    /// </summary>
    private void InitializeRouteData()
    {
        foreach (var route in Routes)
        {
            // Set default funds recipient if none selected
            if (route.SelectedFundsRecipient == null && FundsRecipientAccounts.Any())
            {
                route.SelectedFundsRecipient = FundsRecipientAccounts.First().PublicKey;
            }

            // Update duration unit based on amount
            UpdateDurationUnit(route);

            // Sync rate limiter edit items to match what strategies actually exist in the route
            SyncRateLimiterEditItems(route);
        }
    }

    /// <summary>
    /// Automatically adjust duration unit for better display
    /// </summary>
    private void UpdateDurationUnit(RouteConfigViewModel route)
    {
        var duration = route.Duration;

        // Duration is read in minutes here. Examples: 59 gives minutes, 60 gives hours, 1440 gives
        // days, 10080 gives weeks, 43200 or more gives months. Only the unit label changes; the
        // stored value does not.
        if (duration < 60)
        {
            route.DurationUnit = "minutes";
        }
        else if (duration < 1440) // 24 hours in minutes
        {
            route.DurationUnit = "hours";
        }
        else if (duration < 10080) // 7 days in minutes
        {
            route.DurationUnit = "days";
        }
        else if (duration < 43200) // 30 days in minutes
        {
            route.DurationUnit = "weeks";
        }
        else
        {
            route.DurationUnit = "months";
        }

        // This raises the notification on this view model for a property named "Duration", not on
        // the route itself.
        OnPropertyChanged(nameof(route.Duration));
    }

    /// <summary>
    /// Sync the shared rate limiter edit items with what actually exists in the route's strategies.
    /// This must be called when a route is expanded to show the correct edit values.
    /// </summary>
    private void SyncRateLimiterEditItems(RouteConfigViewModel route)
    {
        // First, disable all items
        foreach (var item in RateLimiterEditItems)
        {
            item.IsEnabled = false;
        }
        
        // Then, enable and populate based on what actually exists on this route
        foreach (var strategy in route.RateLimitStrategies)
        {
            var editItem = RateLimiterEditItems.FirstOrDefault(i => i.Type == strategy.Type);
            if (editItem != null)
            {
                // Each type keeps its value in its own field: Count, MaxCalls (CallRate), Credits
                // (Credit), BytesPerSecond or Bytes.
                editItem.IsEnabled = true;
                // Set the value from the actual strategy data
                editItem.Value = strategy.Count ?? strategy.MaxCalls ?? strategy.Credits ?? strategy.BytesPerSecond ?? strategy.Bytes ?? 0;
            }
        }
    }

    /// <summary>
    /// Save configuration changes
    /// </summary>
    [RelayCommand]
    [McpTool("save_configuration", "Save the current configuration to the instance")]
    public async Task SaveAsync()
    {
        // In cluster mode the hosting service is always null, so that check is skipped there.
        if (CurrentConfiguration == null || (!_isClusterMode && _hostingService == null))
        {
            _statusService.SetStatus("No configuration or instance selected", StatusType.Warning, false);
            return;
        }
        
        _statusService.SetStatus("Saving Configuration", StatusType.Info, false);

        try
        {
            IsLoading = true;
            _statusService.SetStatus("Preparing configuration for save...", StatusType.Info, false);

            // Exclude proposed pricing options from the saved configuration
            var configToSave = GetConfigurationWithoutProposed();
            if (configToSave == null)
            {
                _statusService.SetStatus("Failed to prepare configuration for saving", StatusType.Error, false);
                return;
            }

            bool success;
            if (_isClusterMode)
            {
                _statusService.SetStatus("Saving configuration to cluster...", StatusType.Info, false);

                // Restore the root JSON (routing + nodes) so we don't lose non-charge config
                var root = !string.IsNullOrEmpty(_clusterFullConfigJson)
                    ? JsonSerializer.Deserialize<RootConfiguration>(_clusterFullConfigJson, BrileVoConfiguration.SerializerOptions) ?? new RootConfiguration()
                    : new RootConfiguration();

                root.BrileVoProxy = configToSave;

                var json = JsonSerializer.Serialize(root, BrileVoConfiguration.SerializerOptions);
                success = await _cpService!.SaveClusterConfigJsonAsync(_clusterTenantId!, json);
                // The stored root is updated only after a successful save, so a failed save can be
                // retried against the older base.
                if (success) _clusterFullConfigJson = json;
            }
            else
            {
                _statusService.SetStatus("Writing configuration to instance...", StatusType.Info, false);
                success = await _hostingService!.SaveInstanceConfigurationAsync(_instance, configToSave);
            }

            if (success)
            {
                HasUnsavedChanges = false;
                // Validation runs on the live configuration, which still holds the proposed
                // routes, rather than on the form that was saved.
                ConfigurationStatus = CurrentConfiguration!.GetValidationStatus();
                _statusService.SetStatus("Configuration saved successfully", StatusType.Success, false);
            }
            else
            {
                _statusService.SetStatus("Failed to save configuration - validation failed", StatusType.Error, false);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save service configuration");
            _statusService.SetStatus($"Failed to save configuration: {ex.Message}", StatusType.Error, false);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Edit rate limiters for the first route
    /// </summary>
    [RelayCommand]
    public void EditRateLimiters()
    {
        // Get the first route
        var expandedRoute = Routes.FirstOrDefault();
        if (expandedRoute != null)
        {
            // Sync edit items from the actual strategies on the route
            SyncRateLimiterEditItems(expandedRoute);
        }

        IsRateLimiterEditMode = true;
    }

    /// <summary>
    /// Done editing rate limiters
    /// </summary>
    [RelayCommand]
    public void DoneEditingRateLimiters()
    {
        // Get the first route
        var expandedRoute = Routes.FirstOrDefault();
        if (expandedRoute != null)
        {
            // Clear existing strategies
            expandedRoute.RateLimitStrategies.Clear();

            // Add only the enabled ones (those with checked checkboxes)
            foreach (var item in RateLimiterEditItems.Where(i => i.IsEnabled))
            {
                var strategy = CreateRateLimiterStrategy(item);
                expandedRoute.RateLimitStrategies.Add(new RateLimiterStrategyViewModel(strategy));
            }

            expandedRoute.RefreshRateLimitsSummary();
            OnRouteChanged();
        }

        IsRateLimiterEditMode = false;
    }

    /// <summary>
    /// Create a rate limiter strategy from edit item
    /// </summary>
    private RateLimiterStrategyConfig CreateRateLimiterStrategy(RateLimiterEditItem item)
    {
        var strategy = new RateLimiterStrategyConfig { Type = item.Type };

        switch (item.Type)
        {
            case "CallCount":
                // Values are cut down to whole numbers. For example, 99.9 calls becomes 99. A
                // value above the int or long range throws.
                strategy.Count = (int)item.Value;
                break;
            case "CallRate":
                strategy.MaxCalls = (int)item.Value;
                // CallRate always gets a 60-second window, and stream rates always get a
                // 300-second window. The edit item cannot set other windows.
                strategy.WindowSeconds = 60; // Default 1 minute window
                break;
            case "Credit":
                strategy.Credits = (int)item.Value;
                break;
            case "StreamRateUpload":
            case "StreamRateDownload":
                strategy.BytesPerSecond = (long)item.Value;
                strategy.WindowDurationInSeconds = 300; // Default 5 minute window
                break;
            case "DataLimitUpload":
            case "DataLimitDownload":
                strategy.Bytes = (long)item.Value;
                break;
        }

        return strategy;
    }

    /// <summary>
    /// Add a default pricing tier to a specific service group
    /// </summary>
    /// <param name="serviceId">Service ID for the group</param>
    /// <param name="serviceName">Service name for the group</param>
    /// <param name="publicPath">Public path for the new route</param>
    /// <param name="description">Description for the new pricing tier</param>
    internal void AddDefaultRoute(string serviceId, string serviceName, string publicPath, string description = "Basic pricing option")
    {
        if (CurrentConfiguration == null)
            return;

        // The route ID is built from the service ID and a timestamp in seconds. Two adds for the
        // same service within one second give the same ID, and the second overwrites the first.
        var routeId = $"{serviceId}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        // The catch-all suffix is added only if missing. For example, "/api/x" becomes
        // "/api/x/{**catch-all}". If the path already ends in a different catch-all, the suffix is
        // still added.
        var catchAllPath = publicPath.EndsWith("/{**catch-all}") ? publicPath : $"{publicPath}/{{**catch-all}}";

        var newRoute = new RouteConfig
        {
            RouteId = routeId,
            ClusterId = $"cluster-{serviceId}",
            Match = new RouteMatchConfig
            {
                Path = catchAllPath,
                Methods = new List<string> { "POST" }
            },
            Quotes = new List<QuoteConfig>
            {
                new QuoteConfig
                {
                    // When there are no wallet accounts the recipient is left empty, so it must be
                    // chosen before the route can receive funds.
                    ServerFundsRecipient = FundsRecipientAccounts.FirstOrDefault()?.PublicKey ?? string.Empty,
                    Currency = Currency.USDC,
                    PricingStrategy = new PricingStrategyConfig
                    {
                        Type = "Basic",
                        Duration = 86400, // 1 day
                        MicroUnitPrice = 1_000_000 // 1 USDC
                    },
                    RateLimiterStrategies = new List<RateLimiterStrategyConfig>
                    {
                        new RateLimiterStrategyConfig
                        {
                            Type = "CallCount",
                            Count = 800
                        }
                    }
                }
            },
            Metadata = new Dictionary<string, string>
            {
                ["ServiceId"] = serviceId,
                ["ServiceName"] = serviceName,
                ["Name"] = "Basic",
                ["Description"] = description,
                ["PublicPath"] = publicPath
            }
        };

        // Find the last non-proposed pricing option in this service group to insert after it
        var serviceGroup = ServiceGroups.FirstOrDefault(g => g.ServiceId == serviceId);
        // The new route goes after the last saved route of its group, so tiers keep their order.
        // Groups are found by ServiceId, which is the grouping key: a Description, or else the
        // route ID.
        var insertAfterRouteId = serviceGroup?.PricingOptions.LastOrDefault(p => !p.IsProposed)?.RouteId;

        if (!string.IsNullOrEmpty(insertAfterRouteId))
        {
            CurrentConfiguration.InsertRouteAfter(routeId, newRoute, insertAfterRouteId);
        }
        else
        {
            // No existing routes with same ServiceId, just add at the end
            CurrentConfiguration.Routes[routeId] = newRoute;
        }

        LoadRoutes();
        UpdateDisplayServiceGroups();
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Load routes grouped by logical service
    /// </summary>
    private void LoadServiceGroups()
    {
        ServiceGroups.Clear();
        ApplicableServiceGroups.Clear();
        OtherServiceGroups.Clear();

        if (CurrentConfiguration?.Routes == null) return;

        // Group routes by logical service (Description metadata)
        var grouped = CurrentConfiguration.Routes
            .GroupBy(kvp =>
            {
                if (kvp.Value.Metadata.TryGetValue("Description", out var description) && !string.IsNullOrEmpty(description))
                {
                    return description;
                }
                return kvp.Key; // fallback
            })
            .ToList();

        // Track paths of service-specific routes and resolved variable routes
        var serviceSpecificServiceIds = new List<string>();
        var serviceIdsWithVariablesResolved = new List<string>();

        // Collections to store generic/other service groups temporarily
        var toProcess = new List<ServiceGroupViewModel>();

        foreach (var group in grouped)
        {
            var firstRoute = group.First().Value;

            // Get description from metadata or fallback to the group key
            string description;
            if (firstRoute.Metadata.TryGetValue("Description", out var desc))
            {
                description = desc;
            }
            else
            {
                description = group.Key;
            }

            // Get path pattern from the route's match rule
            var pathPattern = firstRoute.Match.Path;
            var serviceGroup = new ServiceGroupViewModel(group.Key, description, pathPattern, this);

            // Add all routes in this group as pricing options
            foreach (var route in group)
            {
                var routeConfig = route.Value;
                // A route with no quotes still yields one pricing option (index 0), so quote-less
                // routes stay visible and editable; a route with 3 quotes yields 3 options sharing
                // the same route ID.
                var quoteCount = Math.Max(1, routeConfig.Quotes.Count);

                for (int quoteIndex = 0; quoteIndex < quoteCount; quoteIndex++)
                {
                    var pricingOption = new PricingOptionViewModel(
                        route.Key,
                        routeConfig,
                        serviceGroup,
                        quoteIndex
                    );

                    serviceGroup.PricingOptions.Add(pricingOption);
                }
            }

            // Refresh summary after all pricing options are added
            serviceGroup.RefreshSummary();

            // Collect all service groups for categorization
            toProcess.Add(serviceGroup);

            // If we're in single service mode, categorize routes
            if (!string.IsNullOrEmpty(SingleServiceName))
            {
                // Get all unique route paths from this group
                var routePaths = group
                    .Select(kvp => kvp.Value.Match?.Path)
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToList();

                // Check if any route in this group is specific to the service (contains the actual service name)
                var isServiceIdWithVariable = routePaths.Any(p => RouteIsServiceSpecific(p!, SingleServiceName));
                bool isService = !isServiceIdWithVariable && routePaths.Any(p => RouteContainsServiceVariable(p!, _serviceVariableName));

                if (isServiceIdWithVariable)
                {
                    // Service-specific with actual service name (e.g., "rf-scanner")
                    ServiceGroups.Add(serviceGroup);
                    foreach (var path in routePaths)
                        serviceSpecificServiceIds.Add(path!);
                }
                else if (isService)
                {
                    // Contains service variable - resolve with actual service name
                    var firstRoutePath = routePaths.First(p => RouteContainsServiceVariable(p!, _serviceVariableName))!;
                    // The resolved path stands in for the service's real endpoint, so later
                    // generic patterns can be tested against it.
                    var resolvedPathPattern = firstRoutePath.Replace($"{{{_serviceVariableName}}}", SingleServiceName);
                    serviceIdsWithVariablesResolved.Add(resolvedPathPattern);
                }
            }
        }

        // Combine service-specific lists for categorizing remaining groups
        var knownServicePaths = serviceSpecificServiceIds.Concat(serviceIdsWithVariablesResolved).ToList();

        // Process remaining groups - categorize them based on their BackendUrl
        foreach (var serviceGroup in toProcess)
        {
            // Skip if this group was already added to ServiceGroups (service-specific)
            if (ServiceGroups.Contains(serviceGroup))
                continue;

            // Categorize based on backend URL or service ID
            var matchPath = !string.IsNullOrEmpty(serviceGroup.BackendUrl) ? serviceGroup.BackendUrl : serviceGroup.ServiceId;
            // A group applies when its pattern, parsed as a route template, matches one of the
            // known service paths. For example, "/api/{**catch-all}" matches "/api/flux/run".
            var isLessSpecific = !string.IsNullOrEmpty(SingleServiceName) &&
                knownServicePaths.Any(servicePath => IsMoreGeneral(matchPath, servicePath));

            if (isLessSpecific)
            {
                ApplicableServiceGroups.Add(serviceGroup);
            }
            else
            {
                OtherServiceGroups.Add(serviceGroup);
            }
        }
    }

    /// <summary>
    /// Check if a route path is service-specific (contains the service name as a complete segment)
    /// </summary>
    private bool RouteIsServiceSpecific(string routePath, string serviceName)
    {
        // Matching uses plain text at segment edges, and letter case matters. "/flux" or "/flux/"
        // or "/flux:" counts, but "/fluxx/" does not.
        return routePath.Contains($"/{serviceName}/") || routePath.Contains($"/{serviceName}:") || routePath.EndsWith($"/{serviceName}");
    }

    private bool RouteContainsServiceVariable(string routePath, string variableName)
    {
        try
        {
            // Any path that cannot be parsed counts as having no variable.
            var template = TemplateParser.Parse(routePath);
            return template.Parameters.Any(p => p.Name == variableName);
        }
        catch
        {
            return false;
        }
    }

    [RelayCommand]
    public void RemovePricingOption(string routeId)
    {
        if (CurrentConfiguration == null || string.IsNullOrEmpty(routeId))
            return;

        // Remove returns false for an unknown ID, and then nothing is reloaded or marked as
        // changed.
        if (CurrentConfiguration.Routes.Remove(routeId))
        {
            LoadRoutes();
            UpdateDisplayServiceGroups();
            HasUnsavedChanges = true;
        }
    }

    [RelayCommand]
    public void AddRoute()
    {
        if (CurrentConfiguration == null)
            return;

        // Add a default route that can be customized
        AddDefaultRoute(
            $"new-route-{DateTime.UtcNow:yyyyMMdd-HHmmss}",
            "New API Service",
            "/api/new-service/{**catch-all}",
            "New API service"
        );
    }

    [RelayCommand]
    public void RemoveRoute(string routeId)
    {
        if (CurrentConfiguration == null || string.IsNullOrEmpty(routeId))
            return;
        
        if (CurrentConfiguration.Routes.Remove(routeId))
        {
            LoadRoutes();
            UpdateDisplayServiceGroups();
            HasUnsavedChanges = true;
        }
    }

    [RelayCommand]
    public void RemoveServiceGroup(ServiceGroupViewModel serviceGroup)
    {
        if (CurrentConfiguration == null || serviceGroup == null)
            return;
            
        // Remove all routes in this service group
        var routesToRemove = serviceGroup.PricingOptions.Select(p => p.RouteId).ToList();
        
        foreach (var routeId in routesToRemove)
        {
            // One route can back several pricing options, one per quote, so some IDs repeat. A
            // second Remove of the same ID just returns false.
            CurrentConfiguration.Routes.Remove(routeId);
        }
        
        LoadRoutes();
        UpdateDisplayServiceGroups();
        HasUnsavedChanges = true;
        
        _statusService?.SetStatus($"Removed service group: {serviceGroup.ServiceName}", StatusType.Info, false);
    }

    /// <summary>
    /// Load routes into flat collection
    /// </summary>
    private void LoadRoutes()
    {
        Routes.Clear();

        if (CurrentConfiguration?.Routes != null)
        {
            // Also populate the flat routes collection for backward compatibility
            foreach (var kvp in CurrentConfiguration.Routes)
            {
                // Each reload makes new route view models, so any object taken from Routes earlier
                // no longer matches the list.
                var routeViewModel = new RouteConfigViewModel(kvp.Key, kvp.Value, this, false);

                Routes.Add(routeViewModel);
            }
        }

        // Also load service groups
        LoadServiceGroups();
    }

    public void OnRouteChanged()
    {
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Updates the configuration from JSON string
    /// </summary>
    private async Task UpdateConfigurationFromJsonString(string json)
    {
        try
        {
            // An empty or whitespace string is rejected before parsing, and the current
            // configuration is kept.
            if (string.IsNullOrWhiteSpace(json))
            {
                ValidationErrors.Clear();
                ValidationErrors.Add("JSON content is empty");
                HasNoValidationIssues = false;
                return;
            }

            // Deserialize and replace configuration
            var newConfiguration = JsonSerializer.Deserialize<BrileVoConfiguration>(json, BrileVoConfiguration.SerializerOptions);

            // JSON text "null" gives null here and is silently ignored, with no error shown.
            if (newConfiguration != null)
            {
                // The parsed configuration replaces the current one, with no schema check.
                // Proposed options are not in the JSON, so they are gone after a reload.
                CurrentConfiguration = newConfiguration;
                LoadRoutes();
                UpdateDisplayServiceGroups();
                HasUnsavedChanges = true;

                // Clear errors on success
                ValidationErrors.Clear();
                ValidationWarnings.Clear();
                HasNoValidationIssues = true;

                _statusService?.SetStatus("Configuration updated from JSON successfully", StatusType.Info, false);
            }
        }
        catch (JsonException jsonEx)
        {
            ValidationErrors.Clear();
            ValidationErrors.Add($"JSON Parse Error: {jsonEx.Message}");
            HasNoValidationIssues = false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update configuration from JSON");
            ValidationErrors.Clear();
            ValidationErrors.Add($"Error: {ex.Message}");
            HasNoValidationIssues = false;
        }
    }

    /// <summary>
    /// Validates the JSON syntax, schema and structure
    /// </summary>
    [RelayCommand]
    public async Task ValidateJsonAsync()
    {
        ValidationErrors.Clear();
        ValidationWarnings.Clear();
        JsonErrors.Clear();

        try
        {
            // Outside advanced mode this validates the live configuration as it would be saved.
            var jsonToValidate = AdvancedMode ? EditableConfigurationJson : ConfigurationJson;

            if (string.IsNullOrWhiteSpace(jsonToValidate))
            {
                ValidationErrors.Add("JSON content is empty");
                JsonErrors.Add(new JsonError { LineNumber = 1, ColumnNumber = 0, Message = "JSON content is empty", Path = "" });
                HasNoValidationIssues = false;
                return;
            }

            // Parse JSON to check syntax
            try
            {
                // This parse only checks syntax. The document is not disposed.
                var jsonDoc = JsonDocument.Parse(jsonToValidate);
            }
            catch (JsonException jsonEx)
            {
                // Extract line number from error message if available
                var lineNumber = ExtractLineNumber(jsonEx.Message) ?? 1;
                ValidationErrors.Add($"JSON Parse Error at line {lineNumber}: {jsonEx.Message}");
                JsonErrors.Add(new JsonError
                {
                    LineNumber = lineNumber,
                    ColumnNumber = 0,
                    Length = 20,
                    Message = $"JSON Parse Error: {jsonEx.Message}",
                    Path = ""
                });
                HasNoValidationIssues = false;
                return;
            }

            // Validate against our JSON schema
            await ValidateAgainstSchema(jsonToValidate);

            // Try to deserialize to validate configuration structure
            var testConfig = JsonSerializer.Deserialize<BrileVoConfiguration>(jsonToValidate, BrileVoConfiguration.SerializerOptions);

            if (testConfig == null)
            {
                ValidationErrors.Add("Failed to deserialize configuration");
                HasNoValidationIssues = false;
                return;
            }

            // Update overall validation status
            HasNoValidationIssues = ValidationErrors.Count == 0 && JsonErrors.Count == 0;
        }
        catch (Exception ex)
        {
            ValidationErrors.Add($"Validation Error: {ex.Message}");
            HasNoValidationIssues = false;
        }
    }

    /// <summary>
    /// Validates JSON against the embedded JSON schema
    /// </summary>
    private async Task ValidateAgainstSchema(string json)
    {
        try
        {
            // Load the schema from embedded resource
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "CaldaDex.Schemas.BrileVoConfigSchema.json";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            // When the embedded schema is missing, validation quietly skips the schema step, so
            // only syntax and type checks apply.
            if (stream == null)
            {
                _logger?.LogWarning("JSON schema resource not found, skipping schema validation");
                return;
            }

            using var reader = new StreamReader(stream);
            var schemaContent = await reader.ReadToEndAsync();

            var schema = await JsonSchema.FromJsonAsync(schemaContent);

            // Validate the JSON against the schema
            var errors = schema.Validate(json);

            // Recursively collect leaf errors (actual type mismatches)
            var leafErrors = new List<NJsonSchema.Validation.ValidationError>();

            // Only the deepest errors are kept, so a failed oneOf or anyOf reports the specific
            // mismatches rather than a generic branch failure.
            CollectLeafErrors(errors, leafErrors);

            // Convert leaf errors to user-friendly messages
            foreach (var error in leafErrors)
            {
                // NJsonSchema reports 0 when it has no position; those errors are pinned to line
                // 1.
                var lineNumber = error.LineNumber > 0 ? error.LineNumber : 1;
                ValidationErrors.Add($"Schema Error at {error.Path}: {error.Kind}");

                JsonErrors.Add(new JsonError
                {
                    LineNumber = lineNumber,
                    ColumnNumber = 0,
                    Length = 50, // Approximate error highlight length
                    Message = $"{error.Kind}: {error.Property}",
                    Path = error.Path
                });
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to validate against schema");
        }
    }

    /// <summary>
    /// Recursively collects leaf validation errors
    /// </summary>
    private void CollectLeafErrors(ICollection<NJsonSchema.Validation.ValidationError> errors, List<NJsonSchema.Validation.ValidationError> result)
    {
        foreach (var err in errors)
        {
            if (err is NJsonSchema.Validation.ChildSchemaValidationError cse &&
                cse.Errors != null && cse.Errors.Count > 0)
            {
                // Recurse to find leaf errors
                CollectLeafErrors(cse.Errors.Values.SelectMany(e => e).ToList(), result);
            }
            else
            {
                result.Add(err);
            }
        }
    }

    /// <summary>
    /// Extract line number from JSON error message
    /// </summary>
    private int? ExtractLineNumber(string errorMessage)
    {
        var match = Regex.Match(errorMessage, @"line\s+(\d+)", RegexOptions.IgnoreCase);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var lineNumber))
        {
            return lineNumber;
        }
        return null;
    }

    /// <summary>
    /// Save JSON changes to the configuration
    /// </summary>
    [RelayCommand]
    public async Task SaveJsonChanges()
    {
        try
        {
            // First validate
            await ValidateJsonAsync();

            // Only save if validation passes
            if (ValidationErrors.Count > 0)
            {
                _logger?.LogWarning("Cannot save JSON changes: validation errors exist");
                return;
            }

            // Deserialize and save
            await UpdateConfigurationFromJsonString(EditableConfigurationJson);

            _logger?.LogInformation("JSON changes saved to configuration");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save JSON changes");
            ValidationErrors.Add($"Failed to save: {ex.Message}");
        }
    }

    /// <summary>
    /// Reset JSON editor to show current configuration
    /// </summary>
    [RelayCommand]
    public void ResetJsonToCurrent()
    {
        RefreshJsonView();
        // The editor is reset from the live configuration, but HasUnsavedChanges is cleared even
        // when that configuration holds edits that were never saved.
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// Format the JSON with proper indentation
    /// </summary>
    [RelayCommand]
    public void FormatJson()
    {
        try
        {
            var json = EditableConfigurationJson;
            if (string.IsNullOrWhiteSpace(json))
                return;

            using var document = JsonDocument.Parse(json);
            // Serializing with default options re-escapes non-ASCII characters and writes the
            // output with indentation; key order is kept.
            var formatted = JsonSerializer.Serialize(document, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            EditableConfigurationJson = formatted;
        }
        catch (JsonException jsonEx)
        {
            _logger?.LogWarning(jsonEx, "Cannot format invalid JSON");
            ValidationErrors.Clear();
            ValidationErrors.Add($"Cannot format: {jsonEx.Message}");
            HasNoValidationIssues = false;
        }
    }

    /// <summary>
    /// Updates overview statistics displayed at top of dialog
    /// </summary>
    private void UpdateOverviewStats()
    {
        if (CurrentConfiguration == null)
        {
            TotalRoutes = 0;
            TotalAccounts = 0;
            ConfigurationStatusText = "No Configuration";
            return;
        }

        TotalRoutes = CurrentConfiguration.Routes.Count;
        // Managed accounts are listed in both lists, so they are counted twice.
        TotalAccounts = FundsRecipientAccounts.Count + SigningAccounts.Count;
        ConfigurationStatusText = ConfigurationStatus?.IsValid ?? false ? "Valid" : "Invalid";
    }

    /// <summary>
    /// Apply light preset to specific route
    /// </summary>
    [RelayCommand]
    private void ApplyLightPreset(string routeId)
    {
        // These commands pick presets by name and must match the names in GetQualityPresets. The
        // light, standard and premium labels map to "Basic API", "Streaming Service" and
        // "Interactive ML".
        ApplyPresetToRoute(routeId, "Basic API");
    }

    /// <summary>
    /// Apply standard preset to specific route
    /// </summary>
    [RelayCommand]
    private void ApplyStandardPreset(string routeId)
    {
        ApplyPresetToRoute(routeId, "Streaming Service");
    }

    /// <summary>
    /// Apply premium preset to specific route
    /// </summary>
    [RelayCommand]
    private void ApplyPremiumPreset(string routeId)
    {
        ApplyPresetToRoute(routeId, "Interactive ML");
    }

    /// <summary>
    /// Add a rate limiter to specific route
    /// </summary>
    [RelayCommand]
    private void AddRateLimit(string routeId)
    {
        var route = Routes.FirstOrDefault(r => r.RouteId == routeId);
        if (route != null)
        {
            var newStrategy = new RateLimiterStrategyViewModel(new RateLimiterStrategyConfig
            {
                Type = "CallCount",
                Count = 100,
                WindowDurationInSeconds = 3600
            });

            route.RateLimitStrategies.Add(newStrategy);
            route.RefreshRateLimitsSummary();
            OnRouteChanged();
        }
    }

    /// <summary>
    /// Remove a specific rate limiter strategy
    /// </summary>
    [RelayCommand]
    private void RemoveRateLimit(RateLimiterStrategyViewModel strategy)
    {
        foreach (var route in Routes)
        {
            // One strategy object belongs to only one route, so the search stops at the first
            // match.
            if (route.RateLimitStrategies.Contains(strategy))
            {
                route.RateLimitStrategies.Remove(strategy);
                route.RefreshRateLimitsSummary();
                OnRouteChanged();
                break;
            }
        }
    }

    /// <summary>
    /// Apply preset to specific route
    /// </summary>
    private void ApplyPresetToRoute(string routeId, string presetName)
    {
        var route = Routes.FirstOrDefault(r => r.RouteId == routeId);
        var preset = QualityPresets.FirstOrDefault(p => p.Name == presetName);
        
        // The preset selection is set even when the preset name is not found, and then it is
        // cleared to null.
        if (route != null)
            route.SelectedQualityPreset = preset;

        if (route != null && preset != null)
        {
            route.RateLimitStrategies.Clear();
            foreach (var strategy in preset.RateLimitStrategies)
            {
                route.RateLimitStrategies.Add(new RateLimiterStrategyViewModel(strategy));
            }

            OnRouteChanged();
            _statusService.SetStatus($"{presetName} preset applied to {route.Description}", StatusType.Info, false);
        }
    }

    /// <summary>
    /// Gets funds recipient accounts from user's wallet storage
    /// </summary>
    private async Task<List<WalletAccountDisplayInfo>> GetFundsRecipientAccountsAsync()
    {
        try
        {
            // Get current network type from app settings
            var appSettings = await _secureStorage.RetrieveAppSettingsAsync();
            // When no network is stored the accounts come from Testnet, so keys on other networks
            // are not offered.
            var currentNetwork = appSettings?.CurrentNetworkType ?? NetworkType.Testnet;

            // Retrieve actual accounts from secure storage
            var accounts = await _secureStorage.ListAccountsByNetworkAsync(currentNetwork);

            var walletAccounts = new List<WalletAccountDisplayInfo>();

            foreach (var account in accounts)
            {
                walletAccounts.Add(new WalletAccountDisplayInfo
                {
                    PublicKey = account.PublicKey,
                    DisplayName = $"{account.Alias} ({account.PublicKey.Substring(0, 8)}...)",
                    Alias = account.Alias,
                    ManagementType = account.ManagementType,
                    Icon = account.ManagementType == AccountManagement.Managed ? IconManager.Key : IconManager.Wallet
                });
            }

            return walletAccounts.OrderBy(a => a.Alias).ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load funds recipient accounts");
            return new List<WalletAccountDisplayInfo>();
        }
    }

    /// <summary>
    /// Gets signing accounts (managed only) from user's wallet storage
    /// </summary>
    private async Task<List<WalletAccountDisplayInfo>> GetSigningAccountsAsync()
    {
        try
        {
            // Get current network type from app settings
            var appSettings = await _secureStorage.RetrieveAppSettingsAsync();
            var currentNetwork = appSettings?.CurrentNetworkType ?? NetworkType.Testnet;

            // Retrieve managed accounts from secure storage
            var accounts = await _secureStorage.ListAccountsByNetworkAsync(currentNetwork);

            var walletAccounts = new List<WalletAccountDisplayInfo>();

            // Only Managed accounts can sign, so watch-only ones are left out here. Funds
            // recipients include both kinds.
            foreach (var account in accounts.Where(a => a.ManagementType == AccountManagement.Managed))
            {
                walletAccounts.Add(new WalletAccountDisplayInfo
                {
                    PublicKey = account.PublicKey,
                    DisplayName = $"{account.Alias} ({account.PublicKey.Substring(0, 8)}...)",
                    Alias = account.Alias,
                    ManagementType = account.ManagementType,
                    Icon = "\uF084" // Always key for signing accounts
                });
            }

            return walletAccounts.OrderBy(a => a.Alias).ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load signing accounts");
            return new List<WalletAccountDisplayInfo>();
        }
    }

    // Built-in quality presets
    private List<QualityPreset> GetQualityPresets()
    {
        return new List<QualityPreset>
        {
            new QualityPreset
            {
                Name = "Basic API",
                Description = "Simple API calls with basic rate limiting",
                RateLimitStrategies = new List<RateLimiterStrategyConfig>
                {
                    new() { Type = "CallCount", Count = 100 }
                }
            },
            new QualityPreset
            {
                Name = "Streaming Service",
                Description = "Download-heavy service with data transfer limits",
                RateLimitStrategies = new List<RateLimiterStrategyConfig>
                {
                    new() { Type = "CallCount", Count = 50 },
                    new() { Type = "StreamRateDownload", BytesPerSecond = 500000, WindowDurationInSeconds = 300 }
                }
            },
            new QualityPreset
            {
                Name = "Interactive ML",
                Description = "Machine learning inference with bidirectional data flow",
                RateLimitStrategies = new List<RateLimiterStrategyConfig>
                {
                    new() { Type = "CallCount", Count = 25 },
                    new() { Type = "StreamRateUpload", BytesPerSecond = 100000, WindowDurationInSeconds = 300 },
                    new() { Type = "StreamRateDownload", BytesPerSecond = 1000000, WindowDurationInSeconds = 300 }
                }
            },
            new QualityPreset
            {
                Name = "File Processing",
                Description = "File upload/download processing with total data limits",
                RateLimitStrategies = new List<RateLimiterStrategyConfig>
                {
                    new() { Type = "CallCount", Count = 10 },
                    new() { Type = "DataLimitUpload", Bytes = 50000000 }, // 50MB total
                    new() { Type = "DataLimitDownload", Bytes = 100000000 } // 100MB total
                }
            }
        };
    }

    /// <summary>
    /// Edit the selected pricing option via MCP by route ID
    /// </summary>
    [McpTool("edit_pricing_option_by_route_id", "Open pricing option edit dialog for a route by its ID", NavigatesTo = "dialog.pricing_option_edit")]
    public async Task EditPricingOptionByRouteIdAsync([McpParam("Route ID to edit (e.g., 'ml-generate')")] string routeId)
    {
        // Find the pricing option across all service groups
        PricingOptionViewModel? pricingOption = null;
        // Groups are searched in order: specific groups first, then applicable ones, then the
        // others. The first matching route ID wins.
        foreach (var group in ServiceGroups.Concat(ApplicableServiceGroups).Concat(OtherServiceGroups))
        {
            pricingOption = group.PricingOptions.FirstOrDefault(p => p.RouteId == routeId);
            if (pricingOption != null) break;
        }
        
        if (pricingOption == null)
        {
            _statusService?.SetStatus($"Route not found: {routeId}", StatusType.Warning, false);
            return;
        }
        
        await ShowPricingOptionEditDialogAsync(pricingOption);
    }

    [RelayCommand]
    public async Task ShowPricingOptionEditDialogAsync(PricingOptionViewModel pricingOption)
    {
        if (pricingOption == null)
            return;

        try
        {
            // Create the dialog ViewModel with backreference to this ServiceConfigurationViewModel
            var dialogViewModel = new PricingOptionEditDialogViewModel(
                pricingOption,
                FundsRecipientAccounts,
                SupportedCurrencies,
                DurationUnits);

            // Create and show the dialog window
            var dialog = new PricingOptionEditDialog(dialogViewModel);

            // Show dialog and wait for result
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Showing the dialog requires the classic desktop lifetime. In any other lifetime
                // it never opens and the call does nothing.
                var result = await dialog.ShowDialog<bool?>(desktop.MainWindow!);

                if (result == true)
                {
                    // User clicked OK - apply changes
                    pricingOption.UpdateRouteConfig();
                    HasUnsavedChanges = true;

                    // Unmark as proposed if it was proposed and edited
                    pricingOption.IsProposed = false;

                    _statusService?.SetStatus($"Pricing option updated", StatusType.Info, false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open pricing option edit dialog");
            // Fallback to status message if dialog fails
            _statusService?.SetStatus($"Failed to open edit dialog: {ex.Message}", StatusType.Info, false);
        }
    }

    /// <summary>
    /// Open route settings dialog via MCP by route ID
    /// </summary>
    [McpTool("open_route_settings_by_route_id", "Open route settings dialog for a service group by route ID", NavigatesTo = "dialog.route_settings")]
    public async Task OpenRouteSettingsByRouteIdAsync([McpParam("Route ID contained in the service group (e.g., 'comfyui-generate')")] string routeId)
    {
        // Find the service group containing this route
        ServiceGroupViewModel? targetGroup = null;
        foreach (var group in ServiceGroups.Concat(ApplicableServiceGroups).Concat(OtherServiceGroups))
        {
            if (group.PricingOptions.Any(p => p.RouteId == routeId))
            {
                targetGroup = group;
                break;
            }
        }
        
        if (targetGroup == null)
        {
            _statusService?.SetStatus($"Service group not found for route: {routeId}", StatusType.Warning, false);
            return;
        }
        
        await OpenRouteSettingsAsync(targetGroup);
    }

    /// <summary>
    /// Opens the route settings dialog for editing name, SelectedFundsRecipient, SelectedQualityPreset, and RateLimitStrategies
    /// </summary>
    [RelayCommand]
    public async Task OpenRouteSettingsAsync(ServiceGroupViewModel serviceGroup)
    {
        if (serviceGroup == null)
            return;

        try
        {
            var dialogViewModel = new RouteSettingsDialogViewModel(serviceGroup);

            var dialog = new RouteSettingsDialog(dialogViewModel);

            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The dialog edits the group objects directly, so Cancel does not undo changes
                // already made through the bindings.
                var result = await dialog.ShowDialog<bool?>(desktop.MainWindow!);

                if (result == true)
                {
                    // User clicked OK - apply changes (already bound to current objects)
                    HasUnsavedChanges = true;
                    _statusService?.SetStatus($"Route settings updated", StatusType.Info, false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open route settings dialog");
            _statusService?.SetStatus($"Failed to open route settings dialog: {ex.Message}", StatusType.Info, false);
        }
    }

    public void Dispose()
    {
        // This timer is never created in the code shown, so it is usually null.
        _refreshTimer?.Dispose();
    }

    /// <summary>
    /// Effectively tests whether the general pattern is actually more general than the specific path.
    /// Uses ASP.NET routing template matching to properly handle route parameters.
    /// </summary>
    public static bool IsMoreGeneral(string generalPattern, string specificPath)
    {
        if (string.IsNullOrEmpty(generalPattern) || string.IsNullOrEmpty(specificPath))
            return false;

        try
        {
            // Parse the general pattern as a route template
            var template = TemplateParser.Parse(generalPattern);
            // The general pattern is the template and the specific path is treated as a request
            // path. A literal value therefore matches a parameter or catch-all, but not the other
            // way round.
            var matcher = new TemplateMatcher(template, new RouteValueDictionary());

            // Try to match the specific path against the general pattern
            // Use empty RouteValueDictionary as defaults
            var values = new RouteValueDictionary();
            var specificPathObj = new PathString(specificPath);

            // If the general pattern matches the specific path, it's more general
            return matcher.TryMatch(specificPathObj, values);
        }
        catch (Exception)
        {
            // If parsing/matching fails, the pattern is not considered more general
            return false;
        }
    }

    /// <summary>
    /// Calculates display service groups with overlays applied
    /// </summary>
    private void UpdateDisplayServiceGroups()
    {
        DisplayServiceGroups.Clear();

        // In server mode every group is shown as is, and overlays are cleared. ServiceGroups stays
        // empty in server mode, since it is filled only when a service name is set.
        if (ServerMode)
        {
            // In server mode, just show all applicable and other groups
            foreach (var group in ApplicableServiceGroups.Concat(OtherServiceGroups))
            {
                group.HasOverlay = false; // Server mode should never have overlays
                DisplayServiceGroups.Add(group);
            }
            return;
        }

        // Check each service-specific group to see if it overrides a general applicable group
        var specificOverrideMap = new Dictionary<string, ServiceGroupViewModel>();
        
        // First mark all service-specific groups as actual specific routes
        foreach (var specificGroup in ServiceGroups)
        {
            specificGroup.IsServiceSpecific = true;
            specificGroup.HasOverlay = false; // They are not overlays
            
            foreach (var generalGroup in ApplicableServiceGroups)
            {
                // Each specific group replaces at most one general group: the first one it
                // overrides.
                if (specificGroup.IsServiceSpecificOverride(generalGroup, _serviceVariableName, SingleServiceName))
                {
                    specificOverrideMap[generalGroup.ServiceId] = specificGroup;
                    break;
                }
            }
        }

        // Build the display list
        foreach (var generalGroup in ApplicableServiceGroups)
        {
            // An overridden general group is shown only through its specific replacement, in the
            // general group's position.
            if (specificOverrideMap.TryGetValue(generalGroup.ServiceId, out var specificGroup))
            {
                // Show the service-specific group in place of the general one
                DisplayServiceGroups.Add(specificGroup);
            }
            else
            {
                // No override, show the general applicable group with overlay
                generalGroup.IsServiceSpecific = false;
                generalGroup.HasOverlay = true;
                DisplayServiceGroups.Add(generalGroup);
            }
        }

        // Add other groups that don't relate
        foreach (var specificGroup in ServiceGroups)
        {
            // Specific groups that override nothing are added at the end.
            if (!specificOverrideMap.ContainsValue(specificGroup))
            {
                // Service-specific groups that aren't overrides of any general group
                DisplayServiceGroups.Add(specificGroup);
            }
        }
    }

    /// <summary>
    /// Clones a route configuration for creating pricing tier variations
    /// </summary>
    public RouteConfig CloneRoute(RouteConfig originalRoute)
    {
        var clonedRoute = originalRoute.Clone();
        // The clone gets a GUID route ID, so it never collides with the timestamped IDs made
        // elsewhere.
        clonedRoute.RouteId = Guid.NewGuid().ToString();
        clonedRoute.Metadata["Description"] = "New Pricing Tier";
        return clonedRoute;
    }

    /// <summary>
    /// Add a pricing option to a specific service group after the proposed option is configured
    /// </summary>
    public void AddPricingTierToGroup(ServiceGroupViewModel serviceGroup, PricingOptionViewModel proposedPricingOption)
    {
        if (CurrentConfiguration?.Routes == null)
            return;

        // Find the last non-proposed pricing option in this service group to insert after it
        var insertAfterRouteId = serviceGroup.PricingOptions.Where(p => !p.IsProposed && p.RouteId != proposedPricingOption.RouteId).LastOrDefault()?.RouteId;

        if (!string.IsNullOrEmpty(insertAfterRouteId))
        {
            CurrentConfiguration.InsertRouteAfter(proposedPricingOption.RouteId, proposedPricingOption.RouteConfig, insertAfterRouteId);
        }
        else
        {
            // Fallback to adding at the end
            CurrentConfiguration.Routes[proposedPricingOption.RouteId] = proposedPricingOption.RouteConfig;
        }

        // Refresh the service group
        serviceGroup.RefreshSummary();
        HasUnsavedChanges = true;

        // Reload routes so the order is consistent
        LoadServiceGroups();
    }
}
