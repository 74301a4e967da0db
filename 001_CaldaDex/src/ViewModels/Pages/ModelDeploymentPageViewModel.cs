using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Library;
using ModelContextProtocol.Server;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using CaldaDex.Services;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;

namespace CaldaDex.ViewModels.Pages;

/// <summary>
/// ViewModel for the model deployment page - select instance for model deployment
/// </summary>
[McpServerToolType]
public partial class ModelDeploymentPageViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// Every service is optional so the page can be built without them, for example for MCP. Each
    /// use is null-checked, and without a hosting service the list stays empty.
    /// </summary>
    private readonly IHostingService? _hostingService;
    private readonly ILibraryService? _libraryService;
    private readonly IBrileVoTemplateService? _templateService;
    private readonly ISecureStorage? _secureStorage;
    private readonly ILogger<ModelDeploymentPageViewModel>? _logger;

    #region Observable Properties

    /// <summary>
    /// The model is fixed at construction. PageTitle and FrameworkRequirementText read it directly
    /// and never raise change notifications.
    /// </summary>
    [ObservableProperty]
    [McpState("selected_model_name", "Name of the model being deployed")]
    private MLModelViewModel _selectedModel;

    [ObservableProperty]
    [McpState("is_loading", "Whether the page is currently loading")]
    private bool _isLoading;

    [ObservableProperty]
    [McpState("status_message", "Current status message displayed to user")]
    private string? _statusMessage;

    [ObservableProperty]
    [McpState("show_grouped_view", "Whether instances are displayed in grouped view")]
    private bool _showGroupedView = false;

    #endregion

    public ModelDeploymentPageViewModel(
        MLModelViewModel selectedModel,
        IHostingService? hostingService = null,
        ILibraryService? libraryService = null,
        IBrileVoTemplateService? templateService = null,
        ISecureStorage? secureStorage = null,
        ILogger<ModelDeploymentPageViewModel>? logger = null)
    {
        _selectedModel = selectedModel;
        _hostingService = hostingService;
        _libraryService = libraryService;
        _templateService = templateService;
        _secureStorage = secureStorage;
        _logger = logger;

        CompatibleInstances = new ObservableCollection<InstanceViewModel>();
        GroupedCompatibleInstances = new ObservableCollection<InstanceGroupViewModel>();

        // This is fire-and-forget from the constructor. Loading runs while the caller is still
        // wiring up events, and any exception that escapes the try/catch is unobserved.
        _ = LoadCompatibleInstancesAsync();
    }

    #region Page Information

    /// <summary>
    /// Display name of the page for navigation
    /// </summary>
    public override string PageName => "Model Deployment";

    /// <summary>
    /// Description of what this page does
    /// </summary>
    public override string PageDescription => "Deploy a model to a compatible instance";

    #endregion

    #region MCP

    public string McpAreaId => "page.model_deployment";

    public string McpDescription => "Deploy ML models to compatible instances or create new instances";

    public string McpParentAreaId => "app";

    #endregion

    #region Collections

    /// <summary>
    /// List of compatible instances
    /// </summary>
    public ObservableCollection<InstanceViewModel> CompatibleInstances { get; }

    /// <summary>
    /// Grouped compatible instances
    /// </summary>
    public ObservableCollection<InstanceGroupViewModel> GroupedCompatibleInstances { get; }

    /// <summary>
    /// Count of compatible instances
    /// </summary>
    public int CompatibleInstancesCount => CompatibleInstances.Count;

    /// <summary>
    /// Whether there are any compatible instances
    /// </summary>
    public bool HasCompatibleInstances => CompatibleInstances.Count > 0;

    /// <summary>
    /// Lightweight summary of the compatible instances for MCP state.
    /// </summary>
    [McpState("compatible_instances", "List of compatible instances with ID, name, and status")]
    public List<object> CompatibleInstanceSummaries => CompatibleInstances
        .Select(i => new { Id = i.Id, Name = i.Name, Status = i.Status.ToString(), GpuModel = i.GpuModel, HourlyPrice = i.HourlyPrice })
        .Cast<object>()
        .ToList();

    #endregion

    #region Computed Properties

    /// <summary>
    /// Page title showing which model is being deployed
    /// </summary>
    public string PageTitle => $"Deploy Model: {SelectedModel.Name}";

    /// <summary>
    /// Framework requirement text
    /// </summary>
    public string FrameworkRequirementText => SelectedModel.ServingFramework.Description;

    #endregion

    #region Events

    /// <summary>
    /// Event fired when user wants to go back
    /// </summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Event fired when user selects an existing instance
    /// </summary>
    public event EventHandler<InstanceViewModel>? ExistingInstanceSelected;

    /// <summary>
    /// Event fired when user wants to create a new instance for this model
    /// </summary>
    public event EventHandler<MLModelViewModel>? CreateNewInstanceRequested;

    #endregion

    #region Commands

    /// <summary>
    /// Command to select an existing instance
    /// </summary>
    [RelayCommand]
    [Description("Select an existing instance for model deployment")]
    private void SelectInstance(InstanceViewModel instance)
    {
        _logger?.LogInformation("User selected instance {InstanceId} for model {ModelName}", instance.Id, SelectedModel.Name);
        ExistingInstanceSelected?.Invoke(this, instance);
    }

    /// <summary>
    /// Command to select an instance by ID (for MCP/headless automation)
    /// </summary>
    [RelayCommand]
    [McpTool("select_instance_by_id", "Select an existing instance by its ID for model deployment")]
    [Description("Select an instance by ID for model deployment")]
    private void SelectInstanceById(string instanceId)
    {
        // Matching ignores case, so an agent can pass an ID in any casing. Only instances already
        // in the filtered list can be picked, so an agent cannot select one that failed the
        // network or model check.
        var instance = CompatibleInstances.FirstOrDefault(i =>
            i.Id.Equals(instanceId, StringComparison.OrdinalIgnoreCase));

        if (instance == null)
        {
            _logger?.LogWarning("Instance not found: {InstanceId}. Available: {Available}",
                instanceId, string.Join(", ", CompatibleInstances.Select(i => i.Id)));
            // An unknown ID is logged with the list of valid IDs and raises no event, so the
            // caller gets no selection and no exception.
            return;
        }

        // Routing through SelectInstance means automation and the UI raise the same event and
        // write the same log.
        SelectInstance(instance);
    }

    /// <summary>
    /// Command to create a new instance for model deployment
    /// </summary>
    [RelayCommand]
    [Description("Create a new instance for model deployment")]
    private void CreateNewInstance()
    {
        _logger?.LogInformation("User chose to create new instance for model {ModelName}", SelectedModel.Name);
        CreateNewInstanceRequested?.Invoke(this, SelectedModel);
    }

    /// <summary>
    /// Command to toggle between list and grouped views
    /// </summary>
    [RelayCommand]
    [Description("Toggle between flat and grouped instance view")]
    private void ToggleGroupedView()
    {
        // ShowGroupedView only switches which collection the view shows. Both collections are kept
        // filled, so toggling does not reload anything.
        ShowGroupedView = !ShowGroupedView;
        _logger?.LogInformation("Toggled grouped view: {ShowGrouped}", ShowGroupedView);
    }

    /// <summary>
    /// Command to go back
    /// </summary>
    [RelayCommand]
    [Description("Navigate back to the previous page")]
    private void Back()
    {
        _logger?.LogInformation("Back button clicked from model deployment page");
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Initialization

    /// <summary>
    /// Initialize the page
    /// </summary>
    private async Task LoadCompatibleInstancesAsync()
    {
        // Skip loading if HostingService is not available (MCP scenario)
        if (_hostingService == null)
        {
            _logger?.LogDebug("HostingService not available, using empty instances list");
            // The count properties are computed from CompatibleInstances and raise no change
            // notifications of their own. Each path that changes the collection must raise them by
            // hand so bindings refresh.
            OnPropertyChanged(nameof(CompatibleInstancesCount));
            OnPropertyChanged(nameof(HasCompatibleInstances));
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Loading compatible instances...";

            _logger?.LogInformation("Loading compatible instances for model: {ModelName}", SelectedModel.Name);

            // Get current network type from settings
            var settings = _secureStorage != null ? await _secureStorage.RetrieveAppSettingsAsync() : null;
            // With no secure storage or no stored settings, the filter falls back to Testnet, so
            // instances on any other network are hidden.
            var currentNetwork = settings?.CurrentNetworkType ?? NetworkType.Testnet;

            // Get all instances
            var allInstances = _hostingService.Instances;

            // Filter instances that are both compatible with the model AND match the current network
            var compatibleInstances = allInstances
                .Where(instance =>
                {
                    // First check if instance network matches current network
                    if (instance.BrileVoTemplate != null &&
                        instance.BrileVoTemplate.NetworkType != currentNetwork)
                    {
                        // An instance with no BrileVoTemplate is not dropped by the network
                        // check here; it is dropped by IsInstanceCompatibleWithModel, which
                        // requires a template. So the only instances that pass both checks are
                        // those whose template is on the current network.
                        return false;
                    }

                    // Then check model compatibility
                    return IsInstanceCompatibleWithModel(instance, SelectedModel);
                })
                .Select(instance => new InstanceViewModel(instance))
                .ToList();

            // Update collections
            CompatibleInstances.Clear();
            foreach (var instance in compatibleInstances)
            {
                CompatibleInstances.Add(instance);
            }

            // Update grouped collections
            await UpdateGroupedInstancesAsync();

            // These notifications come after the collection and the groups are rebuilt, so bound
            // views read the final count.
            OnPropertyChanged(nameof(CompatibleInstancesCount));
            OnPropertyChanged(nameof(HasCompatibleInstances));

            // The status text reads HasCompatibleInstances only after the notifications above are
            // raised, so it matches the list.
            StatusMessage = HasCompatibleInstances
                ? $"Found {CompatibleInstancesCount} compatible instances"
                : "No compatible instances found - you can create a new one";

            _logger?.LogInformation("Found {Count} compatible instances for model {ModelName}",
                CompatibleInstancesCount, SelectedModel.Name);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load compatible instances for model {ModelName}", SelectedModel.Name);
            StatusMessage = "Failed to load instances";

            // Make sure we have empty collections on error
            CompatibleInstances.Clear();
            OnPropertyChanged(nameof(CompatibleInstancesCount));
            OnPropertyChanged(nameof(HasCompatibleInstances));
        }
        finally
        {
            IsLoading = false;
            // Clear status message after a delay
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Update grouped instances based on template types
    /// </summary>
    private async Task UpdateGroupedInstancesAsync()
    {
        try
        {
            // The groups are rebuilt from CompatibleInstances, so this must run after that
            // collection is filled.
            GroupedCompatibleInstances.Clear();

            // Group by template type
            var groups = CompatibleInstances
                .GroupBy(i => GetInstanceTemplateType(i))
                .OrderBy(g => g.Key);

            foreach (var group in groups)
            {
                // Each group totals its own instances. Because only running instances pass the
                // filter, RunningInstances normally equals TotalInstances. For example, prices of
                // 0.5 and 1.2 give a TotalHourlyCost of 1.7.
                var groupViewModel = new InstanceGroupViewModel
                {
                    GroupName = $"Compatible {group.Key}",
                    Icon = GetTemplateIcon(group.Key),
                    TotalInstances = group.Count(),
                    RunningInstances = group.Count(i => i.Status == InstanceStatus.Running),
                    TotalHourlyCost = group.Sum(i => i.HourlyPrice),
                    Instances = new ObservableCollection<InstanceViewModel>(group.OrderBy(i => i.Name))
                };

                GroupedCompatibleInstances.Add(groupViewModel);
            }

            // Simple async operation to make this awaitable
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update grouped compatible instances");
        }
    }

    /// <summary>
    /// Get template type from instance for grouping
    /// </summary>
    private string GetInstanceTemplateType(InstanceViewModel instance)
    {
        // Simple logic based on name patterns for ML/API instances
        var name = instance.Name.ToLowerInvariant();

        // The order of these checks matters. A name that contains both "pytorch" and "model" lands
        // in the PyTorch group, because the first match wins.
        if (name.Contains("torchserve") || name.Contains("pytorch"))
            return "PyTorch ML Servers";
        // "tf" is a plain substring match, so any name containing those two letters falls into the
        // TensorFlow group.
        if (name.Contains("tensorflow") || name.Contains("tf"))
            return "TensorFlow ML Servers";
        if (name.Contains("brilevo"))
            return "BrileVo Services";
        // "ml" is also a substring match and catches names such as "html". It is checked after the
        // more specific patterns so that it does not take their matches.
        if (name.Contains("ml") || name.Contains("model"))
            return "ML Inference Services";

        return "General Purpose Servers";
    }

    /// <summary>
    /// Get icon for template type
    /// </summary>
    private string GetTemplateIcon(string templateType)
    {
        // The keys must match the strings returned by GetInstanceTemplateType exactly. An
        // unmatched name falls through to the default icon. These values are code points in an
        // icon font.
        return templateType switch
        {
            "PyTorch ML Servers" => "\uf06d", // Fire icon
            "TensorFlow ML Servers" => "\uf544", // Brain icon
            "BrileVo Services" => "\uf0e7", // Lightning bolt for BrileVo
            "ML Inference Services" => "\uf544", // Brain for ML services
            _ => "\uf390" // Default server icon
        };
    }

    /// <summary>
    /// Check if an instance is compatible with a model
    /// </summary>
    private static bool IsInstanceCompatibleWithModel(Instance instance, MLModelViewModel model)
    {
        // Instance must be running
        if (instance.Status != InstanceStatus.Running)
            return false;

        // Instance must have a BrileVoTemplate
        if (instance.BrileVoTemplate == null)
            return false;

        // Check if model is compatible with the AI/ML service type
        return model.IsCompatibleWith(instance.BrileVoTemplate);
    }

    #endregion
}
