/*
 * Holds the display state for a page that reports on one ML model deployment, and exposes that
 * state to MCP through the McpState-tagged fields. Three constructors fill the fields. Two take a
 * StatusTask<ModelDeployment> and subscribe to its PropertyChanged, so that
 * OnDeploymentTaskPropertyChanged and UpdateTaskState keep the status, the progress and the
 * complete/failed flags current. The third takes an already finished ModelDeployment and starts at
 * 100% with no subscription. The composite-task constructor also watches the task's ChildTasks, so
 * that a completed StatusTask<Instance> child replaces the placeholder instance fields;
 * ContinueAsync detaches from the deployment task, navigates to the flow origin and raises
 * ContinueRequested.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.Library;
using CaldaDex.Models.Tasks;
using CaldaDex.Services;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using ModelContextProtocol.Server;
using CaldaDex.Models.Hosting;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels.Pages;

/// <summary>
/// ViewModel for the ML Model deployment success page
/// </summary>
[McpServerToolType]
public partial class ModelDeploymentSuccessPageViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// Both services are optional, and every use goes through ?. so a null navigation service or
    /// logger turns those steps into no-ops.
    /// </summary>
    private readonly INavigationService? _navigationService;
    private readonly ILogger<ModelDeploymentSuccessPageViewModel>? _logger;
    /// <summary>
    /// Null only when built from a finished ModelDeployment; the handlers check it before reading
    /// State, Description or ProgressPercentage.
    /// </summary>
    private readonly StatusTask<ModelDeployment>? _deploymentTask;

    public override string PageName => "Model Deployment Started";
    public override string PageDescription => "Your model deployment has started";

    public string McpAreaId => "page.model_deployment_success";
    public string McpDescription => "Shows model deployment progress and results";
    public string McpParentAreaId => "app";

    public string PageTitle => "ML Model Deployment Started";
    /// <summary>
    /// Failed is checked before complete, so if both flags were set the failure text would win.
    /// UpdateTaskState always sets the two flags as a pair and raises the change notification for
    /// this property by hand, since a computed property is not observable on its own.
    /// </summary>
    public string SuccessMessage => IsTaskFailed ? "❌ Model Deployment Failed" :
                                     IsTaskComplete ? "✅ Model Deployment Completed!" :
                                     "🚀 Model Deployment Started!";
    /// <summary>
    /// Uses the same precedence as SuccessMessage, then IsNewInstance picks between the GPU wording
    /// and the instance ID wording. For example, while the composite constructor's placeholders
    /// stand, a model named "Foo" gives "Your Foo model is being deployed to a new Pending...
    /// instance."
    /// </summary>
    public string DeploymentDetails => IsTaskFailed ?
        $"Your {ModelName} model deployment encountered an error." :
        IsTaskComplete ?
            $"Your {ModelName} model has been deployed successfully." :
            IsNewInstance ?
                $"Your {ModelName} model is being deployed to a new {GpuModel} instance." :
                $"Your {ModelName} model is being deployed to existing instance {InstanceId}.";

    /// <summary>
    /// Event raised when user wants to continue from success page
    /// </summary>
    public event EventHandler? ContinueRequested;

    /// <summary>
    /// The toolkit generates a public ModelName property that raises PropertyChanged from this
    /// field; each [ObservableProperty] field below follows the same pattern, and the computed
    /// strings above read those generated properties.
    /// </summary>
    [ObservableProperty]
    [McpState("model_name", "Name of the model being deployed")]
    private string _modelName = string.Empty;

    [ObservableProperty]
    [McpState("model_framework", "ML framework of the model")]
    private string _modelFramework = string.Empty;

    [ObservableProperty]
    [McpState("model_size", "Size of the model")]
    private string _modelSize = string.Empty;

    [ObservableProperty]
    [McpState("deployment_id", "ID of the deployment")]
    private string _deploymentId = string.Empty;

    [ObservableProperty]
    [McpState("instance_id", "ID of the target instance")]
    private string _instanceId = string.Empty;

    [ObservableProperty]
    [McpState("provider_name", "Name of the hosting provider")]
    private string _providerName = string.Empty;

    [ObservableProperty]
    [McpState("gpu_model", "GPU model of the instance")]
    private string _gpuModel = string.Empty;

    [ObservableProperty]
    [McpState("hourly_cost", "Hourly cost of the instance in USD")]
    private decimal _hourlyCost;

    [ObservableProperty]
    [McpState("is_new_instance", "Whether this is a newly created instance")]
    private bool _isNewInstance;

    /// <summary>
    /// Every constructor overwrites this starting value; afterwards it is set from the task
    /// Description or from the fixed texts in UpdateTaskState.
    /// </summary>
    [ObservableProperty]
    [McpState("task_status", "Current deployment task status message")]
    private string _taskStatus = "Deploying...";

    /// <summary>
    /// Copied straight from ProgressPercentage and forced to 100 on completion; nothing here clamps
    /// it to the 0-100 range.
    /// </summary>
    [ObservableProperty]
    [McpState("task_progress", "Deployment progress percentage (0-100)")]
    private double _taskProgress;

    [ObservableProperty]
    [McpState("is_task_complete", "Whether the deployment has completed successfully")]
    private bool _isTaskComplete;

    [ObservableProperty]
    [McpState("is_task_failed", "Whether the deployment has failed")]
    private bool _isTaskFailed;

    /// <summary>
    /// Constructor for composite task model deployment (used when instance is provisioned during deployment)
    /// </summary>
    public ModelDeploymentSuccessPageViewModel(
        MLModelViewModel model,
        StatusTask<ModelDeployment> compositeTask,
        INavigationService? navigationService = null,
        ILogger<ModelDeploymentSuccessPageViewModel>? logger = null)
    {
        _navigationService = navigationService;
        _logger = logger;
        _deploymentTask = compositeTask;

        ModelName = model.Name;
        ModelFramework = model.Framework;
        ModelSize = model.Model.SizeDisplay;
        // This placeholder stays until UpdateTaskState reads the result of a completed task.
        DeploymentId = "Starting...";

        // Instance will be provisioned during deployment
        InstanceId = "Provisioning...";
        ProviderName = "Starting...";
        GpuModel = "Pending...";
        HourlyCost = 0;
        // Nothing later in this class changes this flag, so DeploymentDetails keeps its
        // new-instance wording unless the task completes or fails.
        IsNewInstance = true; // Assume new instance until we know otherwise

        // Initialize task status from composite task
        TaskStatus = compositeTask.Description ?? "Starting deployment pipeline...";
        // Seeding from the task's current values covers changes made before the subscription
        // below, because only later changes arrive through events. State is not read here, so a
        // task that is already finished leaves both flags false until its State changes again.
        TaskProgress = compositeTask.ProgressPercentage;

        // Subscribe to composite task property changed for live updates
        _deploymentTask.PropertyChanged += OnDeploymentTaskPropertyChanged;

        // Monitor child tasks for instance provisioning
        compositeTask.ChildTasks.CollectionChanged += OnChildTasksChanged;

        _logger?.LogInformation("ModelDeploymentSuccessPageViewModel created with composite task for model: {ModelName}", model.Name);
    }

    /// <summary>
    /// Constructor that monitors a StatusTask<ModelDeployment> for live task updates
    /// </summary>
    public ModelDeploymentSuccessPageViewModel(
        MLModelViewModel model,
        StatusTask<ModelDeployment> deploymentTask,
        Instance instance,
        bool isNewInstance = false,
        INavigationService? navigationService = null,
        ILogger<ModelDeploymentSuccessPageViewModel>? logger = null)
    {
        _navigationService = navigationService;
        _logger = logger;
        _deploymentTask = deploymentTask;

        ModelName = model.Name;
        ModelFramework = model.Framework;
        ModelSize = model.Model.SizeDisplay;
        DeploymentId = "Deploying...";
        // The instance details are known up front here, so no child-task monitoring is set up and
        // these fields stay fixed.
        InstanceId = instance.Id;
        ProviderName = instance.HostingProvider?.ProviderDisplayName ?? "Unknown Provider";
        GpuModel = instance.GpuModel ?? "Unknown GPU";
        HourlyCost = instance.HourlyRate;
        IsNewInstance = isNewInstance;

        // Initialize task status from StatusTask
        TaskStatus = deploymentTask.Description ?? "Starting deployment...";
        TaskProgress = deploymentTask.ProgressPercentage;

        // Subscribe to deployment task property changed for live updates
        _deploymentTask.PropertyChanged += OnDeploymentTaskPropertyChanged;

        _logger?.LogInformation("ModelDeploymentSuccessPageViewModel created with StatusTask for model: {ModelName}", model.Name);
    }

    /// <summary>
    /// Constructor for completed deployment (legacy - kept for compatibility)
    /// </summary>
    public ModelDeploymentSuccessPageViewModel(
        MLModelViewModel model,
        ModelDeployment deployment,
        Instance instance,
        bool isNewInstance = false,
        INavigationService? navigationService = null,
        ILogger<ModelDeploymentSuccessPageViewModel>? logger = null)
    {
        _navigationService = navigationService;
        _logger = logger;
        // There is no task to watch: the page is shown as finished, and ContinueAsync skips its
        // unsubscribe step.
        _deploymentTask = null;

        ModelName = model.Name;
        ModelFramework = model.Framework;
        ModelSize = model.Model.SizeDisplay;
        DeploymentId = deployment.Id;
        InstanceId = instance.Id;
        ProviderName = instance.HostingProvider?.ProviderDisplayName ?? "Unknown Provider";
        GpuModel = instance.GpuModel ?? "Unknown GPU";
        HourlyCost = instance.HourlyRate;
        IsNewInstance = isNewInstance;
        // Only the complete flag is set, so SuccessMessage and DeploymentDetails show the
        // completed wording from the start.
        IsTaskComplete = true;

        // For completed deployment, show as 100% complete
        TaskProgress = 100;
        TaskStatus = "Completed";
    }

    /// <summary>
    /// The toolkit generates a ContinueCommand from this method for the view to bind to, and the
    /// Description text describes it as a tool.
    /// </summary>
    [RelayCommand]
    [Description("Navigate back to the ML Models page after deployment")]
    private async Task ContinueAsync()
    {
        // Any exception from navigation or from a ContinueRequested handler is logged and
        // swallowed, and the steps after the one that threw are skipped.
        try
        {
            _logger?.LogInformation("Continue requested from model deployment success page");

            // Unsubscribe from task updates if monitoring
            if (_deploymentTask != null)
                _deploymentTask.PropertyChanged -= OnDeploymentTaskPropertyChanged;

            // Navigate back to the ML Models page using flow-based navigation
            _navigationService?.NavigateToFlowOrigin();

            // Raise event for any parent ViewModel to handle
            ContinueRequested?.Invoke(this, EventArgs.Empty);

            // Awaiting an already-completed task means the method finishes synchronously while
            // keeping its async signature.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to continue from model deployment success page");
        }
    }

    /// <summary>
    /// Called when the deployment task property changes
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="e">Property changed event args</param>
    private void OnDeploymentTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Guards the finished-deployment case, where no task exists to read.
        if (_deploymentTask == null)
            return;

        // Only these three property names are mapped; any other change on the task is ignored.
        switch (e.PropertyName)
        {
            // State changes go through UpdateTaskState, which also sets the flags and the fixed
            // status texts.
            case nameof(StatusTask<ModelDeployment>.State):
                UpdateTaskState();
                break;
            case nameof(StatusTask<ModelDeployment>.Description):
                TaskStatus = _deploymentTask.Description ?? "Deploying...";
                break;
            // Progress is copied as reported, with no rounding or range check.
            case nameof(StatusTask<ModelDeployment>.ProgressPercentage):
                TaskProgress = _deploymentTask.ProgressPercentage;
                break;
        }
    }

    /// <summary>
    /// Called when child tasks are added/removed from the composite task
    /// </summary>
    private void OnChildTasksChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added items are handled; removals and resets are not acted on here.
        if (e.NewItems != null)
        {
            foreach (var newItem in e.NewItems)
            {
                // Every StatusTaskBase child is subscribed, whatever its result type, and
                // OnChildTaskPropertyChanged then filters for instance tasks.
                if (newItem is StatusTaskBase statusTask)
                {
                    // Monitor instance provisioning task
                    statusTask.PropertyChanged += OnChildTaskPropertyChanged;
                }
            }
        }
    }

    /// <summary>
    /// Called when a child task property changes
    /// </summary>
    private void OnChildTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State changes matter here, because the result is read once the task reports
        // Completed.
        if (e.PropertyName != nameof(StatusTask<Instance>.State))
            return;

        // Check if this is an instance provisioning task that completed
        if (sender is StatusTask<Instance> instanceTask &&
            instanceTask.State == StatusTaskState.Completed &&
            instanceTask.Result != null)
        {
            // Result is known to be non-null here from the check above.
            var instance = instanceTask.Result;

            // Update UI with actual instance details
            InstanceId = instance.Id;
            // Uses the same fallbacks as the constructors when the provider or the GPU is missing.
            ProviderName = instance.HostingProvider?.ProviderDisplayName ?? "Unknown Provider";
            GpuModel = instance.GpuModel ?? "Unknown GPU";
            HourlyCost = instance.HourlyRate;

            _logger?.LogInformation("Instance provisioned, updated details: {InstanceId}", instance.Id);

            // Notify that DeploymentDetails computed property needs updating
            OnPropertyChanged(nameof(DeploymentDetails));
        }
    }

    /// <summary>
    /// Updates UI based on current task state
    /// </summary>
    private void UpdateTaskState()
    {
        // Reached only through OnDeploymentTaskPropertyChanged, which already checks for null;
        // this repeats that guard.
        if (_deploymentTask == null)
            return;

        switch (_deploymentTask.State)
        {
            // Progress is pinned to 100 whatever value was last reported, and both computed
            // strings are notified because their inputs changed.
            case StatusTaskState.Completed:
                IsTaskComplete = true;
                IsTaskFailed = false;
                TaskStatus = "Deployment completed!";
                TaskProgress = 100;

                // Update deployment ID if result is available
                if (_deploymentTask.Result != null)
                {
                    // If Result is null, DeploymentId keeps its placeholder, for example
                    // "Starting..." from the composite constructor.
                    DeploymentId = _deploymentTask.Result.Id;
                }

                _logger?.LogInformation("Deployment task completed for {ModelName}, Deployment: {DeploymentId}",
                    ModelName, DeploymentId);

                OnPropertyChanged(nameof(SuccessMessage));
                OnPropertyChanged(nameof(DeploymentDetails));
                break;

            // Progress is left at its last value, so a failure at 40% still shows 40.
            case StatusTaskState.Failed:
                IsTaskComplete = false;
                IsTaskFailed = true;
                // The task's description becomes the failure text, with a generic fallback when it
                // is null.
                TaskStatus = _deploymentTask.Description ?? "Deployment failed";
                _logger?.LogError("Deployment task failed for {ModelName}: {Status}", ModelName, TaskStatus);
                OnPropertyChanged(nameof(SuccessMessage));
                OnPropertyChanged(nameof(DeploymentDetails));
                break;

            // Running and Paused change only the status text and leave the flags and computed
            // strings untouched; any other state leaves everything as it is.
            case StatusTaskState.Running:
                TaskStatus = _deploymentTask.Description ?? "Deploying...";
                break;

            case StatusTaskState.Paused:
                TaskStatus = "Deployment paused";
                break;
        }
    }
}
