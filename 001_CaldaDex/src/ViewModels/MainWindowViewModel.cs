/*
 * Drives the main window. It builds the sidebar navigation tree from the feature toggles on the
 * settings view model. When a leaf item is picked, it gets that page's view model from the service
 * provider and hands it to the navigation service, whose events flow back into CurrentPage, Title,
 * ShowBackButton and HideRefreshButton. It also shows the status service's tasks as popup windows,
 * keyed by task Id, which can be collapsed into the MinimizedTasks status bar collection and
 * expanded again. A pause gate lets a running AI step sequence wait in WaitIfPausedAsync until the
 * user resumes or the banner is hidden, and network type changes on the settings view model become
 * change notifications for a set of computed indicator properties.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CaldaDex.Models.Tasks;
using CaldaDex.Services;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Status;
using CaldaDex.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CaldaDex.ViewModels;

/// <summary>
/// Main window view model
/// </summary>
[McpServerToolType]
public partial class MainWindowViewModel : ViewModelBase, IMcpControllable
{
    /// <summary>
    /// Optional; every log call goes through ?. so a missing logger only drops log output.
    /// </summary>
    private readonly ILogger<MainWindowViewModel>? _logger;
    /// <summary>
    /// Source of every page view model and of the settings view model; pages are requested from it
    /// again on each navigation rather than held in fields here.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Its events are the only path by which CurrentPage, Title, ShowBackButton and
    /// HideRefreshButton change in this class.
    /// </summary>
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Supplies the task created and closed events that drive the popup and status bar handling,
    /// and receives the status text shown while navigating or refreshing.
    /// </summary>
    private readonly IStatusService _statusService;

    // IMcpControllable implementation
    public string McpAreaId => "app";
    public string McpDescription => "Main application window - navigation and global actions";
    public string? McpParentAreaId => null; // Top-level area

    // Settings view model reference for network type changes
    private SettingsViewModel? _settingsViewModel;

    /// <summary>
    /// Current page being displayed
    /// </summary>
    [ObservableProperty]
    private ViewModelBase? _currentPage;

    /// <summary>
    /// Whether the application is currently loading
    /// </summary>
    [ObservableProperty]
    [McpState("is_loading", "Whether the application is currently loading")]
    private bool _isLoading;

    /// <summary>
    /// Current status message
    /// </summary>
    [ObservableProperty]
    [McpState("status_message", "Current status message displayed to user")]
    private string? _statusMessage;

    /// <summary>
    /// Window title
    /// </summary>
    [ObservableProperty]
    [McpState("title", "Current window title")]
    private string _title = "BrileVo Desktop Manager";

    /// <summary>
    /// Network connection status
    /// </summary>
    [ObservableProperty]
    [McpState("network_status", "Current network connection status")]
    private string _networkStatus = "Disconnected";

    /// <summary>
    /// Whether back button should be shown
    /// </summary>
    [ObservableProperty]
    private bool _showBackButton;

    /// <summary>
    /// Whether refresh button should be hidden
    /// </summary>
    [ObservableProperty]
    private bool _hideRefreshButton;

    /// <summary>
    /// Whether the navigation sidebar is visible
    /// </summary>
    [ObservableProperty]
    private bool _isNavSidebarVisible = true;

    /// <summary>
    /// Whether only one feature is enabled (hides parent level navigation)
    /// </summary>
    [ObservableProperty]
    private bool _isSingleFeatureMode;

    /// <summary>
    /// Currently selected navigation item
    /// </summary>
    [ObservableProperty]
    private NavigationItem? _selectedNavigationItem;

    /// <summary>
    /// Navigation menu items
    /// </summary>
    public ObservableCollection<NavigationItem> NavigationItems { get; }

    /// <summary>
    /// Active popup windows for tasks
    /// </summary>
    private readonly Dictionary<string, StatusPopupWindow> _activePopups = new();

    /// <summary>
    /// Minimized tasks mini status windows
    /// </summary>
    private readonly Dictionary<string, StatusMiniWindowViewModel> _minimizedTasks = new();

    /// <summary>
    /// Collection of minimized tasks for status bar display
    /// </summary>
    public ObservableCollection<StatusMiniWindowViewModel> MinimizedTasks { get; } = new();

    // AI Sequence Progress Banner
    [ObservableProperty]
    private bool _isAiSequenceActive;

    [ObservableProperty]
    private bool _isAiSequencePaused;

    [ObservableProperty]
    private string _aiSequenceDescription = "";

    [ObservableProperty]
    private string _aiSequenceStepInfo = "";

    /// <summary>
    /// Non-null only while a WaitIfPausedAsync caller is suspended; ToggleAiSequencePause and
    /// HideAiSequence complete it and null it together, so a later wait always starts from a fresh
    /// source.
    /// </summary>
    private TaskCompletionSource<bool>? _pauseCompletionSource;

    /// <summary>
    /// Fills the banner text without touching the pause state; for example ("Deploy model", 2, 5)
    /// gives step info "Step 2 of 5". No range check is made, so the counts are shown exactly as
    /// passed.
    /// </summary>
    public void ShowAiSequenceStep(string description, int currentStep, int totalSteps)
    {
        AiSequenceDescription = description;
        AiSequenceStepInfo = $"Step {currentStep} of {totalSteps}";
        IsAiSequenceActive = true;
    }

    /// <summary>
    /// Resets the banner and releases any sequence suspended in WaitIfPausedAsync, so hiding the
    /// banner while paused lets the waiter continue instead of waiting forever.
    /// </summary>
    public void HideAiSequence()
    {
        IsAiSequenceActive = false;
        IsAiSequencePaused = false;
        AiSequenceDescription = "";
        AiSequenceStepInfo = "";
        // TrySetResult rather than SetResult, so a source that has already completed does not
        // throw.
        _pauseCompletionSource?.TrySetResult(true);
        _pauseCompletionSource = null;
    }

    /// <summary>
    /// Returns at once unless the pause flag is set; otherwise the caller stays suspended until
    /// ToggleAiSequencePause turns the flag off or HideAiSequence runs. The flag is read only on
    /// entry, so a pause takes effect at the sequence's next call, not in the middle of a step.
    /// </summary>
    public async Task WaitIfPausedAsync()
    {
        if (!IsAiSequencePaused) return;

        _pauseCompletionSource = new TaskCompletionSource<bool>();
        await _pauseCompletionSource.Task;
    }

    /// <summary>
    /// Generated as ToggleAiSequencePauseCommand. Turning pause on only sets the flag; turning it
    /// off completes the pending source so a suspended WaitIfPausedAsync resumes.
    /// </summary>
    [RelayCommand]
    private void ToggleAiSequencePause()
    {
        IsAiSequencePaused = !IsAiSequencePaused;
        if (!IsAiSequencePaused)
        {
            _pauseCompletionSource?.TrySetResult(true);
            _pauseCompletionSource = null;
        }
    }

    /// <summary>
    /// The order matters here. Navigation and task events are subscribed first, and tasks that
    /// already exist are replayed. A default tree is then built, its Services leaf is selected and
    /// the initial page is shown. Only after that is the settings view model resolved and its
    /// toggles used to rebuild the tree. Null service arguments throw ArgumentNullException; the
    /// logger may be omitted.
    /// </summary>
    public MainWindowViewModel(IServiceProvider serviceProvider, INavigationService navigationService, IStatusService statusService, ILogger<MainWindowViewModel>? logger = null)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
        _statusService = statusService ?? throw new ArgumentNullException(nameof(statusService));
        _logger = logger;

        // Subscribe to navigation events
        _navigationService.CurrentPageChanged += OnNavigationCurrentPageChanged;
        _navigationService.TitleChanged += OnNavigationTitleChanged;
        _navigationService.CanGoBackChanged += OnNavigationCanGoBackChanged;
        _navigationService.HideRefreshChanged += OnHideRefreshButtonChanged;

        // Subscribe to task events
        _statusService.TaskCreated += OnTaskCreated;
        _statusService.TaskClosed += OnTaskClosed;

        // Initialize any existing tasks
        foreach (var existingTask in _statusService.ActiveTasks)
        {
            // Replays tasks that existed before this view model so they get popups too; the status
            // service itself is passed as the sender.
            OnTaskCreated(_statusService, existingTask);
        }

        // Initialize navigation items
        NavigationItems = new ObservableCollection<NavigationItem>
        {
            new NavigationItem("Marketplace", "\uF290", "Browse and purchase API access",
                new ObservableCollection<NavigationItem>
                {
                    new NavigationItem("Services", "\uF002", PageType.MarketplaceBrowse, "Browse and import available services", true),
                    new NavigationItem("Your Access", "\uF084", PageType.YourAccess, "Your purchased API subscriptions", true)
                }),
            new NavigationItem("Your Services", "\uF1E6", "Deploy and monetize your services",
                new ObservableCollection<NavigationItem>
                {
                    new NavigationItem("ML Models", "\uF544", PageType.MLModels, "Deploy and manage ML models", true),
                    new NavigationItem("Content Management", "\uF1C0", PageType.MLModels, "Manage and monetize content services", false),
                    new NavigationItem("Media", "\uF03D", PageType.MLModels, "Video, audio, and image processing services", false),
                    new NavigationItem("Infrastructure", "\uF233", PageType.MLModels, "Backend and infrastructure services", false)
                }),
            new NavigationItem("Infrastructure", "\uF233", "Manage your infrastructure",
                new ObservableCollection<NavigationItem>
                {
                    new NavigationItem("Instances", "\uF233", PageType.Servers, "Your Vast.ai instances", true),
                    new NavigationItem("Volumes", "\uF1C0", PageType.Servers, "Data volumes", false),
                    new NavigationItem("Clusters", "\uF0C0", PageType.Clusters, "Instance clusters and scaling", true)
                }),
            new NavigationItem("Wallet", "\uF53A", PageType.Wallet, "Accounts, balances and transfers", true),
            new NavigationItem("Settings", "\uF013", PageType.Settings, "Application configuration", true)
        };

        // Select first navigation item
        var marketplaceParent = NavigationItems[0];
        // Expands the Marketplace parent so its first child, Services, is visible as the selected
        // item.
        marketplaceParent.IsExpanded = true;
        var firstTopLevel = marketplaceParent.Children[0]; // Services
        // Assigning SelectedNavigationItem calls OnSelectedNavigationItemChanged, whose
        // NavigateToPageAsync call stops at its already-selected check, so the page is shown by
        // the explicit NavigateToMainPage call below.
        SelectedNavigationItem = firstTopLevel;
        firstTopLevel.IsSelected = true;

        // Set the initial page
        var initialPage = _serviceProvider.GetRequiredService<MarketplaceBrowseViewModel>();
        // Shows the marketplace browse page directly under the Services title, so the window has
        // content before the toggle-driven rebuild runs.
        _navigationService.NavigateToMainPage(initialPage, "BrileVo Desktop Manager - Services");

        // Wire up network type changes from Settings
        _settingsViewModel = _serviceProvider.GetRequiredService<SettingsViewModel>();
        // Network changes can arrive through this event or through a CurrentNetworkType property
        // change below; both paths end in RefreshNetworkIndicator.
        _settingsViewModel.NetworkTypeChanged += OnNetworkTypeChanged;
        _settingsViewModel.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.CurrentNetworkType))
            {
                RefreshNetworkIndicator();
            }
        };

        // Initialize network indicator
        RefreshNetworkIndicator();

        // Subscribe to feature toggle changes to rebuild navigation
        _settingsViewModel.FeatureToggleChanged += (s, e) => RebuildNavigationItems();

        // Build navigation based on feature toggles
        RebuildNavigationItems();
    }

    /// <summary>
    /// Rebuilds navigation items based on feature toggle settings
    /// </summary>
    private void RebuildNavigationItems()
    {
        // Remember current selection name to restore after rebuild
        var currentSelectionName = SelectedNavigationItem?.Name;

        // Rebuilds the tree from scratch on every feature toggle change. The collection is
        // emptied, then each section is re-created as new items when its toggle is not false, so a
        // missing settings view model leaves all sections present. Because all items are new after
        // this point, the previous selection is matched by name, not by instance.
        NavigationItems.Clear();

        // Marketplace section
        if (_settingsViewModel?.EnableMarketplace != false)
        {
            NavigationItems.Add(new NavigationItem("Marketplace", "\uF290", "Browse and purchase API access",
                    new ObservableCollection<NavigationItem>
                    {
                        new NavigationItem("Services", "\uF002", PageType.MarketplaceBrowse, "Browse and import available services", true),
                        new NavigationItem("Your Access", "\uF084", PageType.YourAccess, "Your purchased API subscriptions", true)
                    }));
        }

        // Your Services section
        if (_settingsViewModel?.EnableYourServices != false)
        {
            // Only ML Models is enabled here. The other three leaves also point at
            // PageType.MLModels but are created disabled, so NavigateToPageAsync ignores clicks on
            // them.
            NavigationItems.Add(new NavigationItem("Your Services", "\uF1E6", "Deploy and monetize your services",
                    new ObservableCollection<NavigationItem>
                    {
                        new NavigationItem("ML Models", "\uF544", PageType.MLModels, "Deploy and manage ML models", true),
                        new NavigationItem("Content Management", "\uF1C0", PageType.MLModels, "Manage and monetize content services", false),
                        new NavigationItem("Media", "\uF03D", PageType.MLModels, "Video, audio, and image processing services", false),
                        new NavigationItem("Infrastructure", "\uF233", PageType.MLModels, "Backend and infrastructure services", false)
                    }));
        }

        // Infrastructure section
        if (_settingsViewModel?.EnableInfrastructure != false)
        {
            // Volumes is created disabled, while Instances and Clusters open the servers and
            // clusters pages. This parent's name equals a leaf under Your Services, which affects
            // what FindNavigationItem returns.
            NavigationItems.Add(new NavigationItem("Infrastructure", "\uF233", "Manage your infrastructure",
                    new ObservableCollection<NavigationItem>
                    {
                        new NavigationItem("Instances", "\uF233", PageType.Servers, "Your Vast.ai instances", true),
                        new NavigationItem("Volumes", "\uF1C0", PageType.Servers, "Data volumes", false),
                        new NavigationItem("Clusters", "\uF0C0", PageType.Clusters, "Instance clusters and scaling", true)
                    }));
        }

        // Wallet (top-level, always visible if enabled)
        if (_settingsViewModel?.EnableWallet != false)
        {
            // Wallet is a leaf at the top level, so selecting it navigates at once instead of
            // toggling expansion.
            NavigationItems.Add(new NavigationItem("Wallet", "\uF53A", PageType.Wallet, "Accounts, balances and transfers", true));
        }

        // Settings (always visible)
        NavigationItems.Add(new NavigationItem("Settings", "\uF013", PageType.Settings, "Application configuration", true));

        // Determine single feature mode
        var visibleCategoryCount = NavigationItems.Count(n => n.Name != "Settings");

        // Counts every top-level entry except Settings. With only Wallet enabled the count is 1,
        // so the sidebar is hidden and single feature mode is on. With two or more sections the
        // sidebar shows, and with none enabled the count is 0 and both flags are false.
        IsNavSidebarVisible = visibleCategoryCount > 1;
        IsSingleFeatureMode = visibleCategoryCount == 1;

        // Restore selection or pick first available
        NavigationItem? restoreItem = null;
        // The name was captured before Clear; on the rebuild run from the constructor it is
        // "Services".
        if (currentSelectionName != null)
        {
            // The search is case-insensitive and may return a parent, in which case
            // NavigateToPageAsync only toggles its expansion.
            restoreItem = FindNavigationItem(currentSelectionName);
        }

        // Reached when nothing was selected or the selected item's section was just turned off;
        // falls back to the first non-Settings entry.
        if (restoreItem == null)
        {
            // Select first available leaf item
            var firstItem = NavigationItems.FirstOrDefault(n => n.Name != "Settings");
            if (firstItem != null)
            {
                // For a parent, its first child is chosen and the parent expanded so the chosen
                // leaf is visible; for Wallet the top-level item itself is used.
                if (firstItem.IsParent && firstItem.Children?.Count > 0)
                {
                    firstItem.IsExpanded = true;
                    restoreItem = firstItem.Children[0];
                }
                else
                {
                    restoreItem = firstItem;
                }
            }
            else
            {
                // Only Settings is left when every toggle is off, so it becomes the target.
                restoreItem = NavigationItems.FirstOrDefault();
            }
        }

        if (restoreItem != null)
        {
            // Not awaited; failures inside are caught and reported through the status service by
            // NavigateToPageAsync itself.
            NavigateToPageAsync(restoreItem);
        }
    }

    /// <summary>
    /// Called by the generated SelectedNavigationItem setter after the field is updated. When
    /// NavigateToPageAsync assigns the property itself, this re-entry returns at its
    /// already-selected check, so no loop forms.
    /// </summary>
    partial void OnSelectedNavigationItemChanged(NavigationItem? value)
    {
        System.Console.WriteLine($"SELECTION CHANGED: {value?.Name ?? "NULL"}");
        if (value != null)
        {
            System.Console.WriteLine($"CALLING NAVIGATE TO: {value.Name}");
            NavigateToPageAsync(value);
        }
    }

    /// <summary>
    /// Settings is added unconditionally by RebuildNavigationItems, so this finds it whenever the
    /// tree has been built.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToSettingsAsync()
    {
        var settingsItem = NavigationItems.FirstOrDefault(n => n.Name == "Settings");
        if (settingsItem != null)
        {
            await NavigateToPageAsync(settingsItem);
        }
    }

    /// <summary>
    /// Goes to the first non-Settings section rather than a fixed page. For a parent it expands it
    /// and opens the first child; for Wallet it opens Wallet directly. With Marketplace off and
    /// Your Services on, for example, Home opens ML Models.
    /// </summary>
    [RelayCommand]
    private async Task NavigateHomeAsync()
    {
        // Navigate to Marketplace Browse first section
        var marketplaceItem = NavigationItems.FirstOrDefault(n => n.Name != "Settings");
        if (marketplaceItem != null && marketplaceItem.IsParent && marketplaceItem.Children?.Count > 0)
        {
            marketplaceItem.IsExpanded = true;
            await NavigateToPageAsync(marketplaceItem.Children[0]);
        }
        else if (marketplaceItem != null)
        {
            await NavigateToPageAsync(marketplaceItem);
        }
    }

    /// <summary>
    /// Core navigation, generated as NavigateToPageCommand. Parents only toggle expansion, and
    /// disabled items, items without a page type and the current selection are ignored. Otherwise
    /// it deselects the old item, resolves the page view model and hands it to the navigation
    /// service. It then marks the new item and clears the loading status.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToPageAsync(NavigationItem navigationItem)
    {
        // AGGRESSIVE DEBUG: Should show in console
        System.Console.WriteLine($"NAVIGATE METHOD CALLED: {navigationItem.Name}");

        // Every failure, including an unknown page type from the switch, lands in the catch and
        // becomes an error status rather than reaching the caller.
        try
        {
            if (navigationItem.IsParent)
            {
                // Toggle expansion state for parent items
                navigationItem.IsExpanded = !navigationItem.IsExpanded;
                // Returns without touching the selection, so the current page stays displayed.
                return; // Don't navigate to the parent itself
            }

            if (!navigationItem.IsEnabled)
            {
                return; // Don't handle clicks on disabled items
            }

            if (!navigationItem.PageType.HasValue)
            {
                return;
            }

            // Don't navigate if already selected
            if (navigationItem == SelectedNavigationItem)
            {
                // This check is also what ends the re-entrant call from
                // OnSelectedNavigationItemChanged after the selection is assigned further down.
                System.Console.WriteLine("SKIPPING - ALREADY SELECTED");
                return;
            }

            _logger?.LogDebug("Navigating to {PageType}", navigationItem.PageType);

            // Set loading state
            _statusService.SetStatus($"Loading {navigationItem.Name}...", StatusType.Info);

            // Clear previous selection
            if (SelectedNavigationItem != null)
            {
                // Runs before the new page is resolved; SelectedNavigationItem still refers to the
                // old item until the end of a successful run.
                SelectedNavigationItem.IsSelected = false;

                // Deactivate WalletViewModel when leaving Wallet page
                if (SelectedNavigationItem.PageType == PageType.Wallet)
                {
                    // Leaving the Wallet page calls OnViewDeactivated on the wallet view model;
                    // the matching OnViewActivated call comes after navigating to Wallet.
                    var walletVm = _serviceProvider.GetRequiredService<WalletViewModel>();
                    walletVm.OnViewDeactivated();
                }
            }

            // Create and navigate to new page
            var newPage = navigationItem.PageType.Value switch
            {
                PageType.Wallet => _serviceProvider.GetRequiredService<WalletViewModel>() as ViewModelBase,
                PageType.Servers => _serviceProvider.GetRequiredService<ServersViewModel>(),
                PageType.MLModels => CreateMLModelsPage(),
                PageType.Services => _serviceProvider.GetRequiredService<ServicesViewModel>(),
                PageType.MarketplaceBrowse => _serviceProvider.GetRequiredService<MarketplaceBrowseViewModel>(),
                PageType.YourAccess => _serviceProvider.GetRequiredService<YourAccessViewModel>(),
                PageType.Settings => _serviceProvider.GetRequiredService<SettingsViewModel>(),
                PageType.Clusters => _serviceProvider.GetRequiredService<ClustersViewModel>(),
                _ => throw new ArgumentException($"Unknown page type: {navigationItem.PageType}")
            };

            // DEBUG: Console output that should definitely show
            System.Console.WriteLine($"NAVIGATION DEBUG: Switching to {navigationItem.PageType}, Created: {newPage.GetType().Name}");

            // In the resolution switch above, MLModels goes through CreateMLModelsPage, each other
            // known type is requested from the service provider, and an unmapped value throws. The
            // title is the fixed prefix, " - " and the item name.
            _navigationService.NavigateToMainPage(newPage, $"BrileVo Desktop Manager - {navigationItem.Name}");

            // Activate WalletViewModel when navigating to Wallet page
            if (navigationItem.PageType == PageType.Wallet && newPage is WalletViewModel walletViewModel)
            {
                // Activation comes after NavigateToMainPage, so the wallet page is already current
                // when it activates.
                walletViewModel.OnViewActivated();
            }

            // Update selection
            SelectedNavigationItem = navigationItem;
            // The selection is recorded only after navigation has succeeded; the setter's change
            // hook re-enters this method and returns early.
            navigationItem.IsSelected = true;

            // Clear status
            _statusService.ClearStatus();

            _logger?.LogDebug("Navigation to {PageType} completed", navigationItem.PageType);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to navigate to {PageType}", navigationItem.PageType);
            // Replaces the Loading status with an error; the caller sees no exception.
            _statusService.SetStatus($"Failed to load {navigationItem.Name}", StatusType.Error);
        }
    }

    /// <summary>
    /// Generated as RefreshCurrentPageCommand. Pages that do not implement IRefreshable are skipped
    /// with no status change.
    /// </summary>
    [RelayCommand]
    private async Task RefreshCurrentPageAsync()
    {
        try
        {
            if (CurrentPage is IRefreshable refreshable)
            {
                _statusService.SetStatus("Refreshing...", StatusType.Info);
                await refreshable.RefreshAsync();
                // The success status appears only after RefreshAsync completes; a throw jumps to
                // the error status instead.
                _statusService.SetStatus("Refreshed successfully", StatusType.Success);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to refresh current page");
            _statusService.SetStatus("Refresh failed", StatusType.Error);
        }
    }

    /// <summary>
    /// Opens the help dialog modally over the main window when a classic desktop lifetime with a
    /// main window exists, and otherwise as a free-standing window. Failures are logged only and
    /// show no status.
    /// </summary>
    [RelayCommand]
    private async Task OpenPublicPreviewHelpAsync()
    {
        try
        {
            var dialog = new Views.Dialogs.PublicPreviewHelpDialog();

            // Show as dialog if we have an owner window, otherwise show modeless
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow is not null)
            {
                await dialog.ShowDialog(desktop.MainWindow);
            }
            else
            {
                dialog.Show();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open Public Preview help dialog");
        }
    }

    /// <summary>
    /// When the navigation service has no history, falls back to the first tree entry. If that
    /// entry is a parent, NavigateToPageAsync only toggles its expansion and the page stays as it
    /// is.
    /// </summary>
    [RelayCommand]
    [Description("Navigate back to previous page")]
    private async Task BackAsync()
    {
        try
        {
            _logger?.LogDebug("Back navigation requested");
            if (!_navigationService.GoBack())
            {
                // If can't go back, navigate to default page
                var defaultItem = NavigationItems.FirstOrDefault();
                if (defaultItem != null)
                {
                    await NavigateToPageAsync(defaultItem);
                }
            }

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to handle back navigation");
            _statusService.SetStatus("Navigation failed", StatusType.Error);
        }
    }

    /// <summary>
    /// Exposed as an MCP tool that maps loose page names to tree items. Input is lowercased and
    /// trimmed, so " Your Access " becomes "your access" and resolves the Your Access leaf.
    /// "marketplace" and "infrastructure" go to the Services and Instances leaves, not to their
    /// parents.
    /// </summary>
    [McpTool("navigate_to_page_by_name", "Navigate to a specific page by name", false)]
    [Description("Navigate to a specific page by name")]
    public async Task NavigateToPageByNameAsync([McpParam("Page name: Services, YourAccess, Marketplace, MLModels, Instances, Clusters, Wallet, or Settings")] string pageName)
    {
        // A null name stays null and falls to the default arm, which leads to the unknown-page
        // path.
        var normalizedName = pageName?.ToLowerInvariant().Trim();
        var targetItem = normalizedName switch
        {
            "marketplace" or "services" => FindNavigationItem("Services"),
            "youraccess" or "your access" or "subscriptions" or "access" => FindNavigationItem("Your Access"),
            "mlmodels" or "ml models" or "models" => FindNavigationItem("ML Models"),
            "instances" or "servers" or "infrastructure" => FindNavigationItem("Instances"),
            "clusters" or "cluster" => FindNavigationItem("Clusters"),
            "wallet" => NavigationItems.FirstOrDefault(n => n.Name == "Wallet"),
            "settings" => NavigationItems.FirstOrDefault(n => n.Name == "Settings"),
            _ => null
        };

        // A null target means the name is unrecognized or its section is toggled off and absent
        // from the tree; both end in a warning status plus an exception for the tool caller.
        if (targetItem != null)
        {
            // A failure inside NavigateToPageAsync is reported as a status and not rethrown, so
            // the tool call still completes normally.
            await NavigateToPageAsync(targetItem);
            return;
        }

        _statusService.SetStatus($"Unknown page: {pageName}", StatusType.Warning);
        throw new InvalidOperationException($"Page '{pageName}' is not available. It may be disabled in Settings (Marketplace, Your Services, Infrastructure, or Wallet toggles), or the name is unrecognized. Recognized names: Services, YourAccess, Marketplace, MLModels, Instances, Clusters, Wallet, Settings.");
    }

    /// <summary>
    /// Searches one level deep, case-insensitively. It tests each top-level item's own name before
    /// its children, in tree order. With Your Services enabled, "Infrastructure" therefore matches
    /// the disabled leaf under Your Services before the Infrastructure section itself.
    /// </summary>
    private NavigationItem? FindNavigationItem(string name)
    {
        foreach (var item in NavigationItems)
        {
            if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return item;

            // Check children
            if (item.Children != null)
            {
                var child = item.Children.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (child != null)
                    return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Logs, then Environment.Exit terminates the process directly with code 0 rather than closing
    /// windows through the application lifetime.
    /// </summary>
    [RelayCommand]
    private async Task ExitApplicationAsync()
    {
        _logger?.LogInformation("Application exit requested");
        Environment.Exit(0);
    }

    /// <summary>
    /// Update network status
    /// </summary>
    public void UpdateNetworkStatus(bool isConnected, string? networkName = null)
    {
        // (true, "Testnet") gives "Connected (Testnet)", (true, null) gives "Connected", and false
        // gives "Disconnected" whatever name is passed.
        NetworkStatus = isConnected
            ? $"Connected{(networkName != null ? $" ({networkName})" : "")}"
            : "Disconnected";
    }

    /// <summary>
    /// Acts only when the current application is App with Services set; otherwise nothing happens.
    /// Errors are logged only.
    /// </summary>
    [RelayCommand]
    [Description("Toggle the agent chat overlay window open or closed")]
    private void ToggleAgentChat()
    {
        try
        {
            if (Avalonia.Application.Current is App app && app.Services != null)
            {
                app.ToggleAgentChatWindow();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to toggle agent chat window");
        }
    }

    /// <summary>
    /// Get current network type from Settings
    /// </summary>
    private CaldaDex.Models.Account.NetworkType GetCurrentNetworkType()
    {
        // Falls back to Testnet when the settings view model is absent. The indicator properties
        // below compute from this on every read and store nothing, so bindings see a change only
        // when RefreshNetworkIndicator raises notifications; an unlisted enum value gives each
        // property's default arm.
        return _settingsViewModel?.CurrentNetworkType ?? CaldaDex.Models.Account.NetworkType.Testnet;
    }

    /// <summary>
    /// Xano network indicator properties - Background color
    /// </summary>
    public string NetworkIndicatorBackground => GetCurrentNetworkType() switch
    {
        CaldaDex.Models.Account.NetworkType.Testnet => "#FED7D7",
        CaldaDex.Models.Account.NetworkType.Mainnet => "#C6F6D5",
        CaldaDex.Models.Account.NetworkType.Local => "#BEE3F8",
        _ => "#F7FAFC"
    };

    /// <summary>
    /// Xano network indicator properties - BorderBrush color
    /// </summary>
    public string NetworkIndicatorBorderBrush => GetCurrentNetworkType() switch
    {
        CaldaDex.Models.Account.NetworkType.Testnet => "#E53E3E",
        CaldaDex.Models.Account.NetworkType.Mainnet => "#38A169",
        CaldaDex.Models.Account.NetworkType.Local => "#3182CE",
        _ => "#CBD5E0"
    };

    /// <summary>
    /// Xano network indicator properties - Text/Icon foreground color
    /// </summary>
    public string NetworkIndicatorForeground => GetCurrentNetworkType() switch
    {
        CaldaDex.Models.Account.NetworkType.Testnet => "#C53030",
        CaldaDex.Models.Account.NetworkType.Mainnet => "#2F855A",
        CaldaDex.Models.Account.NetworkType.Local => "#2A69AC",
        _ => "#4A5568"
    };

    /// <summary>
    /// Xano network indicator properties - icon glyph
    /// </summary>
    public string NetworkIndicatorIcon => GetCurrentNetworkType() switch
    {
        CaldaDex.Models.Account.NetworkType.Testnet => "\uF0C3",
        CaldaDex.Models.Account.NetworkType.Mainnet => "\uF058",
        CaldaDex.Models.Account.NetworkType.Local => "\uF015",
        _ => "\uF059"
    };

    /// <summary>
    /// Network indicator text (MCP-accessible)
    /// </summary>
    [McpState("current_network", "Current Stellar network (Testnet, Mainnet, or Local)")]
    public string CurrentNetworkName => GetCurrentNetworkType() switch
    {
        CaldaDex.Models.Account.NetworkType.Testnet => "Testnet",
        CaldaDex.Models.Account.NetworkType.Mainnet => "Mainnet",
        CaldaDex.Models.Account.NetworkType.Local => "Local",
        _ => "Unknown"
    };

    /// <summary>
    /// Network warning message
    /// </summary>
    public string NetworkWarningText => GetCurrentNetworkType() switch
    {
        CaldaDex.Models.Account.NetworkType.Testnet => "Test mode - earnings not real money, data subject to periodic deletion",
        CaldaDex.Models.Account.NetworkType.Mainnet => "Live network - real transactions and fees apply",
        CaldaDex.Models.Account.NetworkType.Local => "Local development network",
        _ => "Network status unknown"
    };

    /// <summary>
    /// Refresh network indicator properties
    /// </summary>
    public void RefreshNetworkIndicator()
    {
        // Raises a change for all six computed network properties, since none of them notifies on
        // its own.
        OnPropertyChanged(nameof(NetworkIndicatorBackground));
        OnPropertyChanged(nameof(NetworkIndicatorBorderBrush));
        OnPropertyChanged(nameof(NetworkIndicatorForeground));
        OnPropertyChanged(nameof(NetworkIndicatorIcon));
        OnPropertyChanged(nameof(CurrentNetworkName));
        OnPropertyChanged(nameof(NetworkWarningText));
    }

    /// <summary>
    /// Handle network type change from Settings
    /// </summary>
    private void OnNetworkTypeChanged(object? sender, CaldaDex.Models.Account.NetworkType newNetworkType)
    {
        // Logs, then refreshes; the PropertyChanged handler wired in the constructor may refresh
        // the same properties again, which only repeats the notifications.
        _logger?.LogInformation("Network type changed to {NetworkType}", newNetworkType);

        // Refresh all network indicator properties
        RefreshNetworkIndicator();
    }

    /// <summary>
    /// Create ML Models page
    /// </summary>
    private ViewModelBase CreateMLModelsPage()
    {
        // Resolved from the service provider like the other pages; this is the single place the
        // switch in NavigateToPageAsync uses for PageType.MLModels.
        return _serviceProvider.GetRequiredService<MLModelsViewModel>();
    }

    #region Navigation Service Event Handlers

    private void OnNavigationCurrentPageChanged(object? sender, ViewModelBase page)
    {
        // CurrentPage is set only here, so a page appears when the navigation service raises
        // CurrentPageChanged, not when NavigateToPageAsync resolves it.
        CurrentPage = page;
    }

    private void OnNavigationTitleChanged(object? sender, string title)
    {
        Title = title;
    }

    private void OnNavigationCanGoBackChanged(object? sender, bool canGoBack)
    {
        ShowBackButton = canGoBack;
    }

    private void OnHideRefreshButtonChanged(object? sender, bool hideRefresh)
    {
        HideRefreshButton = hideRefresh;
    }

    #endregion

    #region Task Event Handlers

    /// <summary>
    /// Posts to the UI thread, where the windows are created and shown, so the event may be raised
    /// from any thread. Main tasks get a hidden popup plus an entry in MinimizedTasks, while
    /// sub-tasks show their popup right away. The popup is stored by task Id, replacing any earlier
    /// entry for the same Id.
    /// </summary>
    private void OnTaskCreated(object? sender, StatusTaskBase task)
    {
        Dispatcher.UIThread.Post(async void () =>
        {
            // Create and show popup window for the task
            var popupViewModel = new StatusPopupViewModel(task);
            var popup = new StatusPopupWindow(popupViewModel);

            // Position popup relative to main window
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var mainWindow = desktop.MainWindow;
                if (mainWindow != null)
                {
                    // Positioned before it is shown, so a sub-task popup appears next to the main
                    // window.
                    popup.PositionNearWindow(mainWindow);
                }
            }

            // Main tasks start collapsed (hidden on status bar), sub-tasks show immediately as an expanded popup
            if (task.IsMainTask)
            {
                popup.Hide();
            }
            else
            {
                popup.Show();
            }

            _activePopups[task.Id] = popup;

            // Handle popup closed event
            popup.Closed += (s, e) =>
            {
                // Closing a popup by any route clears its task's entry in both maps and in
                // MinimizedTasks, keeping the three collections in step.
                _activePopups.Remove(task.Id);
                if (_minimizedTasks.TryGetValue(task.Id, out var existingMiniVM))
                {
                    MinimizedTasks.Remove(existingMiniVM);
                    _minimizedTasks.Remove(task.Id);
                }
            };

            // Handle minimize requests
            popupViewModel.MinimizeRequested += () => MinimizeToStatusBar(task, popup);

            // Main tasks start collapsed in the status bar by default
            if (task.IsMainTask)
            {
                // The popup was already hidden above; MinimizeToStatusBar hides it again and adds
                // the status bar entry in a later UI-thread pass.
                MinimizeToStatusBar(task, popup);
            }
        });
    }

    /// <summary>
    /// Closes the popup and removes any status bar entry. The Closed handler from OnTaskCreated
    /// does the same removals, and repeating them does nothing harmful because removing a missing
    /// key or item has no effect.
    /// </summary>
    private void OnTaskClosed(object? sender, StatusTaskBase task)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Close popup if it exists
            if (_activePopups.TryGetValue(task.Id, out var popup))
            {
                popup.Close();
                _activePopups.Remove(task.Id);
            }

            // Remove from minimized tasks if it exists
            if (_minimizedTasks.TryGetValue(task.Id, out var minimizedVM))
            {
                MinimizedTasks.Remove(minimizedVM);
                _minimizedTasks.Remove(task.Id);
            }
        });
    }

    /// <summary>
    /// Always hides the popup but adds a status bar entry only once per task Id, so repeated
    /// minimize requests do not duplicate it. The entry's expand request brings back this same
    /// popup window.
    /// </summary>
    private void MinimizeToStatusBar(StatusTaskBase task, StatusPopupWindow popup)
    {
        Dispatcher.UIThread.Post(() =>
        {
            popup.Hide();

            // Create and add to minimized tasks
            if (!_minimizedTasks.ContainsKey(task.Id))
            {
                var miniVM = new StatusMiniWindowViewModel(task);
                miniVM.ExpandRequested += (s, e) => ExpandFromStatusBar(task, popup, miniVM);

                _minimizedTasks[task.Id] = miniVM;
                MinimizedTasks.Add(miniVM);
            }
        });
    }

    /// <summary>
    /// Reverses MinimizeToStatusBar: it drops the status bar entry and marks the popup view model
    /// expanded. It then positions the popup against the main window's current place and shows it.
    /// </summary>
    private void ExpandFromStatusBar(StatusTaskBase task, StatusPopupWindow popup, StatusMiniWindowViewModel miniVM)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Remove from minimized tasks
            MinimizedTasks.Remove(miniVM);
            _minimizedTasks.Remove(task.Id);

            // Expand the popup
            if (popup.DataContext is StatusPopupViewModel popupVM)
            {
                popupVM.IsExpanded = true;
            }

            // Position and show popup
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var mainWindow = desktop.MainWindow;
                if (mainWindow != null)
                {
                    popup.PositionNearWindow(mainWindow);
                }
            }

            popup.Show();
        });
    }

    #endregion
}
