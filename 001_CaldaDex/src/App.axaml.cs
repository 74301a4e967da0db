/*
 * Starts the desktop application. It builds the dependency-injection container, hooks global
 * exception handlers and starts the MCP server, then runs startup on a background task before
 * creating windows on the UI thread. When startup succeeds, it sets up the main window, tray icon,
 * deep-link wiring, MCP view-model tools and agent chat window in that order, then starts a silent
 * update check. When startup fails, the app exits with code 1. Shutdown is explicit, so closing
 * windows does not end the process, and the container held in _serviceProvider is the state every
 * later method resolves from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using CaldaDex.ViewModels;
using CaldaDex.Views;
using CaldaDex.Services;
using CaldaDex.Services.Status;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Hosts.HuggingFace;
using CaldaDex.Models.Tasks;
using CaldaDex.Services.Storage;
using CaldaDex.Services.AutoStart;
using CaldaDex.Services.Updates;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.Docker;
using CaldaDex.Services.Hosts.PrivateVM;
using CaldaDex.Services.Agent;
using CaldaDex.Services.DeepLink;
using CaldaDex.Services.Library;
using CaldaDex.Services.Transfer;
using CaldaDex.Services.Ssh;
using CaldaDex.Services.Certificates;
using Serilog;
using CaldaDex.Services.Hosts.Vast.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using CaldaDex.Converters;
using System.Threading.Tasks;
using CaldaDex.Services.Import;
using CaldaDex.Services.Marketplace;
using CaldaDex.Services.Mcp;
using CaldaDex.ViewModels.Dialogs;
using CaldaDex.ViewModels.ModelSource;
using CaldaDex.ViewModels.Pages;
using CaldaDex.Services.ControlPlane;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CaldaDex.Tests")]

namespace CaldaDex;

public partial class App : Application
{
    /// <summary>
    /// Built in OnFrameworkInitializationCompleted, and only under the classic desktop lifetime. It
    /// stays null otherwise, which is why the helper methods below return early when it is null.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// The single agent chat window, created by ShowAgentChatAsPrimary or lazily by the tray and
    /// toggle handlers. Later show and hide calls reuse it rather than recreate it.
    /// </summary>
    private AgentChatWindow? _agentChatWindow;

    /// <summary>
    /// Null-forgiving access: reading this before the container is built, or under a non-desktop
    /// lifetime, yields null despite the non-nullable type.
    /// </summary>
    public IServiceProvider Services => _serviceProvider!;

    public override void Initialize()
    {
        // Loads the XAML paired with this class, such as application styles and resources, before
        // any window is created.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Everything below runs only under the classic desktop lifetime. Under any other lifetime
        // only the base call runs and no container is built.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Global exception handlers
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // These handlers cover three sources: exceptions from any thread, faulted tasks that
            // nothing awaited, and exceptions escaping UI dispatcher work. They are attached
            // before the container and startup work begin.
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;

            // Configure dependency injection
            _serviceProvider = ConfigureServices();
            // Static hooks read by PersistedTaskSettings. They are assigned right after the
            // container exists and before the startup task is started, so the first startup work
            // can already see them.
            PersistedTaskSettings.PasswordService = _serviceProvider.GetRequiredService<IPasswordService>();
            PersistedTaskSettings.MasterPasswordService = _serviceProvider.GetRequiredService<IMasterPasswordService>();

            // Disable both Avalonia and Data Validation validation since we handle it in ViewModels
            DisableAvaloniaDataAnnotationValidation();

            // Use Explicit shutdown mode so the app keeps running when main window closes (tray app behavior)
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Start MCP server early so users can authenticate while offline or with problematic account
            // UI-dependent tools will return friendly "not ready" errors until ViewModels are registered
            _ = StartMcpServerEarlyAsync();

            // Start app initialization (check master password obstacle, but don't block on it)
            _ = Task.Run(async () =>
            {
                // Wraps the whole startup path, so any exception thrown here ends in a logged
                // error and Shutdown(1) rather than a silently faulted task.
                try
                {
                    var startupService = _serviceProvider.GetRequiredService<IStartupService>();
                    // Runs on a thread-pool thread, so the UI thread is not blocked while startup
                    // awaits. The boolean decides below whether windows are built or the app
                    // exits.
                    bool initializationSuccessful = await startupService.InitializeApplicationAsync();

                    // Windows and tray objects must be created on the UI thread, so the result is
                    // handed back through the dispatcher.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // On false there is no main window yet, so Shutdown(1) exits with code 1
                        // before anything is shown. On true the main window is created first,
                        // because the tray, deep-link and dialog code look it up through
                        // desktop.MainWindow. The MCP view-model tools are registered before the
                        // agent chat window opens.
                        if (initializationSuccessful)
                        {
                            // Create main window - should always be created even if password is required.
                            desktop.MainWindow = new MainWindow
                            {
                                DataContext = _serviceProvider.GetRequiredService<MainWindowViewModel>(),
                            };

                            // Set up system tray
                            SetupSystemTray(desktop);

                            // Set up deep link handling (after everything else is initialized)
                            SetupDeepLinkHandling(desktop);

                            // Register ViewModels for MCP (if server is running)
                            RegisterMcpViewModels();

                            // Show agent chat as the primary interface
                            ShowAgentChatAsPrimary();

                            // Check for updates silently (fire and forget, don't block UI)
                            _ = Task.Run(async () =>
                            {
                                // Runs on the thread pool and is not awaited, so a slow check
                                // never holds up the UI callback. An exception from it is not
                                // observed here and may later reach the unobserved-task handler.
                                var updateService = _serviceProvider.GetRequiredService<IUpdateService>();
                                await updateService.CheckForUpdatesAsync();
                            });
                        }
                        else
                        {
                            // Safety: initialization reported failure (e.g. user cancelled password/setup).
                            // Shut down — MainWindow doesn't exist yet, so the main window is simply never shown.
                            desktop.Shutdown(1);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Uses GetService rather than GetRequiredService, plus null-conditionals, so
                    // this catch cannot throw again if the logger cannot be resolved.
                    var logger = _serviceProvider?.GetService<ILogger<App>>();
                    logger?.LogError(ex, "Failed to initialize application");

                    // Shutdown is marshalled to the UI thread because this catch runs on the
                    // startup task's thread-pool thread.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        desktop.Shutdown(1);
                    });
                }
            });

            // Disposing the provider on exit disposes every disposable service instance the
            // container created.
            desktop.Exit += (s, e) => _serviceProvider?.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Internal and returns a fresh ServiceProvider on each call, so the test assembly named in
    /// InternalsVisibleTo can build the same graph. Each call also replaces the global Serilog
    /// logger.
    /// </summary>
    internal ServiceProvider ConfigureServices()
    {
        // Serilog is set to Verbose, but the Microsoft logging bridge filters at Debug, so ILogger
        // Trace calls are dropped while the static Log calls in the exception handlers pass at any
        // level. The file sink rolls daily under the relative logs folder, with the date inserted
        // before the extension, and keeps 31 files. Each file is capped at 1024 × 1024 × 1024 =
        // 1,073,741,824 bytes; without rollOnFileSizeLimit, writing to that day's file stops at
        // the cap. dispose:false leaves the global logger open when the container's logger factory
        // is disposed.
        var services = new ServiceCollection();

        // Configure Serilog
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File("logs/brilevo-.txt",
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31)
            .CreateLogger();

        // Add logging with Serilog
        services.AddLogging(builder => builder
            .AddSerilog(Log.Logger, dispose: false)
            .SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug));

        // Register Vast.Ai services
        services.AddTransient<BrileVoVastAuthHandler>();
        // Transient factory, so each typed-client pipeline gets its own handler instance.
        // IStatusService is registered further down, which still works because this factory only
        // runs at resolution time, after the provider is built.
        services.AddTransient<PollyRetryHandler>(provider => new PollyRetryHandler(
            provider.GetService<ILogger<PollyRetryHandler>>(),
            provider.GetService<IStatusService>()!
        ));
        // Handlers wrap each other in the order added, with the retry handler outermost, so every
        // retry attempt passes through the auth handler again. The 30-second HttpClient timeout
        // covers the whole send, retries included.
        services.AddHttpClient<BrileVoVastClient>(client =>
        {
            client.Timeout = TimeSpan.FromSeconds(30);
        })
        .AddHttpMessageHandler<PollyRetryHandler>()
        .AddHttpMessageHandler<BrileVoVastAuthHandler>();

        // Register hosting providers
        services.AddSingleton<IHostingProvider, VastAiHostingProvider>();
        // Several IHostingProvider entries coexist. GetServices returns them in registration order
        // (VastAiHostingProvider, PrivateVMHostingProvider, DockerHostingProvider), while a single
        // GetRequiredService<IHostingProvider> would return only the last. The interface entries
        // forward to the concrete singletons, so ServersViewModel's direct
        // PrivateVMHostingProvider and the enumerated one are the same object.
        services.AddSingleton<PrivateVMHostingProvider>();
        services.AddSingleton<IHostingProvider>(sp => sp.GetRequiredService<PrivateVMHostingProvider>());
        services.AddSingleton<DockerHostingProvider>();
        services.AddSingleton<IHostingProvider>(sp => sp.GetRequiredService<DockerHostingProvider>());
        // The Lazy wrapper defers enumerating the providers until Value is first read, so a
        // consumer can be constructed without every provider being built at that moment.
        services.AddSingleton<Lazy<IEnumerable<IHostingProvider>>>(sp =>
            new Lazy<IEnumerable<IHostingProvider>>(() => sp.GetServices<IHostingProvider>()));

        // Register file services
        services.AddSingleton<VastAiHostingFileService>();
        // These file services are registered only under their concrete types, so consumers must
        // request the class itself rather than an interface.
        services.AddSingleton<HuggingFaceFileService>();
        services.AddSingleton<PrivateVMFileService>();
        services.AddSingleton<DockerFileService>();
        services.AddSingleton<SshKeyService>();
        // Fully qualified here, and ServersViewModel's factory below resolves it by the same full
        // name.
        services.AddSingleton<CaldaDex.Services.Ssh.SshFileService>();
        services.AddSingleton<CertificateService>();

        // Register storage and settings services
        services.AddSingleton<IPasswordService, PasswordService>();
        // One shared instance, resolved by several view models and by the deep-link welcome
        // callback.
        services.AddSingleton<ISecureStorage, CrossPlatformSecureStorage>();
        services.AddSingleton<IMasterPasswordService, MasterPasswordService>();
        services.AddSingleton<IAppSettingsService, AppSettingsService>();

        // Register core services
        services.AddSingleton<IStatusService, StatusService>();
        services.AddSingleton<IWalletService, StellarWalletService>();
        services.AddSingleton<ISwapService, StellarSwapService>();
        services.AddSingleton<ITransactionCacheService, TransactionCacheService>();
        services.AddSingleton<IBrileVoService, BrileVoService>();
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IAutoStartService, AutoStartService>();
        services.AddSingleton<IUpdateService, UpdateService>();
        // The service OnFrameworkInitializationCompleted resolves first, on the background startup
        // thread. As a singleton, any later resolution returns the same instance.
        services.AddSingleton<IStartupService, StartupService>();

        // Register BrileVo Template Service
        // Note: IHttpClientFactory is automatically available for DI-constructed services
        services.AddHttpClient<BrileVoTemplateService>(client =>
        {
            // Ten-second timeout for the typed client registered for the concrete template class.
            client.Timeout = TimeSpan.FromSeconds(10);
        });
        // Resolving the interface builds its own singleton through the container, separate from
        // the typed-client path the concrete type gets above. ServersViewModel and
        // MLModelsViewModel receive this interface instance.
        services.AddSingleton<IBrileVoTemplateService, BrileVoTemplateService>();
        services.AddSingleton<INavigationService, NavigationService>();

        // Register Step Feedback Service for consistent step display formatting
        services.AddSingleton<IStepFeedbackService, StepFeedbackService>();

        // Register Service Import Service for importing services from ZIP packages
        services.AddSingleton<IServiceImportService, ServiceImportService>();

        // Register Marketplace Service
        services.AddSingleton<IMarketplaceService, MarketplaceService>();

        // Register DeepLink services
        services.AddSingleton<IDeepLinkCoordinator, DeepLinkCoordinator>();
        // Registered under the interface; SetupDeepLinkHandling casts it back to
        // DeepLinkCoordinator to attach its events.
        services.AddSingleton<IDeepLinkService, DeepLinkService>();
        services.AddSingleton<IProtocolRegistrationService, ProtocolRegistrationService>();

        // Register Library Services
        services.AddSingleton<IModelDeploymentProvider, DefaultModelDeploymentProvider>();
        // Same deferred-enumeration pattern as the hosting providers. When Value is read, the
        // IModelFileProvider entries below come back in order: Local, HuggingFaceHub, Civitai,
        // Instance.
        services.AddSingleton<Lazy<IEnumerable<IModelFileProvider>>>(sp => 
            new Lazy<IEnumerable<IModelFileProvider>>(() => sp.GetServices<IModelFileProvider>()));
        services.AddSingleton<LocalModelFileProvider>();
        services.AddSingleton<IModelFileProvider>(provider => provider.GetRequiredService<LocalModelFileProvider>());
        // LocalModelFileProvider serves both as a file provider and as IDefaultModelProvider, and
        // both forwards return the one singleton.
        services.AddSingleton<IDefaultModelProvider>(provider => provider.GetRequiredService<LocalModelFileProvider>());
        services.AddSingleton<HuggingFaceHubModelProvider>();
        services.AddSingleton<IModelFileProvider>(provider => provider.GetRequiredService<HuggingFaceHubModelProvider>());
        services.AddSingleton<CivitaiModelProvider>();
        services.AddSingleton<IModelFileProvider>(provider => provider.GetRequiredService<CivitaiModelProvider>());
        services.AddSingleton<InstanceModelFileProvider>();
        services.AddSingleton<IModelFileProvider>(provider => provider.GetRequiredService<InstanceModelFileProvider>());

        services.AddSingleton<TransferService>();
        // Forwarding makes ITransferService and TransferService resolve to the same object.
        services.AddSingleton<ITransferService>(sp => sp.GetRequiredService<TransferService>());
        services.AddSingleton<ILibraryService, BrileVoLibraryService>();

        // Register Hosting Services
        services.AddSingleton<IHostingService, HostingService>();

        // Register Model Source Providers (unified local + HF browsers)
        services.AddSingleton<LocalModelSourceViewModel>(provider => new LocalModelSourceViewModel(
            provider.GetRequiredService<ILibraryService>(),
            provider.GetRequiredService<IStatusService>()));
        // The local browser is built by a factory with two arguments, while the Hugging Face and
        // Civitai browsers are constructed by the container. All three then appear under
        // IModelSourceBrowser in that order.
        services.AddSingleton<IModelSourceBrowser>(provider => provider.GetRequiredService<LocalModelSourceViewModel>());
        services.AddSingleton<HuggingFaceModelBrowserViewModel>();
        services.AddSingleton<IModelSourceBrowser>(provider => provider.GetRequiredService<HuggingFaceModelBrowserViewModel>());
        services.AddSingleton<CivitaiModelBrowserViewModel>();
        services.AddSingleton<IModelSourceBrowser>(provider => provider.GetRequiredService<CivitaiModelBrowserViewModel>());

        // Register ViewModels
        services.AddSingleton<MainWindowViewModel>(provider => new MainWindowViewModel(
            provider,
            provider.GetRequiredService<INavigationService>(),
            provider.GetRequiredService<IStatusService>(),
            provider.GetService<ILogger<MainWindowViewModel>>()
        ));
        // Registered without a factory, so the container picks the constructor and resolves its
        // parameters itself.
        services.AddSingleton<WalletViewModel>();
        // Explicit factories list every dependency. Loggers use GetService and may be null;
        // everything else uses GetRequiredService and throws when the view model is first resolved
        // if a registration is missing. The transient ControlPlaneApiService client is captured
        // once here, because this view model is a singleton.
        services.AddSingleton<ServersViewModel>(provider => new ServersViewModel(
            provider.GetRequiredService<IHostingService>(),
            provider.GetRequiredService<IBrileVoTemplateService>(),
            provider.GetRequiredService<INavigationService>(),
            provider.GetRequiredService<IWalletService>(),
            provider.GetRequiredService<IStatusService>(),
            provider.GetRequiredService<ISecureStorage>(),
            provider.GetRequiredService<PrivateVMHostingProvider>(),
            provider.GetRequiredService<SshKeyService>(),
            provider.GetRequiredService<CaldaDex.Services.Ssh.SshFileService>(),
            provider.GetService<ILogger<ServersViewModel>>(),
            provider.GetRequiredService<ControlPlaneApiService>()
        ));
        services.AddSingleton<MLModelsViewModel>(provider => new MLModelsViewModel(
            provider.GetRequiredService<IHostingService>(),
            provider.GetRequiredService<ILibraryService>(),
            provider.GetRequiredService<INavigationService>(),
            provider.GetRequiredService<IBrileVoTemplateService>(),
            provider.GetRequiredService<IWalletService>(),
            provider.GetRequiredService<IStatusService>(),
            provider.GetRequiredService<ISecureStorage>(),
            provider.GetService<ILogger<MLModelsViewModel>>()
        ));
        // ServicesViewModel is a shared singleton. MarketplaceBrowseViewModel,
        // YourAccessViewModel, the deep-link coordinator and the purchase handler all receive this
        // same instance.
        services.AddSingleton<ServicesViewModel>(provider => new ServicesViewModel(
            provider.GetRequiredService<ILibraryService>(),
            provider.GetRequiredService<INavigationService>(),
            provider.GetRequiredService<IBrileVoService>(),
            provider.GetRequiredService<IStatusService>(),
            provider.GetRequiredService<IWalletService>(),
            provider.GetRequiredService<ISecureStorage>(),
            provider.GetRequiredService<IServiceImportService>(),
            provider.GetRequiredService<IMarketplaceService>(),
            provider.GetRequiredService<IAppSettingsService>(),
            provider.GetService<ILogger<ServicesViewModel>>()
        ));

        // Register New ViewModels
        services.AddSingleton<MarketplaceBrowseViewModel>(provider => new MarketplaceBrowseViewModel(
            provider.GetRequiredService<ServicesViewModel>(),
            provider.GetRequiredService<IMarketplaceService>()
        ));

        services.AddSingleton<YourAccessViewModel>(provider => new YourAccessViewModel(
            provider.GetRequiredService<ServicesViewModel>()
        ));

        // GetServices passes every registered hosting provider at construction, not the Lazy
        // wrapper. The two model providers use GetService, so they arrive as null if their
        // registrations are removed.
        services.AddSingleton<SettingsViewModel>(provider => new SettingsViewModel(
            provider.GetRequiredService<IAppSettingsService>(),
            provider.GetRequiredService<ISecureStorage>(),
            provider.GetRequiredService<IMasterPasswordService>(),
            provider.GetServices<IHostingProvider>(),
            provider.GetRequiredService<IAutoStartService>(),
            provider.GetRequiredService<IThemeService>(),
            provider.GetService<HuggingFaceHubModelProvider>(),
            provider.GetService<CivitaiModelProvider>(),
            provider.GetService<ILogger<SettingsViewModel>>()
        ));

        // Dialog view models are transient, so every resolution yields a fresh instance with no
        // state left from a previous dialog.
        services.AddTransient<InitialSetupWizardViewModel>();
        services.AddTransient<PasswordPromptViewModel>();
        services.AddTransient<ConfirmDataDeletionDialogViewModel>();

        // Register MCP services for Model Context Protocol server
        services.AddSingleton<McpToolDiscoveryService>();
        // McpServerService is a singleton, so the early start and the later view-model
        // registration in this file act on the same server object.
        services.AddSingleton<McpContextTools>();
        services.AddSingleton<McpServerService>();
        services.AddSingleton<Services.Agent.IUserMemoryService, Services.Agent.UserMemoryService>();
        services.AddSingleton<Services.Agent.AgentToolExecutor>();

        // Register Agent Services
        services.AddHttpClient<AgentService>(client =>
        {
            // Two-minute timeout for agent requests. The forwarding registration below turns the
            // transient typed client into one shared AgentService, so that single client lives as
            // long as the container.
            client.Timeout = TimeSpan.FromMinutes(2);
        });
        services.AddSingleton<IAgentService>(sp => sp.GetRequiredService<AgentService>());

        // A singleton, so the startup chat window, any lazily created window and the MCP tool
        // source all use the same view model.
        services.AddSingleton<AgentChatViewModel>();
        services.AddSingleton<HuggingFaceViewModel>(provider => new HuggingFaceViewModel(
            provider.GetRequiredService<IAppSettingsService>(),
            provider.GetService<ILogger<HuggingFaceViewModel>>()
        ));

        // Register Control Plane service
        services.AddHttpClient<ControlPlaneApiService>();

        // Register ClustersViewModel
        services.AddSingleton<ClustersViewModel>(provider => new ClustersViewModel(
            provider.GetRequiredService<ControlPlaneApiService>(),
            provider.GetRequiredService<IStatusService>(),
            provider.GetService<INavigationService>(),
            provider.GetService<ISecureStorage>(),
            provider.GetService<ILogger<ClustersViewModel>>()
        ));

        // Registration order does not affect resolution. ControlPlaneApiService is added as a
        // typed client near the end, yet the earlier ServersViewModel and ClustersViewModel
        // factories can resolve it, because factories run only at first resolution.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Raised on the UI thread for exceptions that escape dispatcher work.
    /// </summary>
    private void OnDispatcherUnhandledException(object? sender, Avalonia.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the dispatcher running instead of tearing down the
        // app; the error is then only logged and shown.
        e.Handled = true;
        // The log call is wrapped so a failure inside the logger cannot raise a second exception
        // from within the handler.
        try { Log.Error(e.Exception, "Unhandled UI thread exception (swallowed)"); } catch { }
        // Already on the UI thread, so the dialog task is started directly. Its own catch keeps it
        // from faulting.
        _ = ShowUnhandledExceptionDialogAsync(e.Exception);
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // Only logs, at Fatal level with the IsTerminating flag. This event cannot keep the
        // process alive when IsTerminating is true.
        try { Log.Fatal(e.ExceptionObject as Exception, "Unhandled AppDomain exception (IsTerminating={IsTerminating})", e.IsTerminating); } catch { }
    }

    /// <summary>
    /// This event can fire on the finalizer thread when a faulted task is collected, possibly long
    /// after the failure itself.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        e.SetObserved(); // Prevent process termination for unobserved task exceptions
        try { Log.Error(e.Exception, "Unobserved task exception"); } catch { }
        // Posted to the UI thread because the dialog creates Avalonia windows, which must be made
        // there.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = ShowUnhandledExceptionDialogAsync(e.Exception));
    }

    /// <summary>
    /// Builds a small error window naming the log folder and the exception's type and message. Any
    /// failure while doing so is logged and swallowed, so the handlers that start this task never
    /// see it throw.
    /// </summary>
    private async Task ShowUnhandledExceptionDialogAsync(Exception? ex)
    {
        try
        {
            var lifetime = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            var owner = lifetime?.MainWindow;
            // Without a main window (startup not finished, or failed) nothing is shown; the caller
            // has already logged the exception.
            if (owner is null) return;

            // Resolved against the current working directory, the same base the relative file-sink
            // path uses, so it names the folder the logs are written to.
            var logDir = Path.GetFullPath("logs");
            // With a null exception, both the type name and the message interpolate as empty text,
            // leaving only the label.
            var message = $"An unexpected error occurred. The error has been written to the log file.\n\n" +
                          $"Log directory: {logDir}\n\n" +
                          $"Error: {ex?.GetType().Name}: {ex?.Message}";

            // A fixed 500-by-250, non-resizable window centred on its owner. The button is added
            // to the DockPanel first and docked to the bottom, and LastChildFill lets the message
            // text take the space above it.
            var dialog = new Window
            {
                Title = "Unexpected Error",
                Width = 500,
                Height = 250,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new Border
                {
                    Padding = new Avalonia.Thickness(20),
                    Child = new DockPanel
                    {
                        LastChildFill = true,
                        Children =
                        {
                            CreateErrorDialogButton(out var button),
                            new TextBlock
                            {
                                Text = message,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                                Margin = new Avalonia.Thickness(0, 0, 0, 15)
                            }
                        }
                    }
                }
            };

            // Attached here because the handler needs the dialog variable, which is assigned only
            // once its whole initializer has finished.
            button.Click += (_, _) => dialog.Close();
            // The dock side is an attached property set after the button is already in the panel;
            // layout reads it when the window is measured.
            DockPanel.SetDock(button, Dock.Bottom);

            // A hidden window (tray mode) can't own a dialog.
            if (owner.IsVisible) await dialog.ShowDialog(owner);
            else dialog.Show();
        }
        catch (Exception dialogEx)
        {
            // This nested try keeps a logging failure from escaping the async method, whose task
            // nothing awaits.
            try { Log.Error(dialogEx, "Failed to show error dialog"); } catch { }
        }
    }

    /// <summary>
    /// Returns the button and also hands it out through the out parameter. The caller can then
    /// place it inside a collection initializer and still keep a reference for wiring Click.
    /// </summary>
    private static Button CreateErrorDialogButton(out Button button)
    {
        button = new Button
        {
            Content = "OK",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Padding = new Avalonia.Thickness(30, 8),
            Margin = new Avalonia.Thickness(0, 10, 0, 0)
        };
        return button;
    }

    /// <summary>
    /// With this plugin removed, DataAnnotations attributes on bound properties no longer produce
    /// binding validation errors through Avalonia.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove = BindingPlugins.DataValidators
            .OfType<DataAnnotationsValidationPlugin>()
            .ToArray();

        // remove all from BindingPlugins.DataValidators
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // The matching plugins were copied to an array first, because removing items from the
            // list while enumerating it would throw.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Creates one tray icon. A left click and the first menu item both open the agent chat; the
    /// other items show the main window or exit.
    /// </summary>
    private void SetupSystemTray(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The avares URI loads the logo embedded in the application assembly, and the stream
        // becomes the tray icon image.
        var iconStream = AssetLoader.Open(new Uri("avares://CaldaDex/Assets/brilevo-logo.png"));

        var trayIcon = new TrayIcon
        {
            ToolTipText = "BrileVo Desktop Manager",
            Icon = new WindowIcon(iconStream)
        };

        var concierge = new NativeMenuItem("Open Concierge");
        concierge.Click += (_, _) => ShowAgentChatWindow();
        var showApp = new NativeMenuItem("Show App");
        showApp.Click += (_, _) => ShowMainWindow(desktop);
        var exit = new NativeMenuItem("Exit");
        // In the tray, Exit is the way to end the app, since explicit shutdown mode keeps the
        // process alive with no windows open.
        exit.Click += (_, _) =>
        {
            // Remove tray icon before shutdown to allow clean exit
            TrayIcon.GetIcons(this)?.Clear();
            // Shutdown without an argument exits with code 0, unlike the failed-startup path,
            // which passes 1.
            desktop.Shutdown();
        };

        trayIcon.Menu = new NativeMenu
        {
            concierge,
            showApp,
            new NativeMenuItemSeparator(),
            exit
        };

        trayIcon.Clicked += (_, _) => ShowAgentChatWindow();

        // The icons are attached to the Application object itself, which is what the Exit handler
        // clears through GetIcons(this).
        TrayIcon.SetIcons(this, new TrayIcons()
        {
            trayIcon
        });
    }

    /// <summary>
    /// Brings the main window forward from any state: a hidden window is shown with a fade from
    /// zero opacity, a minimized one is restored, and the window is then activated. A null main
    /// window means startup has not created it, so nothing happens.
    /// </summary>
    private static void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var window = desktop.MainWindow;
        if (window is null) return;

        if (!window.IsVisible)
        {
            // Opacity is zeroed before Show so the first frame is invisible and the fade starts
            // from nothing instead of flashing at full opacity.
            window.Opacity = 0;
            window.Show();
            FadeInWindow(window);
        }

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// Wires every deep-link entry point. These are protocol registration, coordinator callbacks,
    /// links forwarded by other instances, links already queued, and a link on this process's
    /// command line. An exception during wiring is logged and the remaining steps are skipped.
    /// </summary>
    private void SetupDeepLinkHandling(IClassicDesktopStyleApplicationLifetime desktop)
    {
        if (_serviceProvider == null) return;

        try
        {
            var deepLinkService = _serviceProvider.GetRequiredService<IDeepLinkService>();
            // The as-cast gives null if the registered coordinator is some other
            // IDeepLinkCoordinator; the event wiring below is then skipped but the rest still
            // runs.
            var coordinator = _serviceProvider.GetRequiredService<IDeepLinkCoordinator>() as DeepLinkCoordinator;
            var servicesViewModel = _serviceProvider.GetRequiredService<ServicesViewModel>();
            var protocolService = _serviceProvider.GetRequiredService<IProtocolRegistrationService>();
            var logger = _serviceProvider.GetService<ILogger<App>>();

            // Protocol registration is potentially blocking/registry-write work —
            // start it off the UI thread.
            _ = Task.Run(async () =>
            {
                // Exceptions are caught inside the task because nothing awaits it. A false result
                // from the service produces only a warning.
                try
                {
                    // Register protocol handler for brilevo:// on Windows/macOS
                    var registered = await protocolService.RegisterProtocolAsync();
                    if (registered)
                        logger?.LogInformation("Protocol handler registered successfully for {Platform}", protocolService.PlatformName);
                    else
                        logger?.LogWarning("Failed to register protocol handler for {Platform}", protocolService.PlatformName);
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Error registering protocol handler");
                }
            });

            // Wire up DeepLinkCoordinator to ServicesViewModel for navigation
            if (coordinator != null)
            {
                // Hands the coordinator the same ServicesViewModel singleton that the purchase
                // handler below uses.
                coordinator.ServicesViewModel = servicesViewModel;
                
                // Handle existing subscription dialog
                coordinator.ShowExistingSubscriptionDialog += async (info) =>
                {
                    // The handler's bool result is the user's answer. It is false when the dialog
                    // closes without a result (null) or when no main window exists to own it.
                    logger?.LogInformation("Showing existing subscription dialog for {ServiceName}", info.ServiceName);
                    
                    var result = await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        var dialogVm = new ExistingSubscriptionDialogViewModel();
                        dialogVm.Initialize(info);
                        
                        var dialog = new Views.Dialogs.ExistingSubscriptionDialog(dialogVm);
                        if (desktop.MainWindow != null)
                        {
                            ShowMainWindow(desktop);
                            // The main window is brought forward first so the modal dialog opens
                            // over a visible owner.
                            var dialogResult = await dialog.ShowDialog<bool?>(desktop.MainWindow);
                            return dialogResult ?? false;
                        }
                        return false;
                    });
                    
                    return result;
                };
                
                // Handle navigation to purchase dialog
                coordinator.NavigateToPurchase += async (navInfo) =>
                {
                    // The whole purchase flow runs on the UI thread, and failures anywhere in it
                    // are logged rather than passed back to the coordinator.
                    await Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        try
                        {
                            var options = navInfo.Service.PricingOptions;
                            // A service without pricing options cannot be purchased, so the link
                            // is dropped with a warning.
                            if (options == null || options.Count == 0)
                            {
                                logger?.LogWarning("DeepLink: No pricing options on service {ServiceName}", navInfo.Service.Name);
                                return;
                            }

                            // Resolution order: an OptionName match (case-insensitive), else a
                            // valid QuoteIndex, else the first option. With options [Basic, Pro,
                            // Team], name "pro" gives Pro. Name "x" with index 2 gives Team,
                            // because a failed name match falls through to the index. No name with
                            // index 5 gives Basic, since 5 is out of range.
                            var pricingOption = (navInfo.OptionName is not null
                                                    ? options.FirstOrDefault(p => string.Equals(p.Name, navInfo.OptionName, StringComparison.OrdinalIgnoreCase))
                                                    : null)
                                                ?? (navInfo.QuoteIndex is int idx && idx >= 0 && idx < options.Count ? options[idx] : options.FirstOrDefault());
                            if (pricingOption == null)
                            {
                                logger?.LogWarning("DeepLink: Could not resolve pricing option (name={OptionName}, index={QuoteIndex})",
                                    navInfo.OptionName, navInfo.QuoteIndex);
                                return;
                            }

                            // After this log line, the main window is shown and the purchase
                            // command is awaited to completion. Only then does the welcome
                            // callback look up stored access.
                            logger?.LogInformation("DeepLink: Opening purchase dialog for {ServiceName} - {PricingOption}",
                                navInfo.Service.Name, pricingOption.Name);
                            
                            // Bring main window to front
                            ShowMainWindow(desktop);
                            
                            // Execute the purchase command
                            await servicesViewModel.PurchasePricingOptionCommand.ExecuteAsync(pricingOption);
                            
                            // Handle welcome callback via browser navigation.
                            if (string.Equals(navInfo.Callback, "welcome", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    var secureStorage = _serviceProvider?.GetService<ISecureStorage>();
                                    // Looks up stored access by the service's server URL and the
                                    // chosen option's route. A null server URL is searched as
                                    // empty text; no storage or no match means no browser is
                                    // opened.
                                    var access = secureStorage != null 
                                        ? await secureStorage.FindByServerAndRouteAsync(
                                            navInfo.Service.ServerUrl ?? "", 
                                            pricingOption.RouteId)
                                        : null;
                                    
                                    if (access != null)
                                    {
                                        var serverUrl = (navInfo.Service.ServerUrl ?? "").TrimEnd('/');
                                        var callbackUrl = $"{serverUrl}/Welcome?brilevo={access.EncodedAccessToken}&route={Uri.EscapeDataString(pricingOption.RouteId)}";
                                        
                                        // Logs only the server URL plus /Welcome, not the full URL
                                        // that carries the access token.
                                        logger?.LogInformation("DeepLink: Opening browser callback to {Url}", serverUrl + "/Welcome");
                                        
                                        // Only absolute http or https URLs are handed to the
                                        // shell. An empty server URL or any other scheme, such as
                                        // file, fails this check and nothing opens.
                                        if (Uri.TryCreate(callbackUrl, UriKind.Absolute, out var callbackUri)
                                            && (callbackUri.Scheme == Uri.UriSchemeHttps || callbackUri.Scheme == Uri.UriSchemeHttp))
                                        {
                                            // UseShellExecute makes the operating system open the
                                            // URL with its default handler, normally the browser.
                                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                            {
                                                FileName = callbackUrl,
                                                UseShellExecute = true
                                            });
                                        }
                                    }
                                }
                                catch (Exception cbEx)
                                {
                                    // A failed callback is only a warning, since the purchase
                                    // itself has already run.
                                    logger?.LogWarning(cbEx, "DeepLink: Failed to open browser callback");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "DeepLink: Failed to open purchase dialog");
                        }
                    });
                };
                
                // Handle token callback: return access token to remote client via browser
                coordinator.ReturnTokenViaCallback += async (info) =>
                {
                    try
                    {
                        // Only the welcome callback is handled; any other callback value returns
                        // without doing anything.
                        if (string.Equals(info.Callback, "welcome", StringComparison.OrdinalIgnoreCase))
                        {
                            // Same URL construction and scheme check as the purchase callback, but
                            // the server, token and route come straight from the coordinator's
                            // info object.
                            var serverUrl = info.ServerUrl.TrimEnd('/');
                            var callbackUrl = $"{serverUrl}/Welcome?brilevo={info.EncodedAccessToken}&route={Uri.EscapeDataString(info.RouteId)}";

                            logger?.LogInformation("DeepLink Use: Returning token via callback to {Url}", serverUrl + "/Welcome");

                            if (Uri.TryCreate(callbackUrl, UriKind.Absolute, out var callbackUri)
                                && (callbackUri.Scheme == Uri.UriSchemeHttps || callbackUri.Scheme == Uri.UriSchemeHttp))
                            {
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = callbackUrl,
                                    UseShellExecute = true
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.LogWarning(ex, "DeepLink Use: Failed to open browser callback");
                    }
                };
            }

            // Subscribe to DeepLinkReceived event from the service
            // This handles deep links passed to an already-running instance via named pipe
            deepLinkService.DeepLinkReceived += (sender, request) =>
            {
                // This handler only brings the main window forward; it does not parse or handle
                // the link itself.
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Bring main window to front so the user sees the processing
                    ShowMainWindow(desktop);
                });
            };

            // Subscribe to SingleInstanceManager for forwarded deep links from other instances
            SingleInstanceManager.DeepLinkReceived += (message) =>
            {
                // A forwarded message is either "activate", which just shows the main window, or a
                // deep link with the app's scheme. Anything else is logged and otherwise ignored.
                logger?.LogInformation("Received deeplink from another instance: {Message}", message);
                
                if (message == "activate")
                {
                    // Just bring window to front
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ShowMainWindow(desktop);
                    });
                }
                else if (message.StartsWith("brilevo://", StringComparison.OrdinalIgnoreCase))
                {
                    // Parse and handle the deep link
                    var request = deepLinkService.ParseDeepLink(message);
                    // Handling is not awaited, so the event handler returns at once and the task's
                    // errors are not observed here.
                    _ = deepLinkService.HandleDeepLinkAsync(request);
                }
            };

            // Process any queued deep links from other instances
            var queuedLinks = SingleInstanceManager.GetQueuedDeepLinks();
            // Links the manager has already queued are drained once here. This runs on the UI
            // thread inside the startup callback, so ShowMainWindow is called directly without the
            // dispatcher.
            foreach (var link in queuedLinks)
            {
                if (link == "activate")
                {
                    ShowMainWindow(desktop);
                }
                else if (link.StartsWith("brilevo://", StringComparison.OrdinalIgnoreCase))
                {
                    var request = deepLinkService.ParseDeepLink(link);
                    _ = deepLinkService.HandleDeepLinkAsync(request);
                }
            }

            // Process initial deep link passed via command line (macOS direct execution)
            var args = Environment.GetCommandLineArgs();
            // A link passed as a command-line argument to this process is handled last, after the
            // forwarded and queued ones.
            var deepLinkArg = SingleInstanceManager.FindDeepLinkArg(args);
            if (deepLinkArg != null)
            {
                logger?.LogInformation("Processing initial deeplink from command line: {Uri}", deepLinkArg);
                var request = deepLinkService.ParseDeepLink(deepLinkArg);
                _ = deepLinkService.HandleDeepLinkAsync(request);
            }

            logger?.LogInformation("Deeplink handling initialized");
        }
        catch (Exception ex)
        {
            // The null-conditionals mean a missing logger leaves the failure silent rather than
            // throwing from the catch.
            _serviceProvider?.GetService<ILogger<App>>()?.LogError(ex, "Failed to set up deeplink handling");
        }
    }

    /// <summary>
    /// Start MCP server early (before ViewModels are registered) so users can authenticate
    /// while offline or with a problematic account. UI-dependent tools will return friendly
    /// "not ready" errors until ViewModels are registered after authentication completes.
    /// </summary>
    private async Task StartMcpServerEarlyAsync()
    {
        // Called fire-and-forget during startup. Any failure to resolve or start the server is
        // logged and the app carries on.
        if (_serviceProvider == null) return;
        try
        {
            var logger = _serviceProvider.GetService<ILogger<App>>();
            var mcpServer = _serviceProvider.GetRequiredService<McpServerService>();
            
            // Register base tools (authentication, password management) - doesn't require ViewModels
            mcpServer.RegisterToolSource(_serviceProvider.GetRequiredService<McpContextTools>());
            
            // Started on port 5959 after the base tool source is registered. The log line below
            // repeats the number, so both must change together.
            await mcpServer.StartAsync(5959);
            logger?.LogInformation("MCP server started on port 5959 (early mode for login)");
        }
        catch (Exception ex)
        {
            var logger = _serviceProvider?.GetService<ILogger<App>>();
            logger?.LogError(ex, "Failed to start MCP server early");
            // Don't throw - app should continue even if MCP server fails to start
        }
    }

    /// <summary>
    /// Register ViewModels with the MCP server after they're resolved.
    /// Called after authentication completes - tools check for null viewModels and return friendly errors.
    /// </summary>
    private void RegisterMcpViewModels()
    {
        if (_serviceProvider == null) return;
        try
        {
            var logger = _serviceProvider.GetService<ILogger<App>>();
            var mcpServer = _serviceProvider.GetRequiredService<McpServerService>();
            
            // Register ViewModels for UI-dependent tools (McpTool attributes)
            var mainWindowVm = _serviceProvider.GetRequiredService<MainWindowViewModel>();
            // Resolving constructs any singleton view model not yet created, along with its
            // dependencies. If resolving any of the first seven throws, none of them are
            // registered; a failure on the agent chat view model leaves the first seven
            // registered.
            var serversVm = _serviceProvider.GetRequiredService<ServersViewModel>();
            var walletVm = _serviceProvider.GetRequiredService<WalletViewModel>();
            var mlModelsVm = _serviceProvider.GetRequiredService<MLModelsViewModel>();
            var servicesVm = _serviceProvider.GetRequiredService<ServicesViewModel>();
            var settingsVm = _serviceProvider.GetRequiredService<SettingsViewModel>();
            var huggingFaceVm = _serviceProvider.GetRequiredService<HuggingFaceViewModel>();
            
            mcpServer.RegisterToolSource(mainWindowVm);
            mcpServer.RegisterToolSource(serversVm);
            mcpServer.RegisterToolSource(walletVm);
            mcpServer.RegisterToolSource(mlModelsVm);
            mcpServer.RegisterToolSource(servicesVm);
            mcpServer.RegisterToolSource(settingsVm);
            mcpServer.RegisterToolSource(huggingFaceVm);
            
            // Register agent chat VM for routes.* tools (ephemeral routes)
            var agentChatVm = _serviceProvider.GetRequiredService<AgentChatViewModel>();
            // The same singleton that ShowAgentChatAsPrimary later hands to the chat window is
            // registered here first.
            mcpServer.RegisterToolSource(agentChatVm);
            
            logger?.LogInformation("MCP ViewModels registered after authentication");
        }
        catch (Exception ex)
        {
            var logger = _serviceProvider?.GetService<ILogger<App>>();
            logger?.LogError(ex, "Failed to register MCP ViewModels");
            // Don't throw - app should continue even if ViewModel registration fails
        }
    }

    /// <summary>
    /// Creates the agent chat window at startup, chooses its opening message from the onboarding
    /// flag in settings, then fades the window in and activates it.
    /// </summary>
    private void ShowAgentChatAsPrimary()
    {
        if (_serviceProvider == null) return;

        var logger = _serviceProvider.GetService<ILogger<App>>();
        var agentChatViewModel = _serviceProvider.GetRequiredService<AgentChatViewModel>();
        _agentChatWindow = new AgentChatWindow(agentChatViewModel);

        var appSettingsService = _serviceProvider.GetRequiredService<IAppSettingsService>();
        var agentService = _serviceProvider.GetRequiredService<IAgentService>();

        var settings = appSettingsService.Settings;
        // First run means settings are loaded and onboarding is not complete. Null settings count
        // as not first run, so the returning greeting is sent instead of the welcome.
        var isFirstRun = settings != null && !settings.AgentOnboardingComplete;

        logger?.LogInformation("Agent chat startup: settings={SettingsLoaded}, onboardingComplete={OnboardingComplete}, isFirstRun={IsFirstRun}",
            settings != null, settings?.AgentOnboardingComplete, isFirstRun);

        // On first run, onboarding mode is switched on, the welcome text is shown in the chat, and
        // the same text is added to the agent's history. Otherwise a hidden prompt is sent without
        // awaiting, so the window appears while the reply is produced.
        if (isFirstRun)
        {
            agentService.SetOnboardingMode(true);
            agentChatViewModel.ShowWelcomeMessage(AppStrings.ConciergeWelcomeMessage);
            // Also inject into the LLM context so the concierge has awareness of the welcome
            agentService.InjectAssistantMessage(AppStrings.ConciergeWelcomeMessage);
        }
        else
        {
            // Natural conversational return — Concierge interprets intent via respond_to_user
            _ = agentChatViewModel.SendHiddenPromptAsync(
                AppStrings.ConciergeReturningGreetingPrompt);
        }

        // Opacity is zeroed before Show so the fade starts invisible, and Activate gives the chat
        // window focus over the main window created just before.
        _agentChatWindow.Opacity = 0;
        _agentChatWindow.Show();
        _agentChatWindow.Activate();
        FadeInWindow(_agentChatWindow);
    }

    /// <summary>
    /// Opens or focuses the agent chat window from the tray. The work is posted to the dispatcher
    /// so it runs on the UI thread whatever thread makes the call, and the window is created lazily
    /// if none exists yet.
    /// </summary>
    private void ShowAgentChatWindow()
    {
        if (_serviceProvider == null) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (_agentChatWindow == null)
            {
                var vm = _serviceProvider.GetRequiredService<AgentChatViewModel>();
                _agentChatWindow = new AgentChatWindow(vm);
            }

            // Only a hidden window gets the fade. An already visible one is just restored if
            // minimized and then activated, so it never drops back to zero opacity.
            if (!_agentChatWindow.IsVisible)
            {
                _agentChatWindow.Opacity = 0;
                _agentChatWindow.Show();
                FadeInWindow(_agentChatWindow);
            }

            if (_agentChatWindow.WindowState == WindowState.Minimized)
                _agentChatWindow.WindowState = WindowState.Normal;
            _agentChatWindow.Activate();
        });
    }

    /// <summary>
    /// Public entry that flips visibility. A visible chat window is hidden, not closed, so the same
    /// window and view model return on the next toggle; a hidden one is shown with the fade.
    /// </summary>
    public void ToggleAgentChatWindow()
    {
        if (_serviceProvider == null) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (_agentChatWindow == null)
            {
                var vm = _serviceProvider.GetRequiredService<AgentChatViewModel>();
                _agentChatWindow = new AgentChatWindow(vm);
            }

            if (_agentChatWindow.IsVisible)
            {
                _agentChatWindow.Hide();
            }
            else
            {
                _agentChatWindow.Opacity = 0;
                _agentChatWindow.Show();
                _agentChatWindow.Activate();
                FadeInWindow(_agentChatWindow);
            }
        });
    }

    /// <summary>
    /// Animates Opacity from 0 to 1 over the given duration, one second by default, with a cubic
    /// ease-out so most of the change happens early. FillMode.Forward keeps the final value of 1
    /// after the animation ends.
    /// </summary>
    private static void FadeInWindow(Window window, TimeSpan? duration = null)
    {
        var d = duration ?? TimeSpan.FromSeconds(1);
        var animation = new Animation
        {
            Duration = d,
            Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0),
                    Setters = { new Setter(Avalonia.Visual.OpacityProperty, 0.0) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters = { new Setter(Avalonia.Visual.OpacityProperty, 1.0) }
                }
            }
        };
        // The animation task is not awaited, so callers continue at once while the window fades
        // in.
        _ = animation.RunAsync(window);
    }
}
