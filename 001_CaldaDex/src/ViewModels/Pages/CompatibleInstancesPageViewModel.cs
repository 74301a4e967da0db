using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels.Pages;

/// <summary>
/// ViewModel for the compatible instances selection page
/// Shows compatible instances for a selected model and allows deployment
/// </summary>
[McpServerToolType]
public partial class CompatibleInstancesPageViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// Optional. When null, loading skips straight to an empty list and the page shows no instances
    /// and no status message.
    /// </summary>
    private readonly IHostingService? _deploymentService;
    private readonly ILogger<CompatibleInstancesPageViewModel>? _logger;

    /// <summary>
    /// The selected model for which compatible instances are displayed
    /// </summary>
    [ObservableProperty]
    [McpState("selected_model_name", "Name of the model being deployed")]
    private MLModelViewModel _selectedModel;

    /// <summary>
    /// Whether the page is currently loading compatible instances
    /// </summary>
    [ObservableProperty]
    [McpState("is_loading", "Whether the page is currently loading instances")]
    private bool _isLoading = false;

    /// <summary>
    /// Status message displayed to the user
    /// </summary>
    [ObservableProperty]
    [McpState("status_message", "Current status message displayed to user")]
    private string? _statusMessage;

    /// <summary>
    /// Implementation of MCP interface
    /// </summary>
    public string McpAreaId => "page.compatible_instances";
    /// <summary>
    /// Page title and description shown by the shell for this page.
    /// </summary>
    public override string PageName => "Select Instance";
    public override string PageDescription => "Choose a compatible instance";
    public string McpDescription => "Select a compatible running instance for model deployment";
    public string McpParentAreaId => "app";

    /// <summary>
    /// Collection of compatible instances for the selected model
    /// </summary>
    public ObservableCollection<CompatibleInstanceViewModel> CompatibleInstances { get; }

    /// <summary>
    /// Gets the count of compatible instances for display
    /// </summary>
    public int CompatibleInstancesCount => CompatibleInstances.Count;

    /// <summary>
    /// Whether any compatible instances have been found
    /// </summary>
    public bool HasInstances => CompatibleInstances.Count > 0;

    /// <summary>
    /// Model requirements text for display
    /// </summary>
    public string ModelRequirementsText =>
        SelectedModel.Category switch
        {
            ModelCategory.LLM => "• Minimum 16GB RAM, 8GB GPU memory",
            ModelCategory.ComputerVision => "• Minimum 6GB GPU memory",
            ModelCategory.ImageGeneration => "• Minimum 10GB GPU memory",
            _ => "• Sufficient memory for model requirements"
        };

    /// <summary>
    /// Framework requirement text
    /// </summary>
    public string FrameworkRequirementText => $"• {SelectedModel.Framework} framework support";

    #region Events

    /// <summary>
    /// Event raised when user requests to go back
    /// </summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Event raised when user selects an instance and wants to deploy
    /// </summary>
    public event EventHandler<(MLModelViewModel model, CompatibleInstanceViewModel instance)>? InstanceSelected;

    /// <summary>
    /// Event raised when user wants to create a new instance
    /// </summary>
    public event EventHandler<MLModelViewModel>? CreateNewInstanceRequested;

    #endregion

    /// <summary>
    /// Initializes a new instance of the CompatibleInstancesPageViewModel class
    /// </summary>
    /// <param name="selectedModel">The model for which to show compatible instances</param>
    /// <param name="deploymentService">Service for deployment operations</param>
    /// <param name="logger">Logger instance</param>
    public CompatibleInstancesPageViewModel(
        MLModelViewModel selectedModel,
        IHostingService? deploymentService = null,
        ILogger<CompatibleInstancesPageViewModel>? logger = null)
    {
        // Assigned to the backing field directly, so no change notification is raised during
        // construction.
        _selectedModel = selectedModel;
        _deploymentService = deploymentService;
        _logger = logger;

        CompatibleInstances = new ObservableCollection<CompatibleInstanceViewModel>();

        // Fire-and-forget: the constructor returns before loading finishes, and the discarded task
        // means an exception escaping the catch block is not observed. Everything up to the first
        // await, which is the delay in the finally block, runs synchronously inside the
        // constructor.
        _ = LoadCompatibleInstancesAsync();
    }

    /// <summary>
    /// Loads compatible instances for the selected model
    /// </summary>
    private async Task LoadCompatibleInstancesAsync()
    {
        if (_deploymentService == null)
        {
            _logger?.LogDebug("DeploymentService not available, using empty instances list");
            // Raised even though nothing changed, so bindings pick up the empty state on the
            // no-service path.
            OnPropertyChanged(nameof(CompatibleInstancesCount));
            OnPropertyChanged(nameof(HasInstances));
            return;
        }

        try
        {
            IsLoading = true;
            StatusMessage = "Loading compatible instances...";
            _logger?.LogInformation("Loading compatible instances for model: {ModelName}", SelectedModel.Name);

            // Get all running instances that are compatible with this model
            var allInstances = _deploymentService.Instances;
            // Materialized before the collection is cleared so the filter runs once over the
            // service's current instances, and a throw during filtering leaves the existing list
            // to be cleared by the catch block.
            var compatibleInstances = allInstances
                .Where(instance => IsInstanceCompatibleWithModel(instance, SelectedModel))
                .ToList();

            // Clear existing instances
            CompatibleInstances.Clear();

            // Add compatible instances
            foreach (var instance in compatibleInstances)
            {
                var viewModel = new CompatibleInstanceViewModel(instance);
                CompatibleInstances.Add(viewModel);
            }

            // Count and HasInstances are computed from the collection and are not raised
            // automatically, so each path that changes the collection must raise both by hand.
            OnPropertyChanged(nameof(CompatibleInstancesCount));
            OnPropertyChanged(nameof(HasInstances));

            // Reads HasInstances and the count after the collection is filled. An empty result
            // gives the "No compatible instances found" text instead of "Found 0".
            StatusMessage = HasInstances ? $"Found {CompatibleInstancesCount} compatible instances" : "No compatible instances found";
            _logger?.LogInformation("Found {Count} compatible instances for model {ModelName}", CompatibleInstancesCount, SelectedModel.Name);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load compatible instances for model {ModelName}", SelectedModel.Name);
            StatusMessage = "Failed to load instances";
            // The list is emptied on failure so a partial result from before the throw is never
            // shown.
            CompatibleInstances.Clear();
            OnPropertyChanged(nameof(CompatibleInstancesCount));
            OnPropertyChanged(nameof(HasInstances));
        }
        finally
        {
            // Always cleared, whether loading succeeded or threw.
            IsLoading = false;
            // Runs after IsLoading is cleared, so the page is interactive while the status text
            // stays visible for two more seconds before being cleared. This applies on success and
            // on failure alike.
            await Task.Delay(2000);
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Determines if an instance is compatible with the given model
    /// </summary>
    /// <param name="instance">The instance to check</param>
    /// <param name="model">The model to check against</param>
    /// <returns>True if instance can run the model</returns>
    private static bool IsInstanceCompatibleWithModel(Instance instance, MLModelViewModel model)
    {
        // Only running instances are offered, so StatusDisplay on the item view model will in
        // practice always show the running form on this page.
        if (instance.Status != InstanceStatus.Running)
            return false;

        // Thresholds here must stay in step with ModelRequirementsText, which shows the same
        // numbers to the user. Example: an LLM instance with 32GB RAM and 6GB GPU memory is
        // rejected because GPU memory is below 8.
        return model.Category switch
        {
            ModelCategory.LLM => instance.MemoryGB >= 16 && instance.GpuMemoryGB >= 8,
            ModelCategory.ComputerVision => instance.GpuMemoryGB >= 6,
            ModelCategory.ImageGeneration => instance.GpuMemoryGB >= 10,
            _ => true // Assume compatibility for unknown categories
        };
    }

    /// <summary>
    /// Command to select a compatible instance for deployment
    /// </summary>
    /// <param name="instance">The instance to select</param>
    [RelayCommand]
    [Description("Select a compatible instance for model deployment")]
    private void SelectInstance(CompatibleInstanceViewModel instance)
    {
        _logger?.LogInformation("User selected instance {InstanceId} for model {ModelName}",
            instance.Id, SelectedModel.Name);
        // Passes the current model together with the chosen instance, so subscribers need not read
        // SelectedModel back from the page.
        InstanceSelected?.Invoke(this, (SelectedModel, instance));
    }

    /// <summary>
    /// Command to create a new instance for this model
    /// </summary>
    [RelayCommand]
    [Description("Navigate to create a new instance for this model")]
    private void CreateNewInstance()
    {
        _logger?.LogInformation("User chose to create new instance for model {ModelName}", SelectedModel.Name);
        CreateNewInstanceRequested?.Invoke(this, SelectedModel);
    }

    /// <summary>
    /// Command to navigate back to the previous page
    /// </summary>
    [RelayCommand]
    [Description("Navigate back to the previous page")]
    private void Back()
    {
        _logger?.LogInformation("Back button clicked from compatible instances page");
        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// View model for compatible instance display
/// </summary>
public class CompatibleInstanceViewModel
{
    /// <summary>
    /// Reference to the underlying deployment instance
    /// </summary>
    public Instance Instance { get; }

    /// <summary>
    /// Instance identifier
    /// </summary>
    public string Id => Instance.Id;

    /// <summary>
    /// Instance name
    /// </summary>
    public string Name => !string.IsNullOrEmpty(Instance.Name) ? Instance.Name : $"Instance {Instance.Id}";

    /// <summary>
    /// Current instance status
    /// </summary>
    public InstanceStatus Status => Instance.Status;

    /// <summary>
    /// GPU model information
    /// </summary>
    public string GpuModel => Instance.GpuModel;

    /// <summary>
    /// GPU memory in GB
    /// </summary>
    public int GpuMemoryGB => Instance.GpuMemoryGB;

    /// <summary>
    /// System memory in GB
    /// </summary>
    public int SystemMemoryGB => Instance.MemoryGB;

    /// <summary>
    /// Geographic location
    /// </summary>
    public string Location => Instance.Location;

    /// <summary>
    /// Hourly cost rate in USD
    /// </summary>
    public decimal HourlyRate => Instance.HourlyRate;

    /// <summary>
    /// Formatted status display
    /// </summary>
    public string StatusDisplay => Status == InstanceStatus.Running ? "🟢 Running" : Status.ToString();

    /// <summary>
    /// Formatted GPU info display
    /// </summary>
    public string GpuDisplayText => $"{GpuModel} ({GpuMemoryGB}GB)";

    /// <summary>
    /// Formatted memory display
    /// </summary>
    public string MemoryDisplayText => $"{SystemMemoryGB}GB RAM";

    /// <summary>
    /// Formatted location display
    /// </summary>
    public string LocationDisplayText => $"📍 {Location}";

    /// <summary>
    /// Formatted hourly rate
    /// </summary>
    public string HourlyRateDisplay => $"${HourlyRate:F2}/hr";

    /// <summary>
    /// Formatted monthly estimate
    /// </summary>
    public string MonthlyEstimateDisplay => $"~${HourlyRate * 24 * 30:F0}/month";

    /// <summary>
    /// Wraps an instance for display only. Values are read live from the instance on each access,
    /// not copied.
    /// </summary>
    public CompatibleInstanceViewModel(Instance instance)
    {
        // Every display property reads through this reference, so a null instance is rejected up
        // front instead of failing later in a binding.
        Instance = instance ?? throw new ArgumentNullException(nameof(instance));
    }
}
