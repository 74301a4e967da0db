/*
 * Runs the unlock sequence at startup. When no app settings exist in secure storage, or the check
 * fails, it shows the first-run setup wizard; otherwise it shows a password prompt. Either dialog
 * is a window on the UI thread whose Closing event completes a TaskCompletionSource. Only after
 * success does it hand the password to the master password service, load settings, apply the
 * theme, prepare the local models directory and default models, restore saved background tasks
 * into the status service, and start loading the marketplace catalogue. Failures in those later
 * steps are logged without failing startup, while dialog failures make initialization return
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CaldaDex.ViewModels.Dialogs;
using CaldaDex.Views.Dialogs;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Library;
using CaldaDex.Services.Status;
using CaldaDex.Models.Tasks;

namespace CaldaDex.Services;

public class StartupService : IStartupService
{
    private readonly ILogger<StartupService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISecureStorage _secureStorage;
    private readonly ILibraryService _libraryService;
    /// <summary>
    /// Injected as the concrete LocalModelFileProvider and kept through its interface.
    /// </summary>
    private readonly IModelFileProvider _modelFileProvider;
    private readonly IMasterPasswordService _masterPasswordService;
    private readonly IAppSettingsService _appSettingsService;
    private readonly IThemeService _themeService;
    private readonly IStatusService _statusService;
    private readonly CaldaDex.Services.Marketplace.IMarketplaceService _marketplaceService;
    public StartupService(
        ILogger<StartupService> logger,
        IServiceProvider serviceProvider,
        ISecureStorage secureStorage,
        ILibraryService libraryService,
        LocalModelFileProvider modelFileProvider,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        IThemeService themeService,
        IStatusService statusService,
        CaldaDex.Services.Marketplace.IMarketplaceService marketplaceService)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _secureStorage = secureStorage;
        _libraryService = libraryService;
        _modelFileProvider = modelFileProvider;
        _masterPasswordService = masterPasswordService;
        _appSettingsService = appSettingsService;
        _themeService = themeService;
        _statusService = statusService;
        _marketplaceService = marketplaceService;
    }

    /// <summary>
    /// Returns true only when the wizard or the prompt succeeded; any exception escaping either
    /// path is logged and reported as false.
    /// </summary>
    public async Task<bool> InitializeApplicationAsync()
    {
        try
        {
            _logger.LogInformation("Starting application initialization");

            // Check if this is the first time running the application
            var isFirstTime = await IsFirstTimeRunAsync();
            
            if (isFirstTime)
            {
                _logger.LogInformation("First time run detected, showing setup wizard");
                return await ShowSetupWizardAsync();
            }
            else
            {
                _logger.LogInformation("Returning user detected, showing password prompt");
                return await ShowPasswordPromptAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize application");
            return false;
        }
    }

    private async Task<bool> IsFirstTimeRunAsync()
    {
        try
        {
            // The existence of saved app settings is the only sign used to tell a returning user
            // from a first run.
            var settingsExist = await _secureStorage.AppSettingsExistAsync();

            return !settingsExist;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error checking first-time run status, assuming first time");
            // An unreadable check sends the user to the setup wizard rather than the password
            // prompt.
            return true;
        }
    }

    private async Task<bool> ShowSetupWizardAsync()
    {
        try
        {
            // The dialog windows are created and shown on the UI thread, and the bool produced by
            // the async lambda becomes this method's result.
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var wizardViewModel = _serviceProvider.GetRequiredService<InitialSetupWizardViewModel>();
                var wizard = new InitialSetupWizard(wizardViewModel);

                // Completed from the Closing handler, so the await below resumes only once the
                // window is closing.
                var tcs = new TaskCompletionSource<bool>();
                
                wizard.Closing += async (sender, e) =>
                {
                    // A wizard whose data context is not the expected view model counts as not
                    // completed.
                    if (wizard.DataContext is InitialSetupWizardViewModel vm)
                    {
                        try
                        {
                            // Set the master password on the service using the password entered in the wizard
                            _masterPasswordService.SetMasterPassword(vm.MasterPassword);
                            
                            // The password is set before settings are read back, so the retrieval
                            // uses the password just entered. The result is true only if the
                            // stored settings mark setup as complete, and false when none are
                            // returned.
                            var appSettings = await _secureStorage.RetrieveAppSettingsAsync();
                            // TrySetResult is used so that a second Closing event does not throw
                            // on an already completed task.
                            tcs.TrySetResult(appSettings?.SetupComplete == true);
                        }
                        catch
                        {
                            tcs.TrySetResult(false);
                        }
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                    }
                };

                wizard.Show();
                var result = await tcs.Task;

                if (result)
                {
                    _logger.LogInformation("Setup wizard completed successfully");
                    // Ensure MasterPasswordService has the correct password for future use
                    _masterPasswordService.SetMasterPassword(wizardViewModel.MasterPassword);
                    // Load user-configurable settings after setup completion  
                    await _appSettingsService.LoadAsync();
                    // The theme picked in the wizard is written after LoadAsync, so the load
                    // cannot overwrite it, and before LoadAndApplyThemeAsync, which applies it.
                    _appSettingsService.Settings.Theme = wizardViewModel.SelectedTheme;
                    await LoadAndApplyThemeAsync();
                    await InitializeModelsDirectoryAsync();
                    await InitializePersistedTasksAsync();
                    // Started without awaiting, so returning true does not wait for the catalogue;
                    // InitializeMarketplaceAsync logs its own failures.
                    InitializeMarketplaceAsync();
                    return true;
                }
                else
                {
                    _logger.LogInformation("Setup wizard was cancelled");
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing setup wizard");
            return false;
        }
    }

    private async Task<bool> ShowPasswordPromptAsync()
    {
        try
        {
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var promptViewModel = _serviceProvider.GetRequiredService<PasswordPromptViewModel>();
                var prompt = new PasswordPrompt(promptViewModel);

                var tcs = new TaskCompletionSource<bool>();
                
                prompt.Closing += (sender, e) =>
                {
                    // The result is whatever the view model reports at closing time, so closing
                    // the window without authenticating yields false.
                    tcs.TrySetResult(promptViewModel.AuthenticationSuccessful);
                };

                prompt.Show();
                var result = await tcs.Task;

                if (result)
                {
                    _logger.LogInformation("Password validation successful");
                    // Password validation successful - set the master password in the service and return true
                    _masterPasswordService.SetMasterPassword(promptViewModel.Password);
                    // Load user-configurable settings from the now-validated data
                    await _appSettingsService.LoadAsync();
                    // The saved theme is replaced only when the user chose one in the prompt.
                    if (promptViewModel.ThemeChosen) _appSettingsService.Settings.Theme = promptViewModel.SelectedTheme;
                    await LoadAndApplyThemeAsync();
                    await InitializeModelsDirectoryAsync();
                    await InitializePersistedTasksAsync();
                    // As in the wizard path, the catalogue load runs on without being awaited.
                    InitializeMarketplaceAsync();
                    return true;
                }
                else
                {
                    _logger.LogInformation("Password prompt was cancelled or failed");
                    // User cancelled or authentication failed - don't load app settings or continue
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing password prompt");
            return false;
        }
    }

    private async Task InitializeMarketplaceAsync()
    {
        try
        {
            _logger.LogInformation("Initializing marketplace catalogue");
            await _marketplaceService.InitializeAsync();
            _logger.LogInformation("Marketplace catalogue initialized with {Count} servers", _marketplaceService.Catalogue.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize marketplace catalogue");
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task. A missing or empty theme and any
    /// exception both fall back to "Light".
    /// </summary>
    private Task LoadAndApplyThemeAsync()
    {
        try
        {
            _logger.LogInformation("Loading saved theme from app settings");
            // App settings are already loaded by AppSettingsService, so just apply the theme
            var settings = _appSettingsService.Settings;
            if (settings != null && !string.IsNullOrEmpty(settings.Theme))
            {
                _logger.LogInformation("Applying saved theme: {Theme}", settings.Theme);
                _themeService.ApplyTheme(settings.Theme);
            }
            else
            {
                _logger.LogInformation("No saved theme found, applying default light theme");
                _themeService.ApplyTheme("Light");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load saved theme, applying default light theme");
            _themeService.ApplyTheme("Light");
        }

        return Task.CompletedTask;
    }

    private async Task InitializeModelsDirectoryAsync()
    {
        try
        {
            _logger.LogInformation("Initializing local models directory");
            
            // Ensure the directory exists and is ready for use
            await _modelFileProvider.EnsureReadyAsync();
            
            // Trigger default model setup from all registered IDefaultModelProvider implementations
            var defaultModelProviders = _serviceProvider.GetServices<IDefaultModelProvider>();
            // Each provider gets its own try block, so one failing provider does not stop the
            // later ones.
            foreach (var defaultModelProvider in defaultModelProviders)
            {
                try
                {
                    _logger.LogInformation("Ensuring default models are available from {ProviderType}", defaultModelProvider.GetType().Name);
                    await defaultModelProvider.EnsureDefaultModelsAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to ensure default models from {ProviderType}", defaultModelProvider.GetType().Name);
                    // Don't fail initialization if default model setup fails
                }
            }
            
            _logger.LogInformation("Local models directory initialized successfully: {Directory}", 
                _modelFileProvider.GetModelBasePath());
        }
        catch (Exception ex)
        {
            // Reached when EnsureReadyAsync or provider lookup fails, in which case no default
            // models are set up.
            _logger.LogWarning(ex, "Failed to initialize models directory");
            // Don't fail the entire startup if models directory initialization fails
        }
    }

    private async Task InitializePersistedTasksAsync()
    {
        try
        {
            _logger.LogInformation("Initializing persisted background tasks");

            // Saved task states are read from a CaldaDex\Tasks folder under the per-user local
            // application data folder.
            var tasksDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CaldaDex", "Tasks");

            // A missing folder simply means no tasks were saved, so nothing is tracked.
            if (!Directory.Exists(tasksDirectory))
            {
                _logger.LogDebug("Tasks directory does not exist, no persisted tasks to load");
                return;
            }

            // Only .json files directly in the folder are read; this overload does not search
            // subfolders.
            var taskFiles = Directory.GetFiles(tasksDirectory, "*.json");
            _logger.LogInformation("Found {Count} task state files to process", taskFiles.Length);

            var loadedTasks = new List<(StatusTaskBase task, string? parentId)>();

            foreach (var filePath in taskFiles)
            {
                try
                {
                    // A file that fails to load is logged and skipped, and the rest still load.
                    var result = await LoadPersistedTaskAsync(filePath);
                    if (result.task != null)
                    {
                        loadedTasks.Add((result.task, result.parentId));
                        _logger.LogInformation("Restored persisted task: {TaskType} {TaskId}",
                            result.task.GetType().Name, result.task.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load persisted task from {FilePath}", filePath);
                }
            }

            // Build lookup of loaded tasks by id
            var taskLookup = loadedTasks.ToDictionary(t => t.task.Id, t => t.task);

            // First pass: establish parent-child relationships
            foreach (var (task, parentId) in loadedTasks)
            {
                // Linking happens only after every file is loaded, so order on disk does not
                // matter. Example: A has no parent, B names A and C names X, which was not loaded;
                // B joins A's ChildTasks and C stays unlinked. Two loaded tasks sharing an Id make
                // the ToDictionary call above throw, which the outer catch logs, and then nothing
                // is tracked.
                if (!string.IsNullOrEmpty(parentId) && taskLookup.TryGetValue(parentId, out var parentTask))
                {
                    task.ParentTask = parentTask;
                    parentTask.ChildTasks.Add(task);
                    _logger.LogDebug("Linked child task {ChildId} to parent {ParentId}", task.Id, parentId);
                }
            }

            // Second pass: only track top-level tasks (those without a loaded parent)
            // Child tasks are tracked via their parent's ChildTasks collection
            foreach (var (task, parentId) in loadedTasks)
            {
                // Continuing the example, A and C are tracked directly, while B reaches the status
                // service only through A's ChildTasks.
                if (string.IsNullOrEmpty(parentId) || !taskLookup.ContainsKey(parentId))
                {
                    _statusService.Track(task);
                }
            }

            _logger.LogInformation("Persisted background tasks initialized: {LoadedCount} tasks restored", loadedTasks.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to initialize persisted background tasks");
        }
    }

    private async Task<(StatusTaskBase? task, string? parentId)> LoadPersistedTaskAsync(string filePath)
    {
        // A null or empty result means the file could not be loaded or read, and the file is
        // skipped.
        var json = await PersistedTask<object>.LoadEncryptedStateAsync(filePath);

        if (string.IsNullOrEmpty(json))
        {
            _logger.LogWarning("Failed to load or decrypt task state from {FilePath}", filePath);
            return (null, null);
        }

        // Deserialized as the base state type; which concrete task is built is left to the state's
        // CreateTask.
        var state = JsonSerializer.Deserialize<PersistedTaskStateBase>(json);
        if (state == null)
        {
            _logger.LogWarning("Failed to deserialize task state from {FilePath}", filePath);
            return (null, null);
        }

        // Finished tasks are not restored, and their file is deleted so later startups do not read
        // it again.
        if (state.IsTerminal)
        {
            TryDeleteFile(filePath);
            return (null, null);
        }

        // The service provider is passed so the state can build its task; a null return skips the
        // file.
        var task = state.CreateTask(_serviceProvider);
        if (task == null)
        {
            _logger.LogWarning("Failed to create task from state {StateType}", state.GetType().Name);
            return (null, null);
        }

        // The parent id is returned alongside the task because linking waits until every file has
        // been loaded.
        return (task, state.ParentTaskId);
    }

    private static void TryDeleteFile(string filePath)
    {
        try
        {
            // Errors are ignored; a file that could not be deleted is read again on the next
            // startup and takes the same terminal path.
            File.Delete(filePath);
        }
        catch
        {
        }
    }

    private Window? GetMainWindow()
    {
        // Returns the desktop main window, or null when the application lifetime is not the
        // classic desktop one or no application is running.
        if (Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }
}
