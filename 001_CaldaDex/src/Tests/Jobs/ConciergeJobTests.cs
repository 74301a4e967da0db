using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using CaldaDex.Services;
using CaldaDex.Services.Agent;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Storage;
using CaldaDex.Tests.StandIn;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Tests.Jobs;

/// <summary>
/// The Concierge and MCP jobs through AgentChatViewModel, AgentService, AgentToolExecutor,
/// McpContextTools and McpServerService as App.ConfigureServices joins them, with the chat going
/// to the stand-in's /v1/passthrough (CALDADEX_LLM_URL) and user data in a temp folder
/// (XDG_CONFIG_HOME).
/// </summary>
[Collection("StandIn")]
public sealed class ConciergeJobTests : IDisposable
{
    private readonly DirectoryInfo _configHome = Directory.CreateTempSubdirectory("caldadex-concierge-");
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _previousLlmUrl = Environment.GetEnvironmentVariable("CALDADEX_LLM_URL");
    private readonly List<ServiceProvider> _providers = new();

    public ConciergeJobTests(StandInFixture standIn)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome.FullName);
        Environment.SetEnvironmentVariable("CALDADEX_LLM_URL", standIn.Url + "/v1/passthrough");
    }

    public void Dispose()
    {
        foreach (var provider in _providers)
            provider.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Environment.SetEnvironmentVariable("CALDADEX_LLM_URL", _previousLlmUrl);
        _configHome.Delete(true);
    }

    /// <summary>
    /// "remember that I prefer the testnet" sent from the chat: the model asks for
    /// save_user_memory, the fact lands in the user memory file (read back by a fresh service, as
    /// after a restart), and the model's reply about it shows in the chat.
    /// </summary>
    [Fact]
    public async Task Remember_Request_Is_Saved_To_Memory_File_And_Answered()
    {
        var app = await StartAppAsync();
        var chat = app.GetRequiredService<AgentChatViewModel>();

        chat.InputText = "remember that I prefer the testnet";
        await chat.SendMessageCommand.ExecuteAsync(null);

        var reply = chat.Messages.Last();
        Assert.True(reply.IsAssistant);
        Assert.Contains("I prefer the testnet", reply.Content);
        Assert.Contains("Got it", reply.Content);

        var afterRestart = new UserMemoryService();
        await afterRestart.LoadAsync();
        Assert.Contains(await afterRestart.GetAllAsync(), e => e.Value == "I prefer the testnet");
        Assert.True(File.Exists(Path.Combine(_configHome.FullName, "CaldaDex", "user_memory.json")));
    }

    /// <summary>
    /// A returning user's hidden greeting prompt (as App sends it at start) gets a greeting that
    /// names the fact remembered in an earlier run.
    /// </summary>
    [Fact]
    public async Task Returning_Greeting_Mentions_Remembered_Fact()
    {
        var earlierRun = new UserMemoryService();
        await earlierRun.SaveAsync("preferred_network", "testnet");

        var app = await StartAppAsync();
        var chat = app.GetRequiredService<AgentChatViewModel>();

        await chat.SendHiddenPromptAsync(AppStrings.ConciergeReturningGreetingPrompt);

        var greeting = Assert.Single(chat.Messages);
        Assert.True(greeting.IsAssistant);
        Assert.Contains("Welcome back", greeting.Content);
        Assert.Contains("preferred network is testnet", greeting.Content);
    }

    /// <summary>
    /// An external MCP client talks JSON-RPC over HTTP to the app's MCP server: initialize,
    /// tools/list (the context tools), then tools/call list_windows answers from the UI thread.
    /// The headless test session has no desktop lifetime (and it can't be set once the
    /// application is initialised), so no window is open and the answer is the empty-list one.
    /// </summary>
    [Fact]
    public async Task Mcp_Client_Initializes_Lists_Tools_And_Windows()
    {
        var app = await StartAppAsync();
        var mcp = await StartMcpServerAsync(app);
        await using var client = new McpClient(mcp);
        var init = await client.InitializeAsync();
        Assert.NotNull(init["result"]?["serverInfo"]);

        var tools = (await client.CallAsync("tools/list", new JsonObject()))["result"]!["tools"]!.AsArray()
            .Select(t => t!["name"]!.GetValue<string>()).ToList();
        Assert.Contains("list_windows", tools);
        Assert.Contains("invoke_command", tools);

        var listed = ToolText(await client.CallAsync("tools/call",
            new JsonObject { ["name"] = "list_windows", ["arguments"] = new JsonObject() }));
        Assert.Equal("No windows currently visible.", listed);
    }

    /// <summary>
    /// With the Hugging Face page open in the main window, invoke_command over MCP with a command
    /// name that page does not have comes back as an error naming the command.
    /// </summary>
    [Fact]
    public async Task Mcp_Invoke_Of_Unknown_Command_Returns_Error()
    {
        var app = await StartAppAsync();
        app.GetRequiredService<INavigationService>()
            .NavigateTo(app.GetRequiredService<HuggingFaceViewModel>(), "Hugging Face");
        var mcp = await StartMcpServerAsync(app);
        await using var client = new McpClient(mcp);
        await client.InitializeAsync();

        var result = ToolText(await client.CallAsync("tools/call", new JsonObject
        {
            ["name"] = "invoke_command",
            ["arguments"] = new JsonObject
            {
                ["instanceId"] = "page.huggingface",
                ["commandName"] = "no_such_command",
            },
        }));
        var json = JsonNode.Parse(result)!;
        Assert.False(json["success"]!.GetValue<bool>());
        Assert.Equal("Command 'no_such_command' not found on window 'page.huggingface'", json["error"]!.GetValue<string>());
    }

    /// <summary>
    /// The provider App.ConfigureServices builds, then the steps App takes before the Concierge
    /// opens (master password entered, settings loaded).
    /// </summary>
    private async Task<ServiceProvider> StartAppAsync()
    {
        var provider = new App().ConfigureServices();
        _providers.Add(provider);

        provider.GetRequiredService<IMasterPasswordService>().SetMasterPassword("Correct-Horse-1");
        await provider.GetRequiredService<IAppSettingsService>().LoadAsync();
        return provider;
    }

    /// <summary>
    /// As App.StartMcpServerEarlyAsync does, on a free loopback port in place of 5959.
    /// </summary>
    private static async Task<McpServerService> StartMcpServerAsync(IServiceProvider app)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var mcpServer = app.GetRequiredService<McpServerService>();
        mcpServer.RegisterToolSource(app.GetRequiredService<McpContextTools>());
        await mcpServer.StartAsync(port);
        return mcpServer;
    }

    private static string ToolText(JsonNode response) =>
        response["result"]!["content"]!.AsArray()[0]!["text"]!.GetValue<string>();

    /// <summary>
    /// A minimal external MCP client: JSON-RPC posted to the server's base URL (Streamable HTTP),
    /// answers read from JSON or from the event stream's data lines.
    /// </summary>
    private sealed class McpClient(McpServerService server) : IAsyncDisposable
    {
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private string? _sessionId;
        private int _nextId;

        public async Task<JsonNode> InitializeAsync()
        {
            var init = await CallAsync("initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18",
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "job-test", ["version"] = "1.0" },
            });
            using var notify = await PostAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" });
            Assert.True(notify.IsSuccessStatusCode);
            return init;
        }

        public async Task<JsonNode> CallAsync(string method, JsonObject parameters)
        {
            using var response = await PostAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = ++_nextId,
                ["method"] = method,
                ["params"] = parameters,
            });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            if (response.Headers.TryGetValues("Mcp-Session-Id", out var ids))
                _sessionId = ids.First();

            var body = await response.Content.ReadAsStringAsync();
            if (response.Content.Headers.ContentType?.MediaType == "text/event-stream")
            {
                body = string.Join("\n", body.Split('\n')
                    .Where(l => l.StartsWith("data:"))
                    .Select(l => l["data:".Length..].Trim())
                    .Where(l => l.Length > 0)
                    .Last());
            }
            return JsonNode.Parse(body)!;
        }

        private Task<HttpResponseMessage> PostAsync(JsonObject message)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, server.BaseUrl + "/")
            {
                Content = new StringContent(message.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            if (_sessionId != null)
                request.Headers.Add("Mcp-Session-Id", _sessionId);
            return _http.SendAsync(request);
        }

        public async ValueTask DisposeAsync()
        {
            _http.Dispose();
            await server.StopAsync();
        }
    }
}
