/*
 * This view model drives the page shown after a deployment starts, and it exposes the page's
 * fields as MCP state. The task-based constructor copies a first snapshot from a
 * StatusTask<Instance> and then follows its PropertyChanged events. Changes to State, Description
 * and ProgressPercentage are mapped onto observable properties, and a Completed state fills the
 * instance details from the task's Result. The instance-based constructor has no task and marks
 * the page finished at once. ContinueAsync detaches from the task before calling
 * NavigateToFlowOrigin and raising ContinueRequested.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.Templates;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Hosting;
using CaldaDex.Services;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Pages;

[McpServerToolType]
public partial class DeploymentSuccessPageViewModel : ViewModelBase, IMcpControllable
{
    private readonly INavigationService? _navigationService;
    private readonly ILogger<DeploymentSuccessPageViewModel>? _logger;
    /// <summary>
    /// This is null only when the instance-based constructor is used, so every handler and
    /// ContinueAsync check it before use.
    /// </summary>
    private readonly StatusTask<Instance>? _deploymentTask;

    public override string PageName => "Deployment Started";
    public override string PageDescription => "Your deployment has started";

    // IMcpControllable implementation
    public string McpAreaId => "page.deployment_success";
    public string McpDescription => "Shows deployment progress and results for server instances";
    public string? McpParentAreaId => "app";

    public string PageTitle => $"{DeploymentType} Deployment Started";

    /// <summary>
    /// Failure is checked before completion. For example, with IsTaskFailed false, IsTaskComplete
    /// true and DeploymentType "Server", the result is "✅ Server Deployment Completed!". The
    /// generated setters do not notify for this computed property, so UpdateTaskState raises its
    /// change by hand.
    /// </summary>
    public string SuccessMessage => IsTaskFailed
        ? $"❌ {DeploymentType} Deployment Failed" 
        : IsTaskComplete ? $"✅ {DeploymentType} Deployment Completed!" : $"🚀 {DeploymentType} Deployment Started!";

    /// <summary>
    /// The deployment type is lower-cased inside the sentence. For example, TemplateName "X" with
    /// type "Server" still running gives "Your X server is now being deployed."
    /// </summary>
    public string DeploymentDetails => IsTaskFailed
        ? $"Your {TemplateName} {DeploymentType.ToLower()} deployment encountered an error."
        : IsTaskComplete 
            ? $"Your {TemplateName} {DeploymentType.ToLower()} has been deployed successfully."
            : $"Your {TemplateName} {DeploymentType.ToLower()} is now being deployed.";

    public string WarningMessage => "Please monitor your deployment as machine setup can vary from moments to much longer. Deployment failure may require you to manually destroy the instance.";

    /// <summary>
    /// [ObservableProperty] generates a public TemplateName property that raises change
    /// notifications, and McpState publishes it under the key "template_name". The fields below
    /// follow the same pattern.
    /// </summary>
    [ObservableProperty]
    [McpState("template_name", "Name of the deployed template")]
    private string _templateName = string.Empty;

    [ObservableProperty]
    private string _templateIcon = string.Empty;

    [ObservableProperty]
    [McpState("instance_id", "ID of the deployed instance")]
    private string _instanceId = string.Empty;

    [ObservableProperty]
    [McpState("provider_name", "Name of the hosting provider")]
    private string _providerName = string.Empty;

    [ObservableProperty]
    [McpState("gpu_model", "GPU model of the deployed instance")]
    private string _gpuModel = string.Empty;

    [ObservableProperty]
    [McpState("hourly_cost", "Hourly cost of the deployed instance in USD")]
    private decimal _hourlyCost;

    [ObservableProperty]
    [McpState("deployment_type", "Type of deployment (Server or ML Model)")]
    private string _deploymentType = "Server";

    [ObservableProperty]
    [McpState("task_status", "Current deployment task status message")]
    private string _taskStatus = "Deploying...";

    [ObservableProperty]
    [McpState("task_progress", "Deployment progress percentage (0-100)")]
    private double _taskProgress;

    [ObservableProperty]
    [McpState("is_task_complete", "Whether the deployment task has completed successfully")]
    private bool _isTaskComplete;

    [ObservableProperty]
    [McpState("is_task_failed", "Whether the deployment task has failed")]
    private bool _isTaskFailed;

    public event EventHandler? ContinueRequested;

    public DeploymentSuccessPageViewModel(
        BrileVoTemplate template, 
        StatusTask<Instance> deploymentTask,
        string deploymentType = "Server",
        INavigationService? navigationService = null,
        ILogger<DeploymentSuccessPageViewModel>? logger = null)
    {
        _navigationService = navigationService;
        _logger = logger;
        _deploymentTask = deploymentTask;

        // Set initial values from template and task
        TemplateName = template.Name;
        TemplateIcon = template.Icon;
        // These placeholders stay in place until the task completes with a non-null Result.
        InstanceId = "Provisioning...";
        ProviderName = "Starting...";
        GpuModel = "Pending...";
        HourlyCost = 0m;
        DeploymentType = deploymentType;
        
        // Initialize task status from task
        TaskStatus = deploymentTask.Description ?? "Starting deployment...";
        TaskProgress = deploymentTask.ProgressPercentage;
        
        // Subscribe to task property changes
        _deploymentTask.PropertyChanged += OnDeploymentTaskPropertyChanged;
        
        _logger?.LogInformation("DeploymentSuccessPageViewModel created with StatusTask for {DeploymentType}: {TemplateName}", deploymentType, template.Name);
    }

    // Legacy constructor for backward compatibility
    public DeploymentSuccessPageViewModel(
        BrileVoTemplate template, 
        Instance deployedInstance,
        string deploymentType = "Server",
        INavigationService? navigationService = null,
        ILogger<DeploymentSuccessPageViewModel>? logger = null)
    {
        _navigationService = navigationService;
        _logger = logger;
        // With no task, the property-change handlers return early and ContinueAsync skips the
        // unsubscribe.
        _deploymentTask = null; // No task for legacy constructor

        // Set properties
        TemplateName = template.Name;
        TemplateIcon = template.Icon;
        InstanceId = deployedInstance.Id;
        ProviderName = deployedInstance.HostingProvider?.ProviderDisplayName ?? "Unknown Provider";
        GpuModel = deployedInstance.GpuModel ?? "Unknown GPU";
        HourlyCost = deployedInstance.HourlyRate;
        DeploymentType = deploymentType;
        
        // For legacy constructor, assume deployment is already complete
        IsTaskComplete = true;
        TaskProgress = 100;
        TaskStatus = "Completed";
        
        _logger?.LogInformation("DeploymentSuccessPageViewModel created for {DeploymentType}: {TemplateName}, Instance: {InstanceId}", deploymentType, template.Name, deployedInstance.Id);
    }

    /// <summary>
    /// Only the task's State, Description and ProgressPercentage changes are handled, and any other
    /// property name is ignored.
    /// </summary>
    private void OnDeploymentTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_deploymentTask == null) return;
        
        switch (e.PropertyName)
        {
            case nameof(StatusTask<Instance>.State):
                UpdateTaskState();
                break;
            case nameof(StatusTask<Instance>.Description):
                TaskStatus = _deploymentTask.Description ?? "Deploying...";
                break;
            case nameof(StatusTask<Instance>.ProgressPercentage):
                TaskProgress = _deploymentTask.ProgressPercentage;
                break;
        }
    }

    /// <summary>
    /// Completed and Failed set both flags, so at most one of them is true afterwards. Running and
    /// Paused change only TaskStatus and leave the flags and progress as they were.
    /// </summary>
    private void UpdateTaskState()
    {
        if (_deploymentTask == null) return;
        
        switch (_deploymentTask.State)
        {
            case StatusTaskState.Completed:
                IsTaskComplete = true;
                IsTaskFailed = false;
                TaskStatus = "Deployment completed!";
                // Progress is forced to 100 whatever percentage the task last reported.
                TaskProgress = 100;
                
                // Update deployment details from the result
                var instance = _deploymentTask.Result;
                // If Result is null, the placeholder values set in the constructor remain, such as
                // "Provisioning..." and "Pending...".
                if (instance != null)
                {
                    InstanceId = instance.Id;
                    ProviderName = instance.HostingProvider?.ProviderDisplayName ?? "Unknown Provider";
                    GpuModel = instance.GpuModel ?? "Unknown GPU";
                    HourlyCost = instance.HourlyRate;
                }
                
                _logger?.LogInformation("Deployment task completed for {TemplateName}, Instance: {InstanceId}", TemplateName, InstanceId);
                // The flags are set before these notifications so that bindings re-reading the
                // computed messages see the new state.
                OnPropertyChanged(nameof(SuccessMessage));
                OnPropertyChanged(nameof(DeploymentDetails));
                break;
                
            case StatusTaskState.Failed:
                IsTaskComplete = false;
                IsTaskFailed = true;
                // The task's Description is used as the failure reason when present, and it is
                // also what gets logged.
                TaskStatus = _deploymentTask.Description ?? "Deployment failed";
                _logger?.LogError("Deployment task failed for {TemplateName}: {Status}", TemplateName, TaskStatus);
                OnPropertyChanged(nameof(SuccessMessage));
                OnPropertyChanged(nameof(DeploymentDetails));
                break;
                
            case StatusTaskState.Running:
                TaskStatus = _deploymentTask.Description ?? "Deploying...";
                break;
                
            case StatusTaskState.Paused:
                TaskStatus = "Deployment paused";
                break;
        }
    }

    /// <summary>
    /// Back navigation stays disabled, so the page can only be left through the Continue command.
    /// </summary>
    public override bool BackEnabled => false; // Don't allow going back to deployment
    
    public override bool HideRefreshButton => true;

    /// <summary>
    /// The CommunityToolkit generator exposes this method as ContinueCommand, and the Description
    /// attribute supplies the text shown to MCP clients.
    /// </summary>
    [RelayCommand]
    [System.ComponentModel.Description("Navigate back to the servers list after deployment")]
    private async Task ContinueAsync()
    {
        try
        {
            _logger?.LogInformation("Continue requested from deployment success page");
            
            // Unsubscribe from task events
            if (_deploymentTask != null)
            {
                // Detaching first stops late task updates from changing this view model after the
                // page is left.
                _deploymentTask.PropertyChanged -= OnDeploymentTaskPropertyChanged;
            }
            
            // Navigate back to the main app/servers list
            _navigationService?.NavigateToFlowOrigin();
            
            // The event is raised after the navigation call, whether or not a navigation service
            // was supplied.
            ContinueRequested?.Invoke(this, EventArgs.Empty);
            
            // The body runs synchronously; awaiting a completed task only keeps the async
            // signature.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Any exception from the steps above is logged here and not rethrown.
            _logger?.LogError(ex, "Failed to continue from deployment success page");
        }
    }
}
