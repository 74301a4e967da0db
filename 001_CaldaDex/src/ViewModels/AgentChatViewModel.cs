/*
 * Sends chat prompts to the agent service and streams each reply into an empty assistant
 * placeholder in the observable Messages collection, appending tokens as they arrive. IsProcessing
 * blocks a second request while one runs, and IsWaitingForResponse is cleared on the first token
 * or when the request ends. Cancellation and errors are appended to the reply as bracketed
 * markers, and a placeholder still empty at the end is removed. The hidden-prompt path routes
 * every Messages and flag change through UI-thread helpers, while the command path sets them
 * directly. MessageAdded is raised after each change, and its handlers always run on the UI
 * thread.
 */
using System.Collections.ObjectModel;
using CaldaDex.Services.Agent;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace CaldaDex.ViewModels;

public partial class AgentChatViewModel : ViewModelBase, IMcpControllable
{
    private readonly IAgentService _agentService;
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILogger<AgentChatViewModel>? _logger;

    public string McpAreaId => "agent_chat";
    public string McpDescription => "Agent chat - send messages and view AI responses";
    public string? McpParentAreaId => null;

    /// <summary>
    /// Joins all messages with a blank line between them, tagging any message that is neither user
    /// nor assistant as a tool message; for example a user "hi" then an assistant "hello" gives
    /// "[User]: hi\n\n[Assistant]: hello".
    /// </summary>
    [McpState("conversation_history", "Full agent chat conversation history")]
    public string ConversationHistory => string.Join("\n\n",
        Messages.Select(m => m.IsUser ? $"[User]: {m.Content}" :
            m.IsAssistant ? $"[Assistant]: {m.Content}" : $"[Tool]: {m.Content}"));

    public event EventHandler? MessageAdded;

    public ObservableCollection<ChatMessageViewModel> Messages { get; } = new();

    [ObservableProperty]
    [McpState("is_processing", "Whether the agent is currently processing")]
    private bool _isProcessing;

    [ObservableProperty]
    [McpEditable("input_text", "Message to send to the agent")]
    private string _inputText = "";

    /// <summary>
    /// Set when a request starts and cleared when the first streamed token arrives or when the
    /// request ends.
    /// </summary>
    [ObservableProperty]
    private bool _isWaitingForResponse;

    public AgentChatViewModel(IAgentService agentService, IAppSettingsService appSettingsService, ILogger<AgentChatViewModel>? logger = null)
    {
        _agentService = agentService;
        _appSettingsService = appSettingsService;
        _logger = logger;
    }

    /// <summary>
    /// Adds the message to the displayed list only; ResetOnboarding also injects the same text into
    /// the agent service history itself.
    /// </summary>
    public void ShowWelcomeMessage(string content)
    {
        Messages.Add(new ChatMessageViewModel
        {
            Role = "assistant",
            Content = content
        });
        RaiseMessageAdded();
    }

    /// <summary>
    /// Streams a reply to a prompt that is never shown as a user message, and returns at once if a
    /// request is already running. It can be called off the UI thread, because every Messages and
    /// flag change goes through the UI-thread helpers.
    /// </summary>
    public async Task SendHiddenPromptAsync(string hiddenPrompt)
    {
        if (IsProcessing) return;

        var assistantMessage = new ChatMessageViewModel
        {
            Role = "assistant",
            Content = ""
        };
        AddMessageOnUiThread(assistantMessage);
        SetProcessingOnUiThread(true);
        SetWaitingOnUiThread(true);

        try
        {
            await foreach (var token in _agentService.SendMessageAsync(hiddenPrompt))
            {
                // Only the first token needs to clear the waiting flag, so later tokens skip the
                // dispatch.
                if (IsWaitingForResponse) SetWaitingOnUiThread(false);
                assistantMessage.AppendContent(token);
                RaiseMessageAdded();
            }
        }
        catch (OperationCanceledException)
        {
            // The text received so far is kept, and the marker is added after it.
            assistantMessage.AppendContent("\n[Cancelled]");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Agent greeting error");
            assistantMessage.AppendContent($"\n[Error: {ex.Message}]");
        }
        finally
        {
            SetProcessingOnUiThread(false);
            SetWaitingOnUiThread(false);
            // The placeholder can still be empty only when no token and no marker was added, for
            // example when a stream yields nothing, and then it is removed rather than left as an
            // empty bubble.
            if (string.IsNullOrEmpty(assistantMessage.Content))
            {
                RemoveMessageOnUiThread(assistantMessage);
            }
        }
    }

