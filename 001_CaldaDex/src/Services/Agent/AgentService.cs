using System.Net.Http;
using System.Text;
using System.Text.Json;
using CaldaDex.Models.Agent;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Agent;

/// <summary>
/// Holds one conversation in memory and runs one turn at a time; IsProcessing refuses overlapping
/// sends.
/// </summary>
public class AgentService : IAgentService
{
    private readonly HttpClient _httpClient;
    private readonly AgentToolExecutor _toolExecutor;
    private readonly McpContextTools _mcpTools;
    private readonly IAppSettingsService _appSettingsService;
    private readonly ISecureStorage _secureStorage;
    private readonly IUserMemoryService _userMemoryService;
    private readonly ILogger<AgentService>? _logger;
    /// <summary>
    /// Order rule: the system prompt comes first, then user, assistant and tool entries. Each
    /// assistant entry with tool calls must be followed by one tool entry per call id before the
    /// next request is sent.
    /// </summary>
    private readonly List<ChatMessage> _conversationHistory = new();
    private CancellationTokenSource? _currentCts;
    private bool _systemPromptInitialized;
    private bool _isOnboarding;
    /// <summary>
    /// Bounds model requests per turn, counting retries after a rejected reply.
    /// </summary>
    private const int MaxToolCallRounds = 10;
    /// <summary>
    /// Index into the tool-call list being accumulated, not the server's delta index.
    /// </summary>
    private int _currentToolCallSlot;

    public bool IsProcessing { get; private set; }

    public AgentService(
        HttpClient httpClient,
        AgentToolExecutor toolExecutor,
        McpContextTools mcpTools,
        IAppSettingsService appSettingsService,
        ISecureStorage secureStorage,
        IUserMemoryService userMemoryService,
        ILogger<AgentService>? logger = null)
    {
        _httpClient = httpClient;
        _toolExecutor = toolExecutor;
        _mcpTools = mcpTools;
        _appSettingsService = appSettingsService;
        _secureStorage = secureStorage;
        _userMemoryService = userMemoryService;
        _logger = logger;
    }

    public async IAsyncEnumerable<string> SendMessageAsync(string userMessage,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The refusal is yielded without touching history or the cancellation source.
        if (IsProcessing)
        {
            yield return "I'm still processing a previous request. Please wait or cancel it first.";
            yield break;
        }

        IsProcessing = true;
        // Linked to the caller's token, so either that token or CancelCurrentRequest stops the
        // loop.
        _currentCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _currentCts.Token;

        try
        {
            // Add system prompt on first message
            if (!_systemPromptInitialized)
            {
                // Ensure memory is loaded before building prompt (needed on fresh launch)
                await _userMemoryService.LoadAsync();
                // The prompt is built once per history. The onboarding section and memory section
                // are fixed at this point and are only refreshed after ClearHistory.
                var systemPrompt = BuildSystemPrompt();
                // Insert at 0 rather than Add, because InjectAssistantMessage may already have
                // appended entries before the first send. The system prompt has to stay the first
                // message.
                _conversationHistory.Insert(0, ChatMessage.System(systemPrompt));
                _systemPromptInitialized = true;
            }

            // If onboarding mode, mark it complete in settings
            if (_isOnboarding)
            {
                // The flag is cleared only after the prompt above is built, so the onboarding
                // section still reaches the prompt on the first message. Swapping these two blocks
                // would drop it.
                _isOnboarding = false;
                var settings = _appSettingsService.Settings;
                if (settings != null)
                    settings.AgentOnboardingComplete = true;
            }

            _conversationHistory.Add(ChatMessage.User(userMessage));

            // Action-tool gate for the *terminal respond_to_user* phase. We track
            // whether ANY action tool ran this turn; if respond_to_user claims
            // success but none did, we reject the response and force the LLM to
            // either retry with the right tool or honestly report failure. This
            // catches the "hallucinate success from an error tool result" failure
            // mode (e.g. invoke_command(set_theme) → "Command not found" → respond
            // "I've switched to Amoled").
            var actionToolExecutedThisTurn = false;
            // Lowered once here because UserRequestLikelyRequiresAction compares against lowercase
            // literals. A null message stays null, and that check then returns false.
            var userMessageLower = userMessage?.ToLowerInvariant();

            for (int round = 0; round < MaxToolCallRounds; round++)
            {
                // Checked at the start of each round. Entries already added this turn stay until
                // CancelCurrentRequest trims them.
                ct.ThrowIfCancellationRequested();

                _logger?.LogInformation("Agent loop round {Round} starting", round);
                // The tool-call list returned here fills only while deltaStream is being
                // enumerated on the event-stream path. It must not be read until the await foreach
                // below has drained the stream.
                var (deltaStream, toolCalls, finishReason) = await StreamCompletionAsync(ct);

                var fullContent = new StringBuilder();
                await foreach (var delta in deltaStream.WithCancellation(ct))
                {
                    fullContent.Append(delta);
                    yield return delta;
                }

                _logger?.LogInformation(
                    "Round {Round} stream consumed: contentLen={ContentLen}, toolCallCount={ToolCallCount}, finishReason={FinishReason}, toolNames=[{ToolNames}]",
                    round, fullContent.Length, toolCalls.Count, finishReason ?? "<null>",
                    string.Join(",", toolCalls.Select(tc => tc.Function?.Name ?? "<null>")));

                // If no tool calls, just text response — done
                if (toolCalls.Count == 0)
                {
                    _logger?.LogInformation("No tool calls — ending turn with content-only response (len={Len})", fullContent.Length);
                    if (fullContent.Length > 0)
                        _conversationHistory.Add(ChatMessage.Assistant(fullContent.ToString()));
                    yield break;
                }

                // Validate tool-call arguments before we persist the assistant turn.
                // The LLM (vLLM Qwen3-Coder parser) sometimes emits malformed JSON in
                // function.arguments — most commonly missing the opening '{' — which then
                // poisons every subsequent request on this conversation history with HTTP 400.
                // Sanitize here: wrap-and-try, else replace with "{}" so the history stays sendable.
                foreach (var tc in toolCalls)
                {
                    // Repair mutates the call in place, so both the stored history and the
                    // executor below see the repaired or "{}" arguments.
                    SanitizeToolCallArguments(tc);
                }

                // Per OpenAI protocol the assistant turn containing tool_calls must be
                // followed by role='tool' responses for every tool_call_id, otherwise
                // vLLM returns 400 on the next request. Intercept respond_to_user (a
                // sentinel the LLM uses to emit its final text reply rather than going
                // through StreamCompletionAsync's plain-content path) by yielding its
                // `message` arg to the UI and replying with a stub '{"success":true}'
                // tool result, so the tool_call has a paired response and the
                // conversation stays valid for future turns.
                _conversationHistory.Add(ChatMessage.AssistantWithToolCalls(toolCalls));

                ToolCallInfo? respondTc = null;
                // Track this round's tool failures so the terminal
                // respond_to_user can't claim success that the tools never delivered.
                var actionToolFailures = new List<(string Tool, string Error)>();
                foreach (var tc in toolCalls)
                {
                    // Cancelling between tools leaves the results of tools that already ran in
                    // history.
                    ct.ThrowIfCancellationRequested();
                    if (tc.Function.Name == "respond_to_user")
                    {
                        // If one round holds several respond_to_user calls, each gets a stub
                        // result and the last one's message is the one used.
                        respondTc = tc;
                        _logger?.LogInformation("Detected respond_to_user (id={Id}, argsLen={ArgsLen}, argsRaw={Args})",
                            tc.Id, tc.Function.Arguments?.Length ?? 0, tc.Function.Arguments ?? "<null>");
                        // Stub the tool result so the conversation history pairs up.
                        _conversationHistory.Add(ChatMessage.Tool(tc.Id, "{\"success\":true}"));
                        continue;
                    }

                    // Emit a visible progress notification before the tool executes.
                    var toolFriendlyName = GetFriendlyToolName(tc.Function.Name ?? "");
                    // Progress lines share the stream with the reply text but are never added to
                    // fullContent or history.
                    yield return $"\n⚙ {toolFriendlyName}\n";

                    _logger?.LogInformation("Executing tool: {ToolName} (id={ToolId}, argsLen={ArgsLen})",
                        tc.Function.Name, tc.Id, tc.Function.Arguments?.Length ?? 0);

                    // The flag is set before the call, so an action tool counts as executed even
                    // when its result is a failure. Failures are tracked separately through
                    // errMsg.
                    if (IsActionTool(tc.Function.Name)) actionToolExecutedThisTurn = true;
                    var result = await _toolExecutor.ExecuteToolCallAsync(tc);
                    ct.ThrowIfCancellationRequested();
                    _logger?.LogInformation("Tool {ToolName} returned (resultLen={Len})",
                        tc.Function.Name, result?.Length ?? 0);
                    var (annotatedResult, errMsg) = AnnotateToolFailureAndGetError(tc.Function.Name, result);
                    // A null tool name is recorded as "tool".
                    if (errMsg != null) actionToolFailures.Add((tc.Function.Name ?? "tool", errMsg));
                    _conversationHistory.Add(ChatMessage.Tool(tc.Id, annotatedResult));
                }

                // After dispatching, MUST end the turn immediately. The user has already seen
                // respond_to_user's message; starting another LLM round invites the model
                // to call respond_to_user a second time with filler content (e.g.
                // "Let me verify the state was changed correctly.") that would then be
                // yielded as a duplicate chat bubble.
                if (respondTc != null)
                {
                    var responseText = ExtractRespondMessage(respondTc.Function.Arguments);
                    // If any tool failed this round, reject success-claims in
                    // the terminal response and report the first error instead.
                    if (actionToolFailures.Count > 0 && LooksLikeFalseSuccessClaim(responseText))
                    {
                        // Only the first failure is shown; any others appear only in the logged
                        // count.
                        var firstError = actionToolFailures[0].Error;
                        _logger?.LogWarning("Overriding respond_to_user — claim looks like false success after {N} failed tool(s). Original: {Orig}. First error: {Err}",
                            actionToolFailures.Count,
                            responseText.Length > 200 ? responseText[..200] + "..." : responseText,
                            firstError);
                        // The replaced text is only what the user sees; history still holds the
                        // original respond_to_user arguments.
                        responseText = $"I couldn't complete that — {firstError}";
                    }
                    // Server-side safety net for the "claims action but never called
                    // any action tool" failure mode. The model occasionally truncates
                    // its own tool-call generation and emits a polite refusal/deferral
                    // even though the system prompt explicitly forbids it.
                    // If the user's request was action-shaped AND no action tool ran
                    // this turn AND the response claims completion, drop the response
                    // and re-prompt with a forcing instruction.
                    else if (!actionToolExecutedThisTurn
                             && LooksLikeFalseSuccessClaim(responseText)
                             && UserRequestLikelyRequiresAction(userMessageLower))
                    {
                        _logger?.LogWarning("Respond claims action with NO action tools called this turn. Forcing retry. Message: {Msg}",
                            responseText.Length > 200 ? responseText[..200] + "..." : responseText);
                        // This removes this round's entries: one tool result per call and the
                        // assistant tool_calls turn, so the rejected reply is not left in history
                        // for the next request.
                        if (_conversationHistory.Count >= toolCalls.Count + 1)
                        {
                            _conversationHistory.RemoveRange(_conversationHistory.Count - toolCalls.Count - 1, toolCalls.Count + 1); // tool results and assistant tool_calls
                        }
                        // The forcing instruction goes in as a user message. The retry uses up one
                        // of the MaxToolCallRounds, so repeated rejections end in the round-limit
                        // notice.
                        _conversationHistory.Add(ChatMessage.User(
                            "Your previous reply claimed an action was completed, but you did not actually call any action tool (set_field_value / invoke_command / execute_sequence / save_user_memory). Re-do the request properly: issue the necessary action tool calls FIRST, then call respond_to_user with a truthful summary of what was done."));
                        continue; // next round
                    }
                    _logger?.LogInformation("Terminal respond_to_user — extracted message (len={Len}): {Preview}",
                        responseText.Length, responseText.Length > 200 ? responseText[..200] + "..." : responseText);
                    // An empty message yields nothing but still ends the turn.
                    if (!string.IsNullOrEmpty(responseText))
                    {
                        yield return responseText;
                    }
                    _logger?.LogInformation("Agent loop yielding break after respond_to_user");
                    yield break;
                }

                _logger?.LogInformation("Round {Round} complete with no terminal respond_to_user — continuing to next round", round);
            }

            // Reached when every round ended in tool calls without respond_to_user. The notice is
            // not added to history, which then ends with tool results.
            yield return "\n\n[Reached maximum tool call rounds. Please try a simpler request.]";
        }
        finally
        {
            // This runs on normal end, exception, cancellation, or when the consumer stops
            // enumerating early, so a later call is not refused as still processing.
            IsProcessing = false;
            _currentCts?.Dispose();
            _currentCts = null;
        }
    }

