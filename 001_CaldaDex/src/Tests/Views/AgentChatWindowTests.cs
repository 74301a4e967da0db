/*
 * Builds the Concierge chat window in a headless Avalonia app on a view model whose agent and
 * settings services are DispatchProxy stubs. It then focuses the input, presses Enter, and checks
 * that the typed text left the input box and became a user bubble.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Agent;
using CaldaDex.Tests.Services.Agent;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Tests.Views;

public class AgentChatWindowTests
{
    /// <summary>
    /// Return in the Concierge's input sends the message, although the TextBox accepts returns.
    /// </summary>
    [AvaloniaFact]
    public void Return_In_Input_Sends_The_Message()
    {
        // The app's icon font resource, which the test application does not load.
        Avalonia.Application.Current!.Resources["IconFontFamily"] = FontFamily.Default;
        // SilentAgent lets the send complete with no reply text, so the only new message is the
        // user's own.
        var vm = new AgentChatViewModel(DispatchProxy.Create<IAgentService, SilentAgent>(),
            DispatchProxy.Create<IAppSettingsService, AgentServiceStreamingTests.UnusedProxy>());
        var window = new AgentChatWindow(vm);
        window.Show();
        // The input needs focus, or the key press would not be routed to the TextBox.
        window.FindControl<TextBox>("InputTextBox")!.Focus();
        vm.InputText = "open the wallet";

        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        Assert.Equal("", vm.InputText);
        Assert.Contains(vm.Messages, m => m.IsUser && m.Content == "open the wallet");
        window.Close();
    }

    public class SilentAgent : DispatchProxy
    {
        /// <summary>
        /// Dispatches on the member name; a property read arrives as its "get_" accessor, and any
        /// other member gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name switch
            {
                nameof(IAgentService.SendMessageAsync) => None(),
                "get_" + nameof(IAgentService.IsProcessing) => false,
                _ => null,
            };

        private static async IAsyncEnumerable<string> None()
        {
            // The await makes this a valid async iterator that ends without yielding any piece of
            // text.
            await Task.CompletedTask;
            yield break;
        }
    }
}