    [RelayCommand]
    [System.ComponentModel.Description("Send the current input text to the agent")]
    private async Task SendMessageAsync()
    {
        // Empty or whitespace-only input is ignored, and so is a send while a request runs; the
        // trimmed text is both shown and sent.
        var text = InputText?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        if (IsProcessing) return;

        // Add user message
        Messages.Add(new ChatMessageViewModel
        {
            Role = "user",
            Content = text
        });
        InputText = "";
        RaiseMessageAdded();

        // Add assistant placeholder
        var assistantMessage = new ChatMessageViewModel
        {
            Role = "assistant",
            Content = ""
        };
        // The placeholder is added before streaming starts, so each token has a message to append
        // to.
        Messages.Add(assistantMessage);
        RaiseMessageAdded();

        IsProcessing = true;
        IsWaitingForResponse = true;

        try
        {
            await foreach (var token in _agentService.SendMessageAsync(text))
            {
                if (IsWaitingForResponse) SetWaitingOnUiThread(false);
                assistantMessage.AppendContent(token);
                RaiseMessageAdded();
            }
        }
        catch (OperationCanceledException)
        {
            assistantMessage.AppendContent("\n[Cancelled]");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Agent chat error");
            assistantMessage.AppendContent($"\n[Error: {ex.Message}]");
        }
        finally
        {
            IsProcessing = false;
            IsWaitingForResponse = false;
            if (string.IsNullOrEmpty(assistantMessage.Content))
            {
                Messages.Remove(assistantMessage);
            }
        }
    }

    [RelayCommand]
    [System.ComponentModel.Description("Cancel the current agent request")]
    private void CancelRequest()
    {
        _agentService.CancelCurrentRequest();
    }

    [RelayCommand]
    [System.ComponentModel.Description("Clear all messages and conversation history")]
    private void ClearChat()
    {
        // Clears both the displayed messages and the agent service history, so the two stay in
        // step.
        Messages.Clear();
        _agentService.ClearHistory();
    }

    [RelayCommand]
    [System.ComponentModel.Description("Reset agent to first-run welcome state")]
    private void ResetOnboarding()
    {
        // Clears the displayed messages and the agent service history. It marks onboarding
        // incomplete when settings are loaded and switches the service into onboarding mode. The
        // welcome text is then both shown and injected into the service history.
        Messages.Clear();
        _agentService.ClearHistory();

        var settings = _appSettingsService.Settings;
        if (settings != null)
        {
            settings.AgentOnboardingComplete = false;
        }
        _agentService.SetOnboardingMode(true);

        ShowWelcomeMessage(AppStrings.ConciergeWelcomeMessage);
        _agentService.InjectAssistantMessage(AppStrings.ConciergeWelcomeMessage);
    }

    /// <summary>
    /// Invokes directly on the UI thread and otherwise posts, so handlers always run there; a
    /// posted raise runs later than the code that called it.
    /// </summary>
    private void RaiseMessageAdded()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            MessageAdded?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                MessageAdded?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    /// <summary>
    /// When posted, the message appears only once the UI thread runs the queued action, so the
    /// caller may already be appending tokens to it.
    /// </summary>
    private void AddMessageOnUiThread(ChatMessageViewModel message)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            Messages.Add(message);
            RaiseMessageAdded();
        }
        else
        {
            Dispatcher.UIThread.Post(() =>
            {
                Messages.Add(message);
                RaiseMessageAdded();
            });
        }
    }

    private void RemoveMessageOnUiThread(ChatMessageViewModel message)
    {
        if (Dispatcher.UIThread.CheckAccess())
            Messages.Remove(message);
        else
            Dispatcher.UIThread.Post(() => Messages.Remove(message));
    }

    /// <summary>
    /// Uses the same direct-or-post pattern as the other helpers, so generated property-change
    /// notifications are raised on the UI thread.
    /// </summary>
    private void SetProcessingOnUiThread(bool value)
    {
        if (Dispatcher.UIThread.CheckAccess())
            IsProcessing = value;
        else
            Dispatcher.UIThread.Post(() => IsProcessing = value);
    }

    private void SetWaitingOnUiThread(bool value)
    {
        if (Dispatcher.UIThread.CheckAccess())
            IsWaitingForResponse = value;
        else
            Dispatcher.UIThread.Post(() => IsWaitingForResponse = value);
    }
}
