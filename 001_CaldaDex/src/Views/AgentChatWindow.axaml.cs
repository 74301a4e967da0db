/*
 * Code-behind for a chat window bound to an AgentChatViewModel: it scrolls the message list to the
 * newest entry, sends on Return and hides instead of closing until the application shuts down. Two
 * buttons toggle the main window's visibility or hide this window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace CaldaDex.Views;

public partial class AgentChatWindow : Window
{
    public AgentChatWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so the FindControl lookups below can find
    /// the named controls.
    /// </summary>
    public AgentChatWindow(ViewModels.AgentChatViewModel viewModel) : this()
    {
        DataContext = viewModel;

        viewModel.MessageAdded += (_, _) =>
        {
            // Scroll to bottom when new message arrives
            Dispatcher.UIThread.Post(() =>
            {
                var scroller = this.FindControl<ScrollViewer>("MessagesScrollViewer");
                scroller?.ScrollToEnd();
            }, Avalonia.Threading.DispatcherPriority.Background);
        };

        var inputBox = this.FindControl<TextBox>("InputTextBox");
        if (inputBox is not null)
        {
            // Tunnel: the TextBox (AcceptsReturn) handles Return itself before a bubbling handler sees it.
            inputBox.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
        }
    }

    /// <summary>
    /// Hiding keeps the window and its view model's messages alive; only an application shutdown
    /// lets the close go ahead.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Hide instead of close so we don't lose state
        if (e.CloseReason != WindowCloseReason.ApplicationShutdown)
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Shift+Return is left unhandled so the TextBox inserts a newline, and so is Return when
        // the command cannot execute.
        if (e.Key == Key.Return && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            if (DataContext is ViewModels.AgentChatViewModel vm && vm.SendMessageCommand.CanExecute(null))
            {
                vm.SendMessageCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void OnToggleAppClick(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } mainWindow })
        {
            if (mainWindow.IsVisible)
                mainWindow.Hide();
            else
            {
                mainWindow.Show();
                // A shown but minimized window is restored before Activate so it actually comes
                // into view.
                if (mainWindow.WindowState == WindowState.Minimized)
                    mainWindow.WindowState = WindowState.Normal;
                mainWindow.Activate();
            }
        }
    }

    private void OnHideConciergeClick(object? sender, RoutedEventArgs e)
    {
        Hide();
    }
}
