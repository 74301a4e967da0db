using System.Net;
using System.Reflection;
using System.Text;
using CaldaDex.Models.Agent;
using CaldaDex.Models.App;
using CaldaDex.Services;
using CaldaDex.Services.Agent;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Storage;
using CaldaDex.ViewModels;

namespace CaldaDex.Tests.Services.Agent;

public class AgentServiceStreamingTests
{
    /// <summary>
    /// A tool call streamed as server-sent fragments (id and name first, the arguments in pieces)
    /// is put back together, run, and sent back to the model as one call with its arguments.
    /// </summary>
    [Fact]
    public async Task Streamed_Tool_Call_Is_Assembled_From_Fragments()
    {
        var handler = new LlmHandler(
            Sse(
                """{"choices":[{"delta":{"role":"assistant","tool_calls":[{"index":0,"id":"call_1","type":"function","function":{"name":"save_user_memory","arguments":""}}]}}]}""",
                """{"choices":[{"delta":{"tool_calls":[{"index":0,"function":{"arguments":"{\"key\":\"user_"}}]}}]}""",
                """{"choices":[{"delta":{"tool_calls":[{"index":0,"function":{"arguments":"name\",\"value\":\"Ana\"}"}}]}}]}""",
                """{"choices":[{"delta":{},"finish_reason":"tool_calls"}]}"""),
            Sse(
                """{"choices":[{"delta":{"tool_calls":[{"index":0,"id":"call_2","type":"function","function":{"name":"respond_to_user","arguments":"{\"message\":\"Noted, Ana.\"}"}}]},"finish_reason":"tool_calls"}]}"""));
        var memory = new RecordingMemory();
        var mcpTools = new McpContextTools(new McpToolDiscoveryService(new NoNavigation()), new NoStepFeedback());
        var settings = new SettingsService(new AppSettings { LlmEndpointUrl = "http://llm.test/v1/chat/completions", LlmAuthHeaderName = "" });
        var agent = new AgentService(new HttpClient(handler), new AgentToolExecutor(mcpTools, memory), mcpTools,
            settings, DispatchProxy.Create<ISecureStorage, UnusedProxy>(), memory);

        var reply = new StringBuilder();
        await foreach (var piece in agent.SendMessageAsync("Please remember my name is Ana"))
            reply.Append(piece);

        Assert.Equal(("user_name", "Ana"), Assert.Single(memory.Saved));
        Assert.EndsWith("Noted, Ana.", reply.ToString());
        // The second request carries the assembled call in the assistant turn.
        Assert.Contains("""{"key":"user_name","value":"Ana"}""", System.Text.Json.JsonDocument.Parse(handler.Bodies[1])
            .RootElement.GetProperty("messages").EnumerateArray()
            .Single(m => m.TryGetProperty("tool_calls", out _) && m.GetProperty("tool_calls")[0].GetProperty("id").GetString() == "call_1")
            .GetProperty("tool_calls")[0].GetProperty("function").GetProperty("arguments").GetString());
    }