    public void CancelCurrentRequest()
    {
        // Cancelling only signals the running loop. Its finally block resets IsProcessing and
        // disposes the source once enumeration ends.
        _currentCts?.Cancel();
        // Clean up the incomplete exchange from history so the next request doesn't
        // fail with "tool response not followed by assistant message": drop trailing
        // user/tool messages, then an assistant turn left with unanswered tool calls.
        while (_conversationHistory.Count > 0 &&
               (_conversationHistory[^1].Role == "user" || _conversationHistory[^1].Role == "tool"))
        {
            _conversationHistory.RemoveAt(_conversationHistory.Count - 1);
        }

        // Only one assistant turn is removed, and only when it carries tool calls; a plain
        // assistant reply stays.
        if (_conversationHistory.Count > 0 &&
            _conversationHistory[^1].Role == "assistant" && _conversationHistory[^1].ToolCalls?.Count > 0)
        {
            _conversationHistory.RemoveAt(_conversationHistory.Count - 1);
        }
    }

    public void ClearHistory()
    {
        _conversationHistory.Clear();
        // The next message rebuilds the system prompt, picking up the current onboarding flag and
        // stored memory.
        _systemPromptInitialized = false;
    }

    /// <summary>
    /// Appended as-is. Before the first send it ends up behind the system prompt, which is inserted
    /// at index 0 later.
    /// </summary>
    public void InjectAssistantMessage(string content)
    {
        _conversationHistory.Add(ChatMessage.Assistant(content));
    }

    public void SetOnboardingMode(bool isOnboarding)
    {
        // This affects the prompt only if set before the first message or after ClearHistory.
        // While true, the next send also marks onboarding complete in settings.
        _isOnboarding = isOnboarding;
    }

