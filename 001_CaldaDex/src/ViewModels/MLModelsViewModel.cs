/*
 * Backs the ML Models page and drives the model deployment wizard. The constructor subscribes to
 * library and hosting events and starts a refresh. Each event then posts a rebuild of the filtered
 * library list or of the per-instance deployment groups onto the UI thread. The wizard moves from
 * page to page through the navigation service, each page's events opening the next. A new-instance
 * deployment runs under one composite StatusTask: the instance is provisioned first, then the
 * model is deployed. Dispose removes the service subscriptions, so it must be called before the
 * services outlive the page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CaldaDex.Models.Account;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Library;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels.Pages;
using CaldaDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels;

/// <summary>
/// The ML Models page: summary cards, the library list with its filters, and the active
/// deployments grouped by instance. It opens the model dialogs and runs the deployment wizard
/// (target -> existing instance, or template -> offer -> new instance -> success page).
/// </summary>
[McpServerToolType]
public partial class MLModelsViewModel : ViewModelBase, IMcpControllable, IRefreshable, IDisposable
{
    /// <summary>
    /// Registered as the flow origin's title when the wizard or an instance configuration starts,
    /// so navigation can come back to this page.
    /// </summary>
    private const string PageTitle = "BrileVo Desktop Manager - ML Models";

    private readonly IHostingService _hostingService;
    private readonly ILibraryService _libraryService;
    private readonly INavigationService _navigationService;
    private readonly IBrileVoTemplateService _templateService;
    private readonly IWalletService _walletService;
    private readonly IStatusService _statusService;
    private readonly ISecureStorage _secureStorage;
    private readonly ILogger<MLModelsViewModel>? _logger;

    /// <summary>
    /// Every DeployedModelViewModel made by the last rebuild, kept so their handlers can be
    /// detached and they can be disposed before the next rebuild.
    /// </summary>
    private readonly List<DeployedModelViewModel> _deployedModels = new();

    #region Summary

    /// <summary>
    /// Counts only deployments whose instance is still in the hosting service's list, as filtered
    /// in RebuildDeploymentGroups.
    /// </summary>
    [ObservableProperty]
    [McpState("deployed_models_count", "Number of models deployed on instances")]
    private int _deployedModelsCount;

    /// <summary>
    /// Reads "3 running", or "3 running, 1 deploying" once anything is still deploying.
    /// </summary>
    [ObservableProperty]
    private string _deploymentSummaryDetail = string.Empty;

    [ObservableProperty]
    [McpState("library_models_count", "Number of models in the library")]
    private int _libraryModelsCount;

    /// <summary>
    /// Summed once per instance group, not per deployment: two models on one instance at 0.50 an
    /// hour give 0.50.
    /// </summary>
    [ObservableProperty]
    [McpState("active_deployment_cost", "Hourly cost in USD of the instances running deployments")]
    private decimal _activeDeploymentCost;

    #endregion

    #region Library list

    [ObservableProperty]
    private bool _isAvailableModelsExpanded = true;

    [ObservableProperty]
    private bool _isDeployedModelsExpanded = true;

    /// <summary>
    /// Applied only when RebuildAvailableModels runs, which the SearchModels command, the category
    /// and framework setters and library changes trigger.
    /// </summary>
    [ObservableProperty]
    [McpState("search_query", "Text the library list is filtered by")]
    [McpEditable("search_query", "Filter library models by name or description")]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Includes All, which RebuildAvailableModels treats as no category filter.
    /// </summary>
    public IReadOnlyList<ModelCategory> Categories { get; } = Enum.GetValues<ModelCategory>();

    [ObservableProperty]
    private ModelCategory _selectedCategory = ModelCategory.All;

    /// <summary>
    /// Matched by enum name against MLModelViewModel.Framework. For example, HuggingFace also shows
    /// vLLM and ComfyUI models, because Framework yields that name for every serving framework
    /// outside the explicitly mapped ones.
    /// </summary>
    public IReadOnlyList<ModelFramework> Frameworks { get; } = Enum.GetValues<ModelFramework>();

    [ObservableProperty]
    private ModelFramework _selectedFramework = ModelFramework.All;

    [McpState("available_models", "Library models shown after the filters")]
    public ObservableCollection<MLModelViewModel> AvailableModels { get; } = new();

    [McpState("deployment_groups", "Active deployments grouped by instance")]
    public ObservableCollection<InstanceDeploymentGroupViewModel> DeploymentGroups { get; } = new();

    #endregion

    #region Page / MCP

    public override string PageName => "ML Models";
    public override string PageDescription => "Your model library and deployments";

    public string McpAreaId => "ml_models";
    public string McpDescription => "Manage the ML model library and deploy models to instances";
    public string? McpParentAreaId => "app";

    #endregion

    /// <summary>
    /// Null services throw at once, while the logger may be absent. The events are subscribed
    /// before the first refresh starts, so changes raised by that refresh are not missed.
    /// </summary>
    public MLModelsViewModel(
        IHostingService hostingService,
        ILibraryService libraryService,
        INavigationService navigationService,
        IBrileVoTemplateService templateService,
        IWalletService walletService,
        IStatusService statusService,
        ISecureStorage secureStorage,
        ILogger<MLModelsViewModel>? logger = null)
    {
        _hostingService = hostingService ?? throw new ArgumentNullException(nameof(hostingService));
        _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _statusService = statusService ?? throw new ArgumentNullException(nameof(statusService));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _logger = logger;

        _libraryService.ModelsChanged += OnLibraryModelsChanged;
        _libraryService.DeploymentsChanged += OnDeploymentsChanged;
        _hostingService.InstancesChanged += OnInstancesChanged;

        // Not awaited; RefreshAsync catches refresh failures itself and reports them through the
        // status bar.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Refreshes the deployable models, then the deployed models, one after the other. A failure in
    /// either is logged and shown as an error, but both lists are still rebuilt from whatever the
    /// library holds.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            await _libraryService.RefreshDeployableModelsAsync(CancellationToken.None);
            await _libraryService.RefreshDeployedModelsAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh the ML Models page");
            _statusService.SetStatus("Failed to refresh models", StatusType.Error);
        }

        // The library raises its change events only when something changed; rebuild anyway so
        // the page reflects the refresh.
        Dispatcher.UIThread.Post(() =>
        {
            // Posted so the bound ObservableCollections change on the UI thread even when the
            // refresh finished elsewhere.
            RebuildAvailableModels();
            RebuildDeploymentGroups();
        });
    }

    #region Library list

    private void OnLibraryModelsChanged(object? sender, EventArgs e)
    {
        // Library events may arrive on a background thread; posting keeps the collection changes
        // on the UI thread.
        Dispatcher.UIThread.Post(RebuildAvailableModels);
    }

    /// <summary>
    /// Runs synchronously because the setter is reached from a binding on the UI thread.
    /// </summary>
    partial void OnSelectedCategoryChanged(ModelCategory value) => RebuildAvailableModels();

    partial void OnSelectedFrameworkChanged(ModelFramework value) => RebuildAvailableModels();

    [RelayCommand]
    [Description("Filter the library list by the search text")]
    private void SearchModels() => RebuildAvailableModels();

    /// <summary>
    /// LibraryModelsCount counts the whole library, not only the filtered rows. The query is
    /// trimmed first, with null treated as empty, and an empty query lets every model through. For
    /// example, " lora " becomes "lora" and matches the name "SDXL-LoRA" or any description
    /// containing it, ignoring case. The rows are sorted by DisplayName, so an unnamed model sorts
    /// as "Unnamed Model".
    /// </summary>
    private void RebuildAvailableModels()
    {
        var models = _libraryService.Library.Models;
        LibraryModelsCount = models.Count;

        var query = SearchQuery?.Trim() ?? string.Empty;
        var shown = models
            .Select(m => new MLModelViewModel(m))
            .Where(vm => query.Length == 0
                         || vm.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || vm.Description.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Where(vm => SelectedCategory == ModelCategory.All || vm.Category == SelectedCategory)
            .Where(vm => SelectedFramework == ModelFramework.All || vm.Framework == SelectedFramework.ToString())
            .OrderBy(vm => vm.DisplayName, StringComparer.OrdinalIgnoreCase);

        // The list is rebuilt from fresh view models each time rather than patched in place.
        AvailableModels.Clear();
        foreach (var vm in shown)
        {
            AvailableModels.Add(vm);
        }
    }

    [RelayCommand]
    [McpTool("import_model", "Open the dialog to add a model from a local folder, Hugging Face or Civitai", NavigatesTo = "dialog.import_model")]
    [Description("Open the dialog to add a model to the library")]
    private async Task ImportModelAsync()
    {
        // Without a classic desktop main window, for example under a headless lifetime, the
        // command does nothing.
        var owner = GetMainWindow();
        if (owner == null)
            return;

        try
        {
            // The dialog's result is not used here.
            await new ImportModelDialog().ShowDialog<bool?>(owner);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Import model dialog failed");
            _statusService.SetStatus($"Failed to add model: {ex.Message}", StatusType.Error);
        }
    }

    [RelayCommand]
    [Description("Edit a library model's name, description and serving framework")]
    private async Task EditModelAsync(MLModelViewModel? model)
    {
        var owner = GetMainWindow();
        if (model == null || owner == null)
            return;

        var dialog = new EditModelDialog(model.Model);
        // Anything but an explicit true, such as Cancel or closing the window, leaves the model
        // untouched.
        if (await dialog.ShowDialog<bool?>(owner) != true)
            return;

        try
        {
            // The edits are written onto the existing MLModel object, which is then handed to
            // AddModelToLibraryAsync to be stored.
            model.Model.Name = dialog.ModelName;
            model.Model.Description = dialog.ModelDescription;
            model.Model.ServingFramework = dialog.SelectedFramework;
            await _libraryService.AddModelToLibraryAsync(model.Model);
            _statusService.SetStatus($"Saved {model.Model.Name}", StatusType.Success, autoReset: true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save model {ModelId}", model.Model.Id);
            _statusService.SetStatus($"Failed to save model: {ex.Message}", StatusType.Error);
        }
    }

    [RelayCommand]
    [Description("Remove a model from the library after confirmation")]
    private async Task RemoveModelAsync(MLModelViewModel? model)
    {
        var owner = GetMainWindow();
        if (model == null || owner == null)
            return;

        // The mode chooses the dialog's wording and whether file deletion is offered. Remote
        // models are one mode. A local folder inside the provider's base path is a copy, and any
        // other folder, or a model with no provider, is a reference.
        var libraryFolder = model.Model.ModelFileProvider?.GetModelBasePath();
        var mode = model.Model.IsRemote
            ? RemoveModelMode.Remote
            : libraryFolder != null && IsInFolder(model.Model.FolderPath, libraryFolder)
                ? RemoveModelMode.LocalCopy
                : RemoveModelMode.LocalReference;

        var dialog = new ConfirmRemoveModelDialog(
            model.DisplayName,
            mode,
            model.Model.IsRemote ? string.Empty : model.Model.FolderPath,
            model.Model.IsRemote ? string.Empty : model.Model.SizeDisplay);
        if (await dialog.ShowDialog<bool?>(owner) != true)
            return;

        // Files are deleted only for a local copy, and only when the user ticked AlsoDeleteFiles
        // in the dialog.
        var removed = await _libraryService.RemoveModelFromLibraryAsync(
            model.Model, deleteFiles: mode == RemoveModelMode.LocalCopy && dialog.AlsoDeleteFiles);
        if (removed)
            _statusService.SetStatus($"Removed {model.DisplayName} from the library", StatusType.Success, autoReset: true);
        else
            _statusService.SetStatus($"Failed to remove {model.DisplayName}", StatusType.Error);
    }

    /// <summary>
    /// Works from the path of the model folder relative to the library folder. With folder /lib,
    /// the path /lib/m1 gives "m1", which is inside. The path /other/m gives "../other/m", which is
    /// outside. A rooted result means a different drive, and "." means the library folder itself,
    /// which also does not count as inside.
    /// </summary>
    private static bool IsInFolder(string path, string folder)
    {
        var relative = Path.GetRelativePath(folder, path);
        return !relative.StartsWith("..") && !Path.IsPathRooted(relative) && relative != ".";
    }

    #endregion

    #region Deployment wizard

    [RelayCommand]
    [Description("Start deploying a library model to an existing or a new instance")]
    private void DeployModel(MLModelViewModel? model)
    {
        if (model == null)
            return;

        // Recorded before the first wizard page so the flow can later return here.
        _navigationService.SetFlowOrigin(this, PageTitle);

        var page = new DeploymentTargetSelectionPageViewModel(model, _hostingService, GetLogger<DeploymentTargetSelectionPageViewModel>());
        page.BackRequested += OnWizardBackRequested;
        // The page may hand back its own model; a null one falls back to the model the wizard
        // started with.
        page.ExistingInstanceRequested += (_, m) => NavigateToInstanceSelection(m ?? model);
        // Discarded because NavigateToTemplateSelectionAsync catches and reports its own errors.
        page.NewInstanceRequested += (_, m) => _ = NavigateToTemplateSelectionAsync(m ?? model);

        _navigationService.NavigateTo(page, "BrileVo Desktop Manager - Deploy Model");
    }

    /// <summary>
    /// Shared by every wizard page: Back pops one page off the navigation stack.
    /// </summary>
    private void OnWizardBackRequested(object? sender, EventArgs e)
    {
        _navigationService.GoBack();
    }

    private void NavigateToInstanceSelection(MLModelViewModel model)
    {
        var page = new ModelDeploymentPageViewModel(model, _hostingService, _libraryService, _templateService,
            _secureStorage, GetLogger<ModelDeploymentPageViewModel>());
        page.BackRequested += OnWizardBackRequested;
        page.ExistingInstanceSelected += (_, instance) => DeployToExistingInstance(model, instance.Instance);
        page.CreateNewInstanceRequested += (_, m) => _ = NavigateToTemplateSelectionAsync(m);

        _navigationService.NavigateTo(page, "BrileVo Desktop Manager - Select Instance");
    }

    private void DeployToExistingInstance(MLModelViewModel model, Instance instance)
    {
        // DeployModelAsync hands back its StatusTask without the page waiting for it. The task is
        // tracked for the status bar and passed to the success page, which follows its progress.
        var task = _libraryService.DeployModelAsync(model.Model, instance);
        _statusService.Track(task);

        var page = new ModelDeploymentSuccessPageViewModel(model, task, instance, isNewInstance: false,
            _navigationService, GetLogger<ModelDeploymentSuccessPageViewModel>());
        _navigationService.NavigateTo(page, "BrileVo Desktop Manager - Model Deployment Started");
    }

    private async Task NavigateToTemplateSelectionAsync(MLModelViewModel model)
    {
        try
        {
            // The template list is narrowed to the current network, with Testnet used when no
            // settings or no network is stored.
            var appSettings = await _secureStorage.RetrieveAppSettingsAsync();
            var currentNetwork = appSettings?.CurrentNetworkType ?? NetworkType.Testnet;

            // Only templates of the current network that can serve this model.
            var constraint = new BrileVoTemplateFilterConstraint(
                t => t.NetworkType == currentNetwork && model.IsCompatibleWith(t),
                $"Templates for {model.DisplayName}");

            var page = new TemplateSelectionPageViewModel(_templateService, GetLogger<TemplateSelectionPageViewModel>(),
                "Machine Learning", constraint);
            page.BackRequested += OnWizardBackRequested;
            page.ContinueRequested += (_, template) => NavigateToOfferSelection(model, template);

            _navigationService.NavigateTo(page, "BrileVo Desktop Manager - Select Template");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to show template selection");
            _statusService.SetStatus("Failed to show template selection", StatusType.Error);
        }
    }

    private void NavigateToOfferSelection(MLModelViewModel model, BrileVoTemplate template)
    {
        var page = new OfferSelectionPageViewModel(template, _hostingService, _walletService,
            GetService<IAppSettingsService>(), GetLogger<OfferSelectionPageViewModel>(), true);
        page.BackRequested += OnWizardBackRequested;
        // The chosen template comes from the event arguments, not from the earlier
        // template-selection step.
        page.DeployRequested += (_, args) => DeployToNewInstance(model, args.template, args.offer, args.machineAccount);

        _navigationService.NavigateTo(page, "BrileVo Desktop Manager - Select Server Offer");
    }

    /// <summary>
    /// One task for the whole job: the instance provisioning runs as its child, then the model
    /// deployment as a second child once the instance exists.
    /// </summary>
    private void DeployToNewInstance(MLModelViewModel model, BrileVoTemplate template, OfferViewModel offer, AccountInfo machineAccount)
    {
        // The composite task is started and tracked before any work runs, so the success page can
        // show progress immediately.
        var compositeTask = new StatusTask<ModelDeployment>($"Deploy {model.Name} to a new instance");
        compositeTask.Start($"Provisioning a {template.Name} instance...");
        _statusService.Track(compositeTask);

        var page = new ModelDeploymentSuccessPageViewModel(model, compositeTask, _navigationService,
            GetLogger<ModelDeploymentSuccessPageViewModel>());
        _navigationService.NavigateTo(page, "BrileVo Desktop Manager - Model Deployment Started");

        // Not awaited; every failure inside ends up in compositeTask.Fail instead of being thrown
        // here.
        _ = RunNewInstanceDeploymentAsync(compositeTask, model, template, offer, machineAccount);
    }

    private async Task RunNewInstanceDeploymentAsync(StatusTask<ModelDeployment> compositeTask, MLModelViewModel model,
        BrileVoTemplate template, OfferViewModel offer, AccountInfo machineAccount)
    {
        try
        {
            // A missing original offer throws inside the try, so the composite task fails with
            // that message.
            var originalOffer = offer.OriginalOffer ?? throw new InvalidOperationException("OfferViewModel missing OriginalOffer");

            StatusTask<Instance> instanceTask;
            // The using scope covers only the call that creates the task, so that task becomes a
            // child of compositeTask; the await happens outside the scope.
            using (TaskContext.SetCurrent(compositeTask))
            {
                instanceTask = _hostingService.DeployBrileVoTemplateAsync(template, originalOffer, machineAccount);
            }
            // The instance must exist before the model can be deployed to it.
            var instance = await instanceTask;

            compositeTask.AddMessage($"Instance {instance.Name} is up, deploying {model.Name}...");
            StatusTask<ModelDeployment> deployTask;
            using (TaskContext.SetCurrent(compositeTask))
            {
                deployTask = _libraryService.DeployModelAsync(model.Model, instance);
            }
            var deployment = await deployTask;

            compositeTask.Complete(deployment, $"{model.Name} deployed to {instance.Name}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Deploying {ModelName} to a new instance failed", model.Name);
            // A failure in either step, provisioning or deployment, fails the whole composite
            // task.
            compositeTask.Fail(ex, $"Deployment failed: {ex.Message}");
        }
    }

    #endregion

    #region Deployments

    private void OnDeploymentsChanged(object? sender, ILibraryService.DeploymentsChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(RebuildDeploymentGroups);
    }

    /// <summary>
    /// For a new or changed instance, the deployed-model refresh runs without being awaited, and
    /// whatever it finds comes back through DeploymentsChanged. The rebuild is posted in every
    /// case, so a removed instance drops out immediately, because the rebuild keeps only
    /// deployments on known instances.
    /// </summary>
    private void OnInstancesChanged(object? sender, InstancesChangedEventArgs e)
    {
        // A new or changed instance may hold deployments; a removed one takes its group with it.
        if (e.ChangeType != InstanceChangeType.Removed)
            _ = _libraryService.RefreshDeployedModelsAsync();

        Dispatcher.UIThread.Post(RebuildDeploymentGroups);
    }

    private void RebuildDeploymentGroups()
    {
        // Handlers are detached and the old view models disposed before the collections are
        // cleared, so discarded rows cannot raise configure or remove requests.
        foreach (var deployed in _deployedModels)
        {
            deployed.ConfigureRequested -= OnConfigureRequested;
            deployed.RemoveRequested -= OnRemoveDeploymentRequested;
            deployed.Dispose();
        }
        _deployedModels.Clear();
        foreach (var group in DeploymentGroups)
        {
            group.Dispose();
        }
        DeploymentGroups.Clear();

        var instances = _hostingService.Instances;
        // Deployments whose location Id matches no current instance are skipped, so the list, the
        // counts and the cost cover only known instances.
        var deployments = _libraryService.Library.Deployments
            .Where(d => instances.Any(i => i.Id == d.DeploymentLocation.Id))
            .ToList();

        foreach (var byInstance in deployments.GroupBy(d => d.DeploymentLocation.Id))
        {
            // Each group takes its instance from the first deployment in it; all deployments in a
            // group share that location Id.
            var group = new InstanceDeploymentGroupViewModel(byInstance.First().DeploymentLocation);
            foreach (var deployment in byInstance)
            {
                var deployed = new DeployedModelViewModel(deployment);
                deployed.ConfigureRequested += OnConfigureRequested;
                deployed.RemoveRequested += OnRemoveDeploymentRequested;
                _deployedModels.Add(deployed);
                group.Deployments.Add(deployed);
            }
            DeploymentGroups.Add(group);
        }

        DeployedModelsCount = deployments.Count;
        var running = deployments.Count(d => d.Status == ModelDeploymentStatus.Running);
        var deploying = deployments.Count(d => d.Status == ModelDeploymentStatus.Deploying);
        DeploymentSummaryDetail = deploying > 0 ? $"{running} running, {deploying} deploying" : $"{running} running";
        // For example, two groups at 0.40 and 1.10 an hour give 1.50.
        ActiveDeploymentCost = DeploymentGroups.Sum(g => g.Instance.HourlyRate);
    }

    /// <summary>
    /// Pricing and service level live in the instance's service configuration.
    /// </summary>
    private void OnConfigureRequested(object? sender, ModelDeployment deployment)
    {
        // Configuration opens on the instance hosting the deployment, since that instance holds
        // its settings.
        var instance = deployment.DeploymentLocation;
        var page = new ServiceConfigurationViewModel("INFRASTRUCTURE", "Infrastructure", null, instance,
            _secureStorage, _hostingService, _statusService, GetLogger<ServiceConfigurationViewModel>());

        _navigationService.SetFlowOrigin(this, PageTitle);
        _navigationService.NavigateTo(page, $"Configure {instance.Name}");
    }

    /// <summary>
    /// Declared async void because it is an event handler. The try keeps dialog and removal
    /// exceptions from escaping, so they become an error status instead.
    /// </summary>
    private async void OnRemoveDeploymentRequested(object? sender, ModelDeployment deployment)
    {
        var owner = GetMainWindow();
        if (owner == null)
            return;

        try
        {
            var dialog = new ConfirmRemoveDeploymentDialog(deployment.Model.Name, deployment.DeploymentLocation.Name);
            if (await dialog.ShowDialog<bool?>(owner) != true)
                return;

            // A busy status is shown while the removal runs, and is replaced by the outcome
            // afterwards.
            _statusService.SetStatus($"Removing {deployment.Model.Name} from {deployment.DeploymentLocation.Name}...", StatusType.Info, isBusy: true);
            var removed = await _libraryService.RemoveDeploymentAsync(deployment);
            if (removed)
                _statusService.SetStatus($"Removed {deployment.Model.Name}", StatusType.Success, autoReset: true);
            else
                _statusService.SetStatus($"Failed to remove {deployment.Model.Name}", StatusType.Error);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to remove deployment {DeploymentId}", deployment.Id);
            _statusService.SetStatus($"Failed to remove deployment: {ex.Message}", StatusType.Error);
        }
    }

    #endregion

    /// <summary>
    /// Null when the app does not run with a classic desktop lifetime; every dialog command then
    /// returns early.
    /// </summary>
    private static Window? GetMainWindow()
    {
        return (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    private static T? GetService<T>() where T : class
    {
        // Null when the current application is not App or when the service is not registered; the
        // wizard pages receive that null as it is.
        return (Avalonia.Application.Current as App)?.Services?.GetService<T>();
    }

    private static ILogger<T>? GetLogger<T>() => GetService<ILogger<T>>();

    /// <summary>
    /// Unsubscribes from the three service events and disposes the deployment rows and groups from
    /// the last rebuild.
    /// </summary>
    public void Dispose()
    {
        _libraryService.ModelsChanged -= OnLibraryModelsChanged;
        _libraryService.DeploymentsChanged -= OnDeploymentsChanged;
        _hostingService.InstancesChanged -= OnInstancesChanged;

        foreach (var deployed in _deployedModels)
        {
            deployed.Dispose();
        }
        foreach (var group in DeploymentGroups)
        {
            group.Dispose();
        }
    }
}
