using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CaldaDex.Services.Mcp;

/// <summary>
/// Hosts a Streamable HTTP MCP server on localhost.
/// Discovers tools from tab ViewModels via reflection — each [McpServerToolType]
/// class's [McpServerTool] methods are automatically registered.
/// </summary>
public class McpServerService : IDisposable
{
    /// <summary>
    /// Optional; every log call is null-conditional, so the service runs without logging.
    /// </summary>
    private readonly ILogger<McpServerService>? _logger;
    private readonly IServiceProvider _appServices;
    /// <summary>
    /// Only sources registered before StartAsync are added to the server's container; later
    /// registrations are ignored until a restart.
    /// </summary>
    private readonly List<object> _toolSources = new();
    private WebApplication? _app;
    private Task? _serverTask;
    private CancellationTokenSource _cts = new();

    /// <summary>
    /// Updated by StartAsync before the server is built, so BaseUrl reflects the requested port
    /// even if startup later fails.
    /// </summary>
    public int Port { get; private set; } = 5959;
    /// <summary>
    /// Cleared on failed start and on stop, so a failed start can be retried.
    /// </summary>
    public bool IsRunning => _app != null;
    public string BaseUrl => $"http://localhost:{Port}";

    public McpServerService(IServiceProvider appServices, ILogger<McpServerService>? logger = null)
    {
        _appServices = appServices;
        _logger = logger;
    }

    /// <summary>
    /// Register a tool source so the MCP server can discover its methods.
    /// </summary>
    public void RegisterToolSource(object viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        _toolSources.Add(viewModel);
        _logger?.LogDebug("Registered tool source: {Type}", viewModel.GetType().Name);
    }

    /// <summary>
    /// Start the MCP server with Streamable HTTP transport.
    /// </summary>
    public async Task StartAsync(int port = 5959)
    {
        // A second call while running is a no-op; the new port argument is ignored.
        if (_app != null)
        {
            _logger?.LogWarning("MCP server is already running");
            return;
        }

        Port = port;

        try
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(options =>
            {
                // Binds loopback only, so the server is not reachable from other machines.
                options.ListenLocalhost(port);
            });

            // Register application services BEFORE building — ASP.NET blocks post-build
            // service registration once the host is built.
            // IServiceProvider.GetRequiredService resolves from the application's DI container.
            // We register them as a singleton forwarding pattern.
            builder.Services.AddSingleton(_appServices.GetRequiredService<McpToolDiscoveryService>());
            // Resolved now from the app container; each throws if that service is missing, and the
            // shared instance is reused, not recreated.
            builder.Services.AddSingleton(_appServices.GetRequiredService<INavigationService>());
            builder.Services.AddSingleton(_appServices.GetRequiredService<CaldaDex.Services.Status.IStatusService>());
            builder.Services.AddSingleton(_appServices.GetRequiredService<IStepFeedbackService>());

            // Register tool source instances as singletons so the MCP server can resolve them.
            foreach (var toolSource in _toolSources)
            {
                // Registered under the concrete runtime type; two sources of the same type both
                // register, and resolution returns the last one.
                builder.Services.AddSingleton(toolSource.GetType(), toolSource);
            }

            // AddMcpServer without options — tools are discovered via assembly scanning
            // ([McpServerToolType] classes with [McpServerTool] methods are found automatically).
            builder.Services.AddMcpServer().WithHttpTransport().WithToolsFromAssembly();

            _logger?.LogInformation("MCP server configured with assembly scanning for [McpServerToolType] classes");

            _app = builder.Build();
            // Empty pattern maps the MCP endpoint at the base URL itself.
            _app.MapMcp(""); // root URL
            _app.MapGet("/health", () => "healthy");

            // Register cancellation to stop the web server gracefully
            _cts.Token.Register(() => _app?.StopAsync());

            // Startup is awaited so bind failures reach the catch below; the shutdown wait is not
            // awaited here and is awaited in StopAsync.
            await _app.StartAsync();
            _serverTask = RunUntilShutdownAsync(_app);

            _logger?.LogInformation("MCP server started on {BaseUrl}", BaseUrl);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to start MCP server on port {Port}", port);
            // Errors from build or launch leave the service not running, then rethrow to the
            // caller.
            if (_app != null) await _app.DisposeAsync();
            _app = null;
            throw;
        }
    }

    /// <summary>
    /// Stop the MCP server gracefully.
    /// </summary>
    public async Task StopAsync()
    {
        if (_app == null) return;

        try
        {
            // Cancel the registered CTS — this triggers the registered action
            // to stop the app and drain the web server.
            await _cts.CancelAsync();

            // The callback started on cancel is not awaited, so an awaited stop is still needed
            // here.
            await _app.StopAsync();

            // Wait for the web server to finish draining connections
            await (_serverTask ?? Task.CompletedTask);

            _app = null;
            _serverTask = null;
            _logger?.LogInformation("MCP server stopped");
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the service is marked not running so it can restart.
            _logger?.LogError(ex, "Error stopping MCP server");
            _app = null;
            _serverTask = null;
        }

        _cts.Dispose();
        _cts = new CancellationTokenSource();
    }

    private static async Task RunUntilShutdownAsync(WebApplication app)
    {
        await app.WaitForShutdownAsync();
        await app.DisposeAsync();
    }

    public void Dispose()
    {
        // The token source is single-use; after Dispose the service cannot be started again.
        _cts.Cancel();
        _cts.Dispose();
        // Blocks synchronously on async disposal.
        _app?.DisposeAsync().AsTask().Wait();
    }
}