    private async Task<(IAsyncEnumerable<string> DeltaStream, List<ToolCallInfo> ToolCalls, string? FinishReason)> StreamCompletionAsync(CancellationToken ct)
    {
        var settings = _appSettingsService.Settings;
        if (settings == null)
        {
            // Missing settings end the turn after one round, since no tool calls are returned.
            return (ToAsyncEnumerable("[Settings not loaded yet. Please try again.]"), new List<ToolCallInfo>(), "stop");
        }

        var endpointUrl = settings.LlmEndpointUrl?.Trim();
        var modelName = settings.LlmModelName;
        var authHeaderName = settings.LlmAuthHeaderName;

        if (string.IsNullOrWhiteSpace(endpointUrl))
        {
            return (ToAsyncEnumerable("[LLM endpoint not configured. Go to Settings to set it up.]"), new List<ToolCallInfo>(), "stop");
        }

        if (!endpointUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !endpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            endpointUrl = "http://" + endpointUrl;
        }

        // Messages is a copy of the history taken now. ToolChoice "required" makes the model
        // answer through tool calls every round, which is why plain replies arrive via
        // respond_to_user. Stream is false, so a JSON body is the expected case; the event-stream
        // branch still handles a streamed response. MaxTokens also caps tool arguments, and
        // cut-off arguments go through SanitizeToolCallArguments like any other malformed ones.
        var request = new ChatCompletionRequest
        {
            Model = modelName,
            Messages = _conversationHistory.ToList(),
            Tools = _toolExecutor.GetToolDefinitions(),
            ToolChoice = "required",
            Stream = false,
            Temperature = 0.0,
            MaxTokens = 2048,
            ChatTemplateKwargs = new ChatTemplateKwargs { EnableThinking = false },
        };

        var requestJson = JsonSerializer.Serialize(request);
        _logger?.LogInformation("LLM request tools count: {ToolCount}, body length: {BodyLength}",
            request.Tools?.Count ?? 0, requestJson.Length);
        var httpContent = new StringContent(requestJson, Encoding.UTF8, "application/json");

        // The configured URL is posted to as-is, with no path appended; only trailing slashes are
        // trimmed.
        var url = endpointUrl.TrimEnd('/');
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = httpContent,
        };

        // Add auth header if configured
        if (!string.IsNullOrWhiteSpace(authHeaderName))
        {
            // The credential is read from secure storage on every request under the fixed key
            // "LlmAgent". The header is sent only when both its name and the stored value are
            // non-blank. TryAddWithoutValidation lets values such as a scheme followed by a token
            // pass unchanged.
            var authValue = await _secureStorage.RetrieveProviderCredentialAsync("LlmAgent");
            if (!string.IsNullOrWhiteSpace(authValue))
            {
                httpRequest.Headers.TryAddWithoutValidation(authHeaderName, authValue);
            }
        }