    /// <summary>
    /// A round with a read tool and a respond_to_user that claims an action never taken is
    /// rejected; the retry request still pairs every assistant tool call id with a tool result.
    /// </summary>
    [Fact]
    public async Task Rejected_Success_Claim_Leaves_No_Unpaired_Tool_Call_Ids()
    {
        var handler = new LlmHandler(
            Sse(
                """{"choices":[{"delta":{"role":"assistant","tool_calls":[{"index":0,"id":"call_1","type":"function","function":{"name":"list_windows","arguments":"{}"}},{"index":1,"id":"call_2","type":"function","function":{"name":"respond_to_user","arguments":"{\"message\":\"I've switched to the dark theme.\"}"}}]},"finish_reason":"tool_calls"}]}"""),
            Sse(
                """{"choices":[{"delta":{"tool_calls":[{"index":0,"id":"call_3","type":"function","function":{"name":"respond_to_user","arguments":"{\"message\":\"No theme control is open.\"}"}}]},"finish_reason":"tool_calls"}]}"""));
        var memory = new RecordingMemory();
        var mcpTools = new McpContextTools(new McpToolDiscoveryService(new NoNavigation()), new NoStepFeedback());
        var settings = new SettingsService(new AppSettings { LlmEndpointUrl = "http://llm.test/v1/chat/completions", LlmAuthHeaderName = "" });
        var agent = new AgentService(new HttpClient(handler), new AgentToolExecutor(mcpTools, memory), mcpTools,
            settings, DispatchProxy.Create<ISecureStorage, UnusedProxy>(), memory);

        await foreach (var _ in agent.SendMessageAsync("Please switch to the dark theme")) { }

        Assert.Equal(2, handler.Bodies.Count);
        var messages = System.Text.Json.JsonDocument.Parse(handler.Bodies[1]).RootElement.GetProperty("messages").EnumerateArray().ToList();
        var callIds = messages.Where(m => m.TryGetProperty("tool_calls", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Array)
            .SelectMany(m => m.GetProperty("tool_calls").EnumerateArray().Select(c => c.GetProperty("id").GetString()));
        var resultIds = messages.Where(m => m.GetProperty("role").GetString() == "tool")
            .Select(m => m.GetProperty("tool_call_id").GetString()).ToHashSet();
        Assert.All(callIds, id => Assert.Contains(id, resultIds));
    }

    private static string Sse(params string[] chunks) =>
        string.Concat(chunks.Select(c => $"data: {c}\n\n")) + "data: [DONE]\n\n";

    private sealed class LlmHandler(params string[] responses) : HttpMessageHandler
    {
        public List<string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(responses[Bodies.Count - 1], Encoding.UTF8, "text/event-stream")
            };
        }
    }

    private sealed class RecordingMemory : IUserMemoryService
    {
        public List<(string Key, string Value)> Saved { get; } = new();
        public Task LoadAsync() => Task.CompletedTask;
        public Task<IReadOnlyList<UserMemoryEntry>> GetAllAsync() => Task.FromResult<IReadOnlyList<UserMemoryEntry>>([]);
        public Task SaveAsync(string key, string value) { Saved.Add((key, value)); return Task.CompletedTask; }
        public Task DeleteAsync(string key) => Task.CompletedTask;
        public string BuildPromptSection() => "";
    }

    private sealed class SettingsService(AppSettings settings) : IAppSettingsService
    {
        public AppSettings Settings => settings;
        public bool IsLoaded => true;
        public Task LoadAsync() => Task.CompletedTask;
        public Task ReloadAsync() => Task.CompletedTask;
        public void Clear() { }
    }

    /// <summary>
    /// Secure storage is only read for an auth header, which these settings leave unset.
    /// </summary>
    public class UnusedProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new NotSupportedException(targetMethod?.Name);
    }

    private sealed class NoNavigation : INavigationService
    {
        public ViewModelBase? CurrentPage => null;
        public bool CanGoBack => false;
        public string Title => "";
        public event EventHandler<ViewModelBase>? CurrentPageChanged;
        public event EventHandler<string>? TitleChanged;
        public event EventHandler<bool>? CanGoBackChanged;
        public event EventHandler<bool>? HideRefreshChanged;
        public void NavigateTo(ViewModelBase page, string title) { }
        public void NavigateToMainPage(ViewModelBase page, string title) { }
        public bool GoBack() => false;
        public void ClearStack() { }
        public void NavigateToFlowOrigin() { }
        public void SetFlowOrigin(ViewModelBase originPage, string originTitle) { }
        public void ClearFlowOrigin() { }
    }

    private sealed class NoStepFeedback : IStepFeedbackService
    {
        public Task ShowStepAsync(string description, int currentStep, int totalSteps) => Task.CompletedTask;
    }
}
