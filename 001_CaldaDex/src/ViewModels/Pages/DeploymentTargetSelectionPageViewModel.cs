using System.ComponentModel;

using Avalonia.Platform.Storage;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using ModelContextProtocol.Server;

using CaldaDex.Models.Hosting;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Hosts;

namespace CaldaDex.ViewModels.Pages;
/// <summary>
/// ViewModel for the deployment target selection page
/// Allows users to choose between deploying to existing instance or creating a new one
/// </summary>
[McpServerToolType]
public partial class DeploymentTargetSelectionPageViewModel : ViewModelBase, IMcpControllable
{
    #region Observable Properties

    /// <summary>
    /// The model being deployed (passed from modality view)
    /// </summary>
    [ObservableProperty]
    [McpState("selected_model_name", "Name of the model being deployed")]
    private MLModelViewModel _selectedModel;

    /// <summary>
    /// Number of compatible instances available for deployment
    /// </summary>
    [ObservableProperty]
    [McpState("compatible_instances_count", "Number of compatible instances available")]
    private int _compatibleInstancesCount;

    /// <summary>
    /// Whether the page is currently loading
    /// </summary>
    [ObservableProperty]
    [McpState("is_loading", "Whether the page is currently loading")]
    private bool _isLoading;

    #endregion

    #region Private Fields

    /// <summary>
    /// Hosting service for instance management
    /// </summary>
    private readonly IHostingService? _hostingService;

    private readonly ILogger<DeploymentTargetSelectionPageViewModel>? _logger;

    #endregion

    #region Events

    /// <summary>
    /// Event raised when user wants to go back
    /// </summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Event raised when user wants to deploy to existing instance
    /// </summary>
    public event EventHandler<MLModelViewModel?>? ExistingInstanceRequested;

    /// <summary>
    /// Event raised when user wants to create new instance
    /// </summary>
    public event EventHandler<MLModelViewModel?>? NewInstanceRequested;

    #endregion

    #region IMcpControllable Implementation

    /// <summary>
    /// MCP area identifier
    /// </summary>
    public string McpAreaId => "page.deployment_target_selection";

    /// <summary>
    /// MCP area description
    /// </summary>
    public string McpDescription => "Choose between deploying to an existing instance or creating a new one";

    /// <summary>
    /// MCP parent area identifier
    /// </summary>
    public string? McpParentAreaId => "app";

    /// <inheritdoc />
    [System.Text.Json.Serialization.JsonIgnore]
    public override string PageName => "Deploy Model";

    /// <inheritdoc />
    [System.Text.Json.Serialization.JsonIgnore]
    public override string PageDescription => "Choose where to deploy your model";

    /// <summary>
    /// Whether there are any compatible instances available
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasCompatibleInstances => CompatibleInstancesCount > 0;

    #endregion

    #region Constructor

    /// <summary>
    /// The load starts from the constructor and is not awaited, so the count may still be zero when
    /// the page is first shown. Exceptions inside the load are caught and logged there.
    /// </summary>
    public DeploymentTargetSelectionPageViewModel(
        MLModelViewModel selectedModel,
        IHostingService? hostingService = null,
        ILogger<DeploymentTargetSelectionPageViewModel>? logger = null)
    {
        _selectedModel = selectedModel;
        _hostingService = hostingService;
        _logger = logger;
        // Starts at zero so HasCompatibleInstances is false until the load below finishes or when
        // no hosting service is given.
        _compatibleInstancesCount = 0;

        // Load compatible instances count
        _ = LoadCompatibleInstancesCountAsync();
    }

    /// <summary>
    /// Loads the count of compatible instances for the selected model
    /// </summary>
    private async Task LoadCompatibleInstancesCountAsync()
    {
        // Without a hosting service the count stays at zero, and the page then reports no
        // compatible instances.
        if (_hostingService == null)
        {
            _logger?.LogDebug("DeploymentService not available, compatible instances count remains 0");
            return;
        }

        try
        {
            IsLoading = true;
            _logger?.LogInformation("Loading compatible instances for model: {ModelName}", SelectedModel.Name);

            // Only running instances count. LLMs need at least 16 GB of memory and 8 GB of GPU
            // memory. Vision models need 6 GB of GPU memory and image generation needs 10 GB.
            // Other categories accept any running instance. For example, a running instance with
            // 32 GB of memory and 6 GB of GPU memory fits a vision model but not an LLM.
            var instances = _hostingService.Instances;
            var compatibleInstances = instances
                .Where(instance => IsInstanceCompatibleWithModel(instance, SelectedModel))
                .ToList();

            // Count is only ever zero or more. Setting it again during a later load raises change
            // notification for the count only.
            CompatibleInstancesCount = compatibleInstances.Count();
            // HasCompatibleInstances is computed from the count and has no generated notification,
            // so bindings to it refresh only through this call.
            OnPropertyChanged(nameof(HasCompatibleInstances));

            _logger?.LogInformation("Found {Count} compatible instances for model {ModelName}",
                CompatibleInstancesCount, SelectedModel.Name);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load compatible instances for model {ModelName}", SelectedModel.Name);
            // On failure the count falls back to zero, so the existing-instance option reads as
            // unavailable and is not left on a partial result.
            CompatibleInstancesCount = 0;
        }
        finally
        {
            // Runs on success and on failure, so the loading flag never stays set after the load
            // ends.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Determines if an instance is compatible with a given model
    /// </summary>
    private static bool IsInstanceCompatibleWithModel(Instance instance, MLModelViewModel model)
    {
        // Basic compatibility check - instance must be running
        if (instance.Status != InstanceStatus.Running)
            return false;

        // Check if instance has sufficient resources for the model category
        return model.Category switch
        {
            ModelCategory.LLM => instance.MemoryGB >= 16 && instance.GpuMemoryGB >= 8,
            ModelCategory.ComputerVision => instance.GpuMemoryGB >= 6,
            ModelCategory.ImageGeneration => instance.GpuMemoryGB >= 10,
            _ => true // Other categories are generally compatible with any running instance
        };
    }

    #endregion

    #region Commands

    /// <summary>
    /// Command to deploy to existing instance
    /// </summary>
    [RelayCommand]
    [Description("Navigate to select an existing compatible instance")]
    private void SelectExistingInstance()
    {
        _logger?.LogInformation("User selected to deploy {ModelName} to existing instance", SelectedModel.Name);
        // The model goes with the event so the handler can carry it on to the next page. With no
        // subscriber the call does nothing.
        ExistingInstanceRequested?.Invoke(this, SelectedModel);
    }

    /// <summary>
    /// Command to deploy to new instance
    /// </summary>
    [RelayCommand]
    [Description("Navigate to create a new instance for deployment")]
    private void SelectNewInstance()
    {
        _logger?.LogInformation("User selected to deploy {ModelName} to new instance", SelectedModel.Name);
        NewInstanceRequested?.Invoke(this, SelectedModel);
    }

    /// <summary>
    /// Command to go back to previous page
    /// </summary>
    [RelayCommand]
    [Description("Navigate back to the previous page")]
    private void Back()
    {
        _logger?.LogInformation("Back button clicked from deployment target selection");
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