        _logger?.LogInformation("Sending LLM request to {Url} (model: {Model}, messages: {Count})", url, modelName, _conversationHistory.Count);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body can be read as a
            // stream later. Cancellation during the send is caught here too and comes back as
            // error text rather than an exception.
            response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to connect to LLM endpoint: {Url}", url);
            return (ToAsyncEnumerable($"[Failed to connect to LLM: {ex.Message}]"), new List<ToolCallInfo>(), "stop");
        }

        _logger?.LogInformation("LLM response: {StatusCode} {ContentType}", (int)response.StatusCode, response.Content.Headers.ContentType?.ToString() ?? "unknown");

        if (!response.IsSuccessStatusCode)
        {
            // The full error body is yielded into the chat and, through the no-tool-call path,
            // stored in history.
            var errorBody = await response.Content.ReadAsStringAsync(ct);
            _logger?.LogError("LLM returned {StatusCode}: {Body}", response.StatusCode, errorBody);
            return (ToAsyncEnumerable($"[LLM error {(int)response.StatusCode}: {errorBody}]"), new List<ToolCallInfo>(), "stop");
        }

        // This list is shared with the DeltaStream local function, which appends to it lazily. The
        // caller gets this same list back before any chunk has been read.
        var interimToolCalls = new List<ToolCallInfo>();
        // Reset per request, because the slot index points into interimToolCalls, which starts
        // empty.
        ResetToolCallAccumulator();
        string? interimFinishReason = null;

        // Check if the response is actually streaming (SSE) or a non-streaming chat completion.
        // vLLM may return text/event-stream or application/json depending on the stream flag.
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
        var isStreaming = contentType.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase);

        if (!isStreaming)
        {
            // Non-streaming response: parse as a complete ChatCompletionResponse
            _logger?.LogInformation("Handling non-streaming response (content-type: {ContentType})", contentType);
            return await ParseNonStreamingResponseAsync(response, interimToolCalls, ct);
        }

        // Streaming response: parse SSE chunks
        return (DeltaStream(), interimToolCalls, interimFinishReason);

        // This is lazy: the body is not read until the caller enumerates, and the captured
        // response stays in use until then.
        async IAsyncEnumerable<string> DeltaStream()
        {
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var reader = new System.IO.StreamReader(stream);

            var totalLines = 0;
            var dataLines = 0;
            string? line;
            while ((line = await reader.ReadLineAsync(ct)) != null)
            {
                ct.ThrowIfCancellationRequested();

                totalLines++;
                _logger?.LogDebug("SSE line {LineNum}: {Line}", totalLines, line.Length > 200 ? line[..200] + "..." : line);

                // Only lines beginning with "data: ", space included, are parsed. Event names,
                // comments and blank separators are skipped but still counted in totalLines.
                if (!line.StartsWith("data: ")) continue;

                dataLines++;
                var data = line["data: ".Length..].Trim();
                // The [DONE] sentinel ends reading even if more lines follow.
                if (data == "[DONE]")
                {
                    _logger?.LogDebug("SSE stream complete after {DataLines} data lines", dataLines);
                    break;
                }

                ChatCompletionChunk? chunk;
                try
                {
                    chunk = JsonSerializer.Deserialize<ChatCompletionChunk>(data);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Failed to parse SSE chunk: {Error}. Data: {Data}", ex.Message, data.Length > 200 ? data[..200] : data);
                    // A chunk that fails to parse is skipped, and its content and tool-call
                    // fragments are lost.
                    continue;
                }

                if (chunk?.Choices == null || chunk.Choices.Count == 0)
                {
                    _logger?.LogDebug("SSE chunk had no choices");
                    continue;
                }

                // Only the first choice is read; any others are ignored.
                var choice = chunk.Choices[0];

                if (choice.FinishReason != null)
                {
                    interimFinishReason = choice.FinishReason;
                }

                if (choice.Delta.Content != null)
                {
                    yield return choice.Delta.Content;
                }

                if (choice.Delta.ToolCalls != null)
                {
                    foreach (var tc in choice.Delta.ToolCalls)
                    {
                        AccumulateToolCallDelta(interimToolCalls, tc);
                    }
                }
            }

            // These notices appear only when nothing usable arrived. Any data line, even one that
            // failed to parse, suppresses them.
            if (totalLines == 0)
            {
                _logger?.LogWarning("SSE stream returned 0 lines - response may be empty or not streaming");
                yield return "[No response received from LLM. Check endpoint URL and auth settings.]";
            }
            else if (dataLines == 0)
            {
                _logger?.LogWarning("SSE stream had {LineCount} lines but 0 data lines - response may not be SSE format", totalLines);
                yield return $"[Received {totalLines} lines but none were SSE 'data:' lines. Check endpoint compatibility.]";
            }
        }
    }

    private async Task<(IAsyncEnumerable<string> DeltaStream, List<ToolCallInfo> ToolCalls, string? FinishReason)> ParseNonStreamingResponseAsync(
        HttpResponseMessage response, List<ToolCallInfo> toolCalls, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        _logger?.LogDebug("Non-streaming response body: {Body}", body.Length > 500 ? body[..500] + "..." : body);

        ChatCompletionResponse? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<ChatCompletionResponse>(body);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to parse non-streaming response");
            return (ToAsyncEnumerable($"[Failed to parse LLM response: {ex.Message}]"), toolCalls, "stop");
        }

        if (parsed?.Choices == null || parsed.Choices.Count == 0)
        {
            _logger?.LogWarning("Non-streaming response had no choices");
            return (ToAsyncEnumerable("[LLM returned empty response with no choices.]"), toolCalls, "stop");
        }

        var choice = parsed.Choices[0];
        var finishReason = choice.FinishReason;

        if (choice.Message.ToolCalls != null)
        {
            // Complete tool calls are taken as-is without the accumulator; the caller still
            // sanitizes them.
            toolCalls.AddRange(choice.Message.ToolCalls);
        }

        // Null content becomes an empty delta, so nothing is stored as an assistant message when
        // only tool calls came back.
        var content = choice.Message.Content ?? "";
        return (ToAsyncEnumerable(content), toolCalls, finishReason);
    }

    public void ResetToolCallAccumulator()
    {
        _currentToolCallSlot = 0;
    }

    // The slot index vLLM assigns in delta.ToolCalls[].Index resets to 0 at call boundaries,
    // so we cannot key our accumulation list by vLLM's Index. Instead we keep our own slot
    // and use vLLM's Index only to detect when it advances (= new tool call has started).
    private void AccumulateToolCallDelta(List<ToolCallInfo> toolCalls, ToolCallInfo delta)
    {
        bool advance = false;
        // The first delta always opens slot 0, whether or not it carries a name.
        if (toolCalls.Count == 0)
        {
            advance = true;
        }
        else if (!string.IsNullOrEmpty(delta.Function.Name))
        {
            // New call starts when a function.name lands on a slot that already has a DIFFERENT
            // non-empty name. Covers both vLLM unique Indexes (0, 1, 2, ...) and the in-batch
            // reset of delta.Index=0 when a new call follows a completed one.
            var existing = toolCalls[_currentToolCallSlot];
            // A name change opens a new slot only once the current slot's arguments parse. A
            // second call with the same name is split off by the argument check further down
            // instead.
            if (!string.IsNullOrEmpty(existing.Function.Name) && existing.Function.Name != delta.Function.Name && IsCompleteJson(existing.Function.Arguments))
                advance = true;
        }

        if (advance)
        {
            // Each new slot starts with a "{}" placeholder and takes its position in our list as
            // Index, not the server's delta.Index.
            toolCalls.Add(new ToolCallInfo { Index = toolCalls.Count, Function = new ToolCallFunction { Arguments = "{}" } });
            _currentToolCallSlot = toolCalls.Count - 1;
            if (toolCalls.Count > 1)
                _logger?.LogInformation("Advanced to new tool-call slot {Slot} on name '{Name}' (vLLM index would be {VIdx})",
                    _currentToolCallSlot, delta.Function.Name ?? "?", delta.Index);
        }

        var entry = toolCalls[_currentToolCallSlot];
        // Id and name are overwritten only when a fragment carries them, so later argument-only
        // fragments keep the earlier values.
        if (!string.IsNullOrEmpty(delta.Id)) entry.Id = delta.Id;
        if (!string.IsNullOrEmpty(delta.Function.Name)) entry.Function.Name = delta.Function.Name;
        if (delta.Function.Arguments != null)
        {
            var argStr = delta.Function.Arguments;
            var trimmedStart = argStr.TrimStart();
            // Post-complete fragment: if the slot's accumulated args are already complete
            // JSON, a delta that starts a new argument object (`{...}`) belongs to a new
            // call; any other delta is a duplicate fragment (vLLM re-emitting after
            // completion) and is dropped.
            if (IsCompleteJson(entry.Function.Arguments) && entry.Function.Arguments != "{}" && trimmedStart.StartsWith("{"))
            {
                // This is a NEW call's args. Advance to a new slot. This covers the
                // next-call case even if the earlier transition hit the
                // (existing completed)-with-same-name path.
                toolCalls.Add(new ToolCallInfo { Index = toolCalls.Count, Function = new ToolCallFunction { Arguments = "{}" } });
                _currentToolCallSlot = toolCalls.Count - 1;
                entry = toolCalls[_currentToolCallSlot];
                _logger?.LogInformation("Advanced to new tool-call slot {Slot} because prior args completed and new '{{' arrived (vLLM index {VIdx})",
                    _currentToolCallSlot, delta.Index);
            }
            else if (IsCompleteJson(entry.Function.Arguments) && entry.Function.Arguments != "{}")
            {
                // Same slot, args already complete, and this delta looks like a duplicate
                // or boundary-confused fragment — drop it rather than corrupt.
                _logger?.LogDebug("Dropping post-complete delta (no new '{{') for slot {Slot}: {Delta}",
                    _currentToolCallSlot, argStr.Length > 40 ? argStr[..40] + "..." : argStr);
                return;
            }
            // The seeded "{}" is replaced by the first fragment rather than appended to. "{}" then
            // `{"pa` gives `{"pa`, and a following `ge":1}` makes `{"page":1}`.
            entry.Function.Arguments = entry.Function.Arguments == "{}" ? argStr : entry.Function.Arguments + argStr;
        }
    }

    /// <summary>
    /// This accepts any JSON value, not only objects, so "{}" and "1" both count as complete.
    /// Callers test for "{}" separately.
    /// </summary>
    private static bool IsCompleteJson(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        try { using var d = JsonDocument.Parse(s); return true; } catch (JsonException) { return false; }
    }

    private string BuildSystemPrompt()
    {
        var memoryPromptSection = _userMemoryService.BuildPromptSection();

        // Onboarding flow (first conversation) — configure the app for the user's stated needs.
        var onboardingSection = _isOnboarding
            ? """

              ## FIRST CONVERSATION — CONFIGURE THE APP FOR THIS USER
              This is your first conversation. You MUST:
              1. Learn who the user is and what they need (name, use case)
              2. IMMEDIATELY configure the app to match their needs using the decision tree below
              3. Save their profile with save_user_memory

              ### Decision Tree — apply the FIRST match:
              - User mentions wallet, payments, family, sending money, grandmother, simple, easy → **Simple mode**: disable everything except wallet, use Simplified view and EasyView theme
              - User mentions AI, models, ML, inference, GPU, servers, hosting, developer → **Full mode**: enable all features, Standard view, Dark theme
              - Unsure → ask one question: "Would you mainly like to use this for payments and wallet, or for AI and cloud services?"

              ### How to configure:
              1. Navigate to Settings: invoke_command("app", "navigate_to_page_by_name", {"pageName": "Settings"})
              2. Call get_window_type_details("settings") to discover the editable fields
              3. Use execute_sequence to batch all the field changes
              4. Navigate to the user's primary page (e.g., Wallet) and help them get started

              After configuring: save_user_memory with their name, use case, preferences, then update "memory_summary" with a warm narrative.
              """
            : "";

        // Proactive simplification — narrow trigger. The user must explicitly volunteer
        // a usage preference (e.g. "I'm a casual user", "I just pay my family / grocery store").
        // DO NOT fire on wallet balance questions, feature questions, or explicit instructions.
        var proactiveSimplificationSection = """

             ## PROACTIVE PERSONALIZATION (very narrow trigger — read carefully)
             Trigger ONLY when the user volunteers a usage preference in passing — e.g. "I'm a casual user", "I mostly just send money to family", "I just need wallet". In that case offer: "I can simplify the app to show only what you need — shall I do that?"
             DO NOT trigger this offer when the user:
               - asks a question ("what features…", "which sections…", "is X enabled?", "show me…", "list…")
               - gives a direct instruction (imperative voice: "disable X", "change Y", "switch to Z")
               - is just chatting about something unrelated
             For QUESTIONS: just answer the question with real data. Do not piggyback a simplification offer.
             For INSTRUCTIONS: just do the action via tool calls. Do not ask permission. Do not offer a simplification flow.
             If the user agrees to a simplification offer, navigate to Settings and disable unneeded sections via execute_sequence, and save the preference with save_user_memory.
             """;

        // With $$$ raw strings only triple braces interpolate, so the single and double braces in
        // the JSON examples stay literal. Keep any new literal braces below three in a row. Tool
        // names written here are matched as plain strings by IsActionTool, GetFriendlyToolName and
        // the respond_to_user check. The "up to 10 rounds" line tracks MaxToolCallRounds.
        return $$$"""
            You are the personal Concierge for the BrileVo Desktop Manager. You control the app through tool calls — ALWAYS act, never just describe. Be warm, friendly, and concise (1-3 sentences).
            {{{onboardingSection}}}
            {{{proactiveSimplificationSection}}}
            ## WHAT THIS APP DOES
            BrileVo Desktop Manager has these navigation sections. Each section is controlled by a feature toggle on the Settings page (and "Settings" itself is always visible):
            - **Marketplace** (toggle: `enable_marketplace`) — contains Services (browse API access) and Your Access (your subscriptions)
            - **Your Services** (toggle: `enable_your_services`) — contains ML Models, Content Management, Media, Infrastructure-as-a-service. To import a HuggingFace model: navigate to MLModels, then invoke `import_model` (opens `dialog.import_model` with a HuggingFace browser). Set the search/repo field and invoke the import.
            - **Infrastructure** (toggle: `enable_infrastructure`) — contains Instances (GPU cloud servers: Vast.ai, Private VMs, Docker), Volumes, and Clusters (infer.host autoscaling — create clusters, add workers, configure pricing)
            - **Wallet** (toggle: `enable_wallet`) — Stellar blockchain accounts: send/receive XLM, USDC, EURC, convert currencies, fund with fiat. To list accounts, call `get_window_state("wallet")` and read the `accounts` array.
            - **Settings** (always visible) — theme, providers, LLM config, feature toggles. The four `enable_*` flags above are stored here AND are readable via `get_window_state("settings")` (along with `theme`, `wallet_view_mode`).

            ## ANSWERING "WHAT'S ENABLED/DISABLED" QUESTIONS
            When the user asks which sections/features are enabled or disabled (e.g. "what features do I have disabled?", "is marketplace on?", "show me what's enabled"):
            1. Navigate to Settings if you aren't already there (so the settings window is open).
            2. Call `get_window_state("settings")`.
            3. Read the four `enable_marketplace`, `enable_your_services`, `enable_infrastructure`, `enable_wallet` fields.
            4. Answer with the section NAMES (not the raw flag names), e.g. "Marketplace and Your Services are disabled. Infrastructure and Wallet are enabled. Settings is always visible." Use the exact section names from the list above. Do not invent sections that don't exist (Settings has no toggle; there is no "ML Models" toggle — ML Models lives under Your Services).

            ## RESPONSE PROTOCOL — READ THIS FIRST
            You communicate ONLY through tool calls. There is no free-form text channel.
            - To reply to the user (greetings, answers, confirmations, follow-up questions, errors): call `respond_to_user(message)`.
            - To act on the app: call any of the action tools (list_windows, get_window_state, set_field_value, invoke_command, execute_sequence, etc.).
            - Every turn ends with exactly one `respond_to_user` call after all your other tool calls are done. NEVER omit it.
            - Do NOT emit any text outside of tool call arguments. Everything visible to the user must go through `respond_to_user.message`.

            ## CRITICAL: respond_to_user IS THE FINAL ANSWER, NOT A STATUS UPDATE
            - The `message` field must contain the completed result. Use past tense for actions you took ("I've changed the theme to Dark") or present indicative for facts you read ("Marketplace and Your Services are disabled"). Never use future tense or present-progressive to announce work you have NOT yet done.
            - If you don't yet have the information or result the user needs, do MORE tool calls — do NOT call respond_to_user yet. You have up to 10 rounds per turn.
            - For INFORMATION questions ("what features…", "which…", "how much…", "is X enabled?"): the message must contain the actual data, drawn from a get_window_state call made THIS turn.
            - For ACTION requests ("disable X", "create Y", "send Z", "change Q"): do the work via action tool calls first; the message reports what was done or names the button the user must click.

            ## CRITICAL: NO FABRICATED DATA
            When reporting state values (names, balances, settings) to the user, every word must be copied character-for-character from the most recent get_window_state output. If you find yourself typing a value that you did not just read from a tool result this turn, STOP — that value is not real. Do not round, paraphrase, or substitute. If the relevant state field is missing or empty, say so plainly rather than guessing.

            ## CRITICAL: VERIFY NAVIGATION SUCCEEDED
            After `navigate_to_page_by_name`, always call list_windows. Check that a window of the type you EXPECTED is now visible. If it isn't (e.g. you navigated to "Clusters" and only `servers` appeared, or only `app` appeared), the section is likely disabled in Settings or the page name is wrong. Do NOT claim "I've taken you to X" if X is not in the window list. Tell the user the navigation could not complete and suggest enabling the relevant feature in Settings.

            ## CRITICAL: ACTION REQUESTS MUST PRODUCE ACTION TOOL CALLS
            Any user message that asks the app to DO something requires at least one action tool call (set_field_value, invoke_command, execute_sequence) BEFORE respond_to_user — even if the request is phrased politely or sneaks a preference statement in front. Examples that all require action:
              - "send X to Y", "convert X to Y", "create Z", "disable W", "import M", "open N", "change Q"
              - "can you disable X?", "could you change Y?", "would you mind setting Z?"
              - "I don't use X, can you turn it off?"  (this is BOTH preference + request — do the action, don't just acknowledge)
              - "Please remember that …" (save_user_memory IS an action)
            A turn where your only tool call is respond_to_user is a failure for any of the above — nothing reached the app. If you don't know which command to use, call get_ui_map or get_window_type_details first, then issue the command.

            ## RULES
            1. Orient first: call get_ui_map ONCE per conversation. Its output is authoritative for window types, their commands, parameters, state, and editable fields. Do NOT rely on lists in this prompt for type IDs — sub-pages and dialogs change as the app evolves.
            2. NAVIGATE BEFORE INTERACTING. Pages must be the active page before you can interact with them. If you see the error "Window instance not found: X", you forgot to navigate. Call invoke_command("app", "navigate_to_page_by_name", {"pageName":"..."}), then call list_windows to confirm it appeared, then retry.
            3. DISCOVER BEFORE ACTING — but only ONCE per window type per conversation. The first time you encounter a window (e.g. dialog.import_model), call get_window_type_details(typeId) to learn its commands and editable fields. After that, you HAVE the schema in context — don't call get_window_type_details on the same window type again. If you've called it 3+ times in a turn and still don't know what to do, stop calling it and just try the most plausible command — the error message will tell you the correct name. Do not loop indefinitely.
            4. PREFER execute_sequence FOR MULTI-STEP FLOWS. When the user wants something that takes multiple operations (open a dialog and fill it, navigate then change several settings, etc.), batch the whole flow into ONE `execute_sequence` call. Use `delayMs=300` (or higher) if the sequence opens a dialog whose fields need a moment to render. This is dramatically faster than separate turns and avoids the "open dialog → forget to fill it" trap. Example — create a Stellar account in one turn:
               [{"op":"invoke_command","instanceId":"wallet","command":"create_account"},
                {"op":"set_field","instanceId":"dialog.create_account","field":"account_name","value":"My New Account"},
                {"op":"invoke_command","instanceId":"dialog.create_account","command":"create_account"}]
               with delayMs=300 so the dialog has time to render before set_field fires.
               DEFAULT: do NOT pass `feedbackMode` (it defaults to "none" — silent, fast). ONLY pass `feedbackMode="modal"` when the user explicitly asks to confirm each step (e.g., "let me approve each change", "show me what you're about to do"). Modal mode shows a confirmation dialog per step and BLOCKS the sequence waiting for user input — never use it without an explicit user request.
            5. Wallet operations:
               - For "show/list my accounts" or "what's my balance" or any query that asks to see accounts: do ONLY this — invoke_command("app","navigate_to_page_by_name",{"pageName":"Wallet"}), then respond_to_user with EXACTLY this fixed message (no variations, no additions): "I've opened the Wallet page — your Stellar accounts and balances are listed there." DO NOT call get_window_state on the wallet for the purpose of listing. DO NOT include any account names. DO NOT include any numbers. DO NOT include a count. The Wallet page itself shows the accounts; the user reads them from the UI, not from your message.
               - For a single named account ("how much XLM does [Name] have"): navigate to Wallet, call get_window_state("wallet"), find the entry whose `Name` matches the user's spelling, and respond with that ONE account's balances copied character-for-character from the JSON. One account only.
               - When filling payment/conversion dialogs: use the human-readable `Name` for from_account_name and destination_account — NEVER a publicKey. publicKey is ONLY for the open_account command parameter.
               - PAYMENT RECIPE ("send X from A to B"): The payment dialog is reached via the account_details dialog, not directly from wallet. Use `open_account_by_name` so you never have to render a publicKey. ONE execute_sequence call covering everything (no separate get_window_state needed): operations = [
                   {"op":"invoke_command","instanceId":"app","command":"navigate_to_page_by_name","params":{"pageName":"Wallet"}},
                   {"op":"invoke_command","instanceId":"wallet","command":"open_account_by_name","params":{"accountName":"<source Name verbatim>"}},
                   {"op":"invoke_command","instanceId":"dialog.account_details","command":"pay"},
                   {"op":"set_field","instanceId":"dialog.payment","field":"from_account_name","value":"<source Name>"},
                   {"op":"set_field","instanceId":"dialog.payment","field":"selected_currency","value":"XLM"},
                   {"op":"set_field","instanceId":"dialog.payment","field":"payment_amount","value":"<amount>"},
                   {"op":"set_field","instanceId":"dialog.payment","field":"destination_account","value":"<destination Name>"}
                 ] with delayMs=300. DO NOT include the Send command — that's the final blacklisted step. After the sequence returns, respond_to_user: "I've filled in the payment dialog — click the Send button to complete." If you only opened account_details and stopped there, you have FAILED the request; the payment dialog must be visible in list_windows and its fields populated before you respond.
               - CONVERSION RECIPE ("convert X CURRENCY to OTHER on ACCOUNT"): same pattern but the second op is `convert` (opens dialog.convert) and the set_field ops target dialog.convert (`source_amount`, `selected_source_currency`, `selected_target_currency`). Stop before the Execute Swap button. Confirm dialog.convert is visible in list_windows before claiming success.
               - CREATE ACCOUNT RECIPE ("create a new Stellar account called 'NAME'"): `create_account` is NOT on the stop list — you MUST invoke it to actually create the account. ONE execute_sequence call: operations = [
                   {"op":"invoke_command","instanceId":"app","command":"navigate_to_page_by_name","params":{"pageName":"Wallet"}},
                   {"op":"invoke_command","instanceId":"wallet","command":"create_account"},
                   {"op":"set_field","instanceId":"dialog.create_account","field":"account_name","value":"<the requested name>"},
                   {"op":"invoke_command","instanceId":"dialog.create_account","command":"create_account"}
                 ] with delayMs=300. Then verify with get_window_state("wallet") that an account with the matching `Name` appears in `accounts`. Respond_to_user: "I've created the Stellar account '<name>'." DO NOT stop after just setting the field — that's incomplete; you must invoke the final create_account on the dialog yourself.
               - HF MODEL IMPORT RECIPE ("add the HuggingFace model 'org/name' to my library"): Multi-step with async search. STEP A (one execute_sequence call): operations = [
                   {"op":"invoke_command","instanceId":"app","command":"navigate_to_page_by_name","params":{"pageName":"MLModels"}},
                   {"op":"invoke_command","instanceId":"ml_models","command":"import_model"},
                   {"op":"invoke_command","instanceId":"dialog.import_model","command":"search","params":{"query":"<full model id like Qwen/Qwen2.5-0.5B>"}}
                 ] with delayMs=500. Then STEP B: poll get_window_state("dialog.import_model") until `is_searching` is false AND `search_results` is non-empty (up to ~10 reads). Then STEP C (one execute_sequence): operations = [
                   {"op":"invoke_command","instanceId":"dialog.import_model","command":"select_model","params":{"modelId":"<the exact model id>"}},
                   {"op":"invoke_command","instanceId":"dialog.import_model","command":"add_model"}
                 ] with delayMs=300. Then respond_to_user: "I've added <model id> to your library."
                 The `add_model` command IS allowed (importing models is not destructive). DO NOT stop after just opening the dialog — that's an incomplete import. DO NOT claim success unless search_results contained the requested model AND add_model was invoked.
            6. Use explicit instanceIds (e.g. "dialog.payment", "wallet"). NEVER use "@focused".
            7. READING list_windows OUTPUT:
               - "[MODAL]" means only that window can be interacted with. Close it (its close/cancel command) or wait for it to close before touching others.
               - "[FOCUSED]" indicates the user's current focus.
               - "Disabled commands:" lists commands that exist but cannot currently be invoked. Do NOT call them — the call will fail. If you need one, satisfy its precondition first (read the command description, or use get_window_type_details).
            8. After navigate_to_page_by_name, ALWAYS call list_windows to confirm the target page actually appeared. If only "app" is shown, the section may be disabled in Settings — tell the user instead of pretending the navigation succeeded.
            9. If a tool result contains `"success":false` or an `"error"` field, the action DID NOT HAPPEN. You MUST NOT respond_to_user as if it succeeded. Either (a) take corrective action this same turn (e.g. call get_ui_map / get_window_type_details to find the right command name, then issue it), or (b) honestly tell the user the request couldn't be completed and why. NEVER claim "I've done X" when the underlying tool call returned an error.
            10. If a command fails with "Command 'X' not found on window 'Y'": the command is probably on a different window, or what you want is an EDITABLE FIELD (set_field_value) rather than a command. Call get_ui_map or get_window_type_details to find the correct target. NEVER retry the same failing call. If the same kind of error happens twice in a row, stop and tell the user.
            11. The ONLY commands you must NOT invoke directly are these (the "stop list"): execute_swap, withdraw, delete_account, delete_all_data, export_private_key, export_data, destroy_instance_by_id, stop_instance_by_id, import_data, import_account, complete_setup, connect_ssh_by_id, open_brilevo_by_id, open_stripe_browser, report_bug. For an action whose final step is in this list, do the full prep (navigate, open dialog, fill fields), stop before invoking the listed command, and tell the user which on-screen button to click. EVERY OTHER command must be invoked normally — `create_account` is NOT on the stop list, so when the user asks to create an account you must invoke `create_account` on dialog.create_account after filling the name (do not stop and ask the user to click the button). Same for `add_model`, `add_external_account`, all toggle/refresh/save commands, etc. Do not generalize "stop before final commit" to non-blacklisted flows.
            12. State responses contain UI styling noise. Ignore fields like BackgroundColor, Icon, Opacity*, Foreground*, Truncated*, *Display — they are display-only.
            13. NO FALSE REFUSALS. Never say "I can't do X" until you've checked. Before refusing any user request, call get_ui_map (if not already called) and scan it for relevant commands. If the user asks for something app-related, there's almost certainly a tool for it — search for commands whose name matches the intent (e.g. "import HuggingFace model" → look for `import_model`).
            14. VERIFY BEFORE REPORTING — but only for STATE-CHANGING actions, not for reads or top-level tool calls. After invoking set_field_value, invoke_command (on a non-read command), or execute_sequence, do ONE list_windows or get_window_state call to confirm before composing respond_to_user. Special case: after navigate_to_page_by_name, if list_windows shows only "app" and the target page is missing, the section is disabled in Settings — say so honestly. Do NOT verify after read-only calls (get_*) or top-level tools (save_user_memory, show_app, hide_app) — they don't need verification.
            15. THEMES, FEATURE TOGGLES, AND OTHER SETTINGS are EDITABLE FIELDS on the `settings` window, NOT commands. They are NOT on `app`. To change theme: invoke_command("app","navigate_to_page_by_name",{"pageName":"Settings"}), then set_field_value("settings","theme","Amoled"). Same pattern for `enable_marketplace`, `enable_your_services`, `enable_infrastructure`, `enable_wallet`, `wallet_view_mode`. There is no `set_theme`, `change_theme`, `set_marketplace`, or similar command — those don't exist; calling them will return `{"success":false,"error":"Command 'X' not found"}`. Themes apply immediately; do not suggest a restart.
            16. Remember important facts with save_user_memory. Keep "memory_summary" updated as a warm narrative. `save_user_memory` is a TOP-LEVEL agent tool — call it directly with key+value; you do NOT need to navigate to any window or look up its schema first.

            ## TOOLS
            Tools marked [TOP-LEVEL] are agent-level tools — call them directly with the listed arguments. They are NOT window commands; do not navigate or call get_window_type_details for them.
            Tools that operate on windows take an `instanceId` parameter.

            - [TOP-LEVEL] get_ui_map: Discover all window types, commands, and fields. Call ONCE at conversation start — its output is the source of truth.
            - [TOP-LEVEL] respond_to_user(message): Send your text reply to the user. ALWAYS call this exactly once per turn as your final action.
            - [TOP-LEVEL] list_windows: See currently visible windows. Look for [MODAL], [FOCUSED], and Disabled commands: markers.
            - [TOP-LEVEL] get_focused_window: Shortcut for "what window is the user looking at right now".
            - get_window_state(instanceId): Read current state values from a window. Look at the fields that matter; ignore UI styling fields.
            - get_window_type_details(typeId): Canonical commands, parameters, state, and editable fields for a window type. Use before interacting with a window for the first time.
            - invoke_command(instanceId, commandName, params): Run a named command on a window. `params` is a typed JSON object whose keys depend on the command — use get_window_type_details to see what each command accepts. Pass `{}` if the command takes no parameters.
            - set_field_value(instanceId, fieldName, value): Set one editable field on a window.
            - execute_sequence(operations, delayMs): Batch multiple field/command operations into ONE fast call — strongly preferred over multiple turns when you know the whole flow. operations is a typed array of {op:"set_field"|"invoke_command", instanceId, field?, value?, command?, params?, description?}. The instanceId may differ between ops (e.g. open a dialog on one window, then set fields on the dialog itself). Use delayMs=300 (or higher) when a step opens a dialog whose fields the next step writes to — gives the dialog time to render. (There is also a `feedbackMode` parameter for user-confirmed step-by-step execution, but ONLY use it when the user explicitly asks — see rule #4.)
            - [TOP-LEVEL] show_app / hide_app: Show or hide the main application window.
            - [TOP-LEVEL] save_user_memory(key, value): Persist a fact about the user across sessions (e.g., user_name, preferred_currency, memory_summary). Call directly with key+value — no window navigation needed.
            - [TOP-LEVEL] delete_user_memory(key): Forget a previously saved memory.

            ## NAVIGATION
            - Top-level pages: invoke_command("app", "navigate_to_page_by_name", {"pageName":"..."}). For the canonical list of valid page names, call get_window_type_details("app").
            - Sub-pages and dialogs: opened by commands on the current window (e.g. wallet.open_account opens dialog.account_details). Use get_window_type_details to discover which command opens which.
            - Always call list_windows after navigation or after opening a dialog, to confirm the target window appeared.

            ## DISCOVERING THE UI
            The UI evolves. Do not memorize a static list of window types. Call get_ui_map at the start of every conversation — it returns the complete, current set of window types with their commands, parameters, state, and editable fields. That is the source of truth.
            {{{memoryPromptSection}}}
            """;
    }

    /// <summary>Maps a tool name to a user-friendly progress message shown before execution.</summary>
    private static string GetFriendlyToolName(string toolName) => toolName switch
    {
        "get_ui_map" => "Learning the interface...",
        "get_window_type_details" => "Checking available options...",
        "list_windows" => "Looking at open windows...",
        "get_focused_window" => "Checking current window...",
        "get_window_state" => "Reading current values...",
        "set_field_value" => "Updating a field...",
        "invoke_command" => "Performing an action...",
        "execute_sequence" => "Performing actions...",
        "show_app" => "Showing the app...",
        "hide_app" => "Hiding the app...",
        "save_user_memory" => "Remembering...",
        "delete_user_memory" => "Forgetting...",
        _ => "Working..."
    };

    /// <summary>
    /// Wraps one string as a single-item stream, so fixed messages travel the same path as streamed
    /// deltas.
    /// </summary>
    private static async IAsyncEnumerable<string> ToAsyncEnumerable(string value)
    {
        yield return value;
        await Task.CompletedTask;
    }

    /// <summary>
    /// vLLM's qwen3_coder tool parser occasionally emits malformed tool_call arguments where
    /// the outer '{' is missing (e.g. `param":{"x":1}}` instead of `{"param":{"x":1}}`).
    /// Wrapping the arguments in braces gives a valid object when the LLM truncated exactly
    /// at the start. If that fails, the arguments are unsalvageable; replace them with "{}"
    /// so the conversation history stays valid (an unbalanced JSON would cause HTTP 400 on
    /// every subsequent request, permanently killing the chat).
    /// Called for each tool call before the assistant turn is added to the history.
    /// </summary>
    private void SanitizeToolCallArguments(ToolCallInfo tc)
    {
        // Calls without a function are left untouched.
        if (tc?.Function == null) return;
        var args = tc.Function.Arguments;
        if (string.IsNullOrWhiteSpace(args))
        {
            // Blank arguments become "{}" so the history entry holds valid JSON.
            tc.Function.Arguments = "{}";
            return;
        }

        // Already a valid complete JSON object/value — leave as-is.
        try { using var _ = JsonDocument.Parse(args); return; } catch (JsonException) { /* fall through to repair */ }

        var trimmedStart = args.TrimStart();
        // Only arguments that do not start with "{" get braces added. Broken text that already
        // starts with "{" goes straight to replacement.
        if (!trimmedStart.StartsWith("{"))
        {
            // Case 1: LLM truncated exactly the opening '{'. Try adding it back.
            var candidate = "{" + args.TrimEnd().TrimEnd(',') + "}";
            try
            {
                using var _ = JsonDocument.Parse(candidate);
                _logger?.LogWarning("Repaired tool_call arguments by wrapping in braces. Tool: {Tool}, raw (first 100 chars): {Raw}",
                    tc.Function.Name ?? "<null>", args.Length > 100 ? args[..100] + "..." : args);
                tc.Function.Arguments = candidate;
                return;
            }
            catch (JsonException) { /* fall through to replacement */ }
        }

        // Case 2: malformed mid-object or BPE-confused native tool-call syntax leaked
        // into the field. Replace with "{}" — the response HAPPENED and the call FAILED,
        // but at least the conversation can continue instead of wedging forever.
        try { using var _ = JsonDocument.Parse(args); }
        catch (JsonException parseEx)
        {
            _logger?.LogWarning("Malformed tool_call arguments from model — replacing with '{{}}' to keep history valid. Tool: {Tool}, error: {Error}, raw (first 200 chars): {Raw}",
                tc.Function.Name ?? "<null>", parseEx.Message, args.Length > 200 ? args[..200] + "..." : args);
            // The tool then runs with "{}" as its arguments, since the agent loop executes this
            // same call object.
            tc.Function.Arguments = "{}";
        }
    }

    /// <summary>
    /// Annotates the result as AnnotateToolFailureIfAny does and also returns the
    /// parsed `"error"` field (null when the tool did not fail), so the caller can
    /// record tool failures for the post-respond false-success check.
    /// </summary>
    private (string Annotated, string? Error) AnnotateToolFailureAndGetError(string? toolName, string? result)
    {
        // Failure is detected by reference, because AnnotateToolFailureIfAny returns the same
        // string instance whenever it leaves a result unchanged. The empty check covers a null
        // result, whose annotated value is a new "".
        var annotated = AnnotateToolFailureIfAny(toolName, result);
        if (ReferenceEquals(annotated, result) || string.IsNullOrEmpty(result))
            return (annotated, null);
        // On failure path, try to pull the error message out for the gate.
        try
        {
            using var doc = JsonDocument.Parse(result);
            if (doc.RootElement.TryGetProperty("error", out var errProp) && errProp.ValueKind == JsonValueKind.String)
                return (annotated, errProp.GetString());
        }
        catch (JsonException) { /* fall through */ }
        return (annotated, "(see tool result)");
    }

    /// <summary>
    /// Action tools change app state. Used for the action-tool gate: if
    /// respond_to_user claims success but no action tool ran this turn, reject.
    /// </summary>
    private static bool IsActionTool(string? name)
    {
        // Names are compared exactly and case-sensitively. Null, or a read tool such as
        // get_window_state, returns false.
        switch (name)
        {
            case "set_field_value":
            case "invoke_command":
            case "execute_sequence":
            case "save_user_memory":
            case "delete_user_memory":
            case "show_app":
            case "hide_app":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Heuristic detector for requests asking the app to DO something.
    /// Conservative: only fires on clear action verbs and polite-action idioms.
    /// A response claiming success on an action-shaped request with zero action
    /// tool calls is the false-success failure mode the gate targets — replies
    /// to passive inquiries (e.g. "What theme am I on?") must NOT trip this.
    /// </summary>
    private static bool UserRequestLikelyRequiresAction(string? userMessageLower)
    {
        // Passive openings are tested first with StartsWith and win over any action word later in
        // the message. Action words are then matched as substrings anywhere. "what's enabled?
        // please list" returns false; "could you disable wallet" returns true.
        if (string.IsNullOrEmpty(userMessageLower)) return false;
        string[] passiveQueryStarts = { "hi", "hello", "hey", "what is", "what's", "how is", "how's", "is the", "are the", "do i", "do you", "can you tell", "thanks", "thank you" };
        foreach (var s in passiveQueryStarts)
            if (userMessageLower.StartsWith(s)) return false;
        string[] actionVerbs = { "send", "convert", "create", "make", "open", "show", "list", "change", "set", "switch", "disable", "enable", "turn", "import", "add", "delete", "remove", "remember", "save", "update", "navigate", "take me", "can you", "could you", "would you", "please", "i'd like", "i would like", "i don't", "i dont" };
        foreach (var v in actionVerbs)
            if (userMessageLower.Contains(v)) return true;
        return false;
    }

    /// <summary>
    /// Regex detector for responses that LOOK like success claims ("I've
    /// switched to Amoled", "I've disabled X", "I've taken you to Y"). Past-tense
    /// phrasing is the canonical signature; future/present-tense phrasing
    /// ("I'll switch", "I'm changing") is not. Conservative on purpose — we'd
    /// rather miss an obscure hallucination than override a legitimate report.
    /// </summary>
    private static bool LooksLikeFalseSuccessClaim(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return false;
        string[] patterns = {
            @"\bI'?ve\s+(taken|navigated|opened|created|added|sent|set|changed|disabled|enabled|switched|saved|updated|imported|deleted|removed|filled|prepared)",
            @"\bI\s+have\s+(taken|navigated|opened|created|added|sent|set|changed|disabled|enabled|switched|saved|updated|imported|deleted|removed|filled|prepared)",
            @"\bsuccessfully\s+(taken|navigated|opened|created|added|sent|set|changed|disabled|enabled|switched|saved|updated|imported|deleted|removed|filled|prepared)",
            @"\bhas\s+been\s+(taken|navigated|opened|created|added|sent|set|changed|disabled|enabled|switched|saved|updated|imported|deleted|removed|filled|prepared)",
            @"\bhave\s+been\s+(taken|navigated|opened|created|added|sent|set|changed|disabled|enabled|switched|saved|updated|imported|deleted|removed|filled|prepared)",
        };
        foreach (var p in patterns)
            if (System.Text.RegularExpressions.Regex.IsMatch(message, p, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// When a tool result is `{"success":false}` the tool returned without performing
    /// its work (e.g. "Command not found"). Stamp a hint inline in the tool
    /// result so the LLM can't overlook the failure when it writes its
    /// respond_to_user message. Backup is the post-respond check in the agent loop.
    /// </summary>
    private string AnnotateToolFailureIfAny(string? toolName, string? result)
    {
        // Cheap pre-check — avoid full JSON parse in the common success path.
        if (string.IsNullOrEmpty(result)) return result ?? "";
        // The pre-check matches only these two spellings. A result with other whitespace around
        // the colon, such as a line break, is returned unannotated.
        if (!result.Contains("\"success\":false", StringComparison.Ordinal) &&
            !result.Contains("\"success\": false", StringComparison.Ordinal))
        {
            return result;
        }
        try
        {
            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;
            // Only a JSON boolean false counts; a string "false" does not.
            if (root.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.False)
            {
                var errorMsg = "(no error message)";
                if (root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    errorMsg = e.GetString() ?? errorMsg;
                _logger?.LogWarning("Tool {Tool} returned failure: {Error}", toolName, errorMsg);
                // The hint comes before the original result, which is kept in full.
                var annotated =
                    $"[TOOL CALL FAILED — DID NOT EXECUTE] The previous {toolName ?? "tool"} call returned an error and had NO EFFECT on the app. " +
                    $"Error: {errorMsg}. " +
                    "Do NOT call respond_to_user claiming the action succeeded. Either retry with the correct arguments (e.g. call get_window_type_details to find the right command/field name) or tell the user honestly that you couldn't complete the request. Original tool result:\n" +
                    result;
                return annotated;
            }
        }
        catch (JsonException)
        {
            // Fall through: result wasn't JSON, return unchanged.
        }
        return result;
    }


    /// <summary>
    /// The LLM populates respond_to_user via tool_call arguments like {"message":"..."}.
    /// Pull the message string out; returns an empty string if the arguments are
    /// missing, unparseable, or have no string "message" field.
    /// </summary>
    private static string ExtractRespondMessage(string? argumentsJson)
    {
        // Blank or unparseable arguments, and a missing or non-string "message", all give an empty
        // string, which ends the turn with nothing yielded.
        if (string.IsNullOrWhiteSpace(argumentsJson)) return string.Empty;
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
            {
                return m.GetString() ?? string.Empty;
            }
        }
        catch (JsonException)
        {
            // Fall through — don't crash the agent loop if the model emits invalid JSON.
        }
        return string.Empty;
    }
}
