/*
 * Window that asks the user to confirm removing a named event. It closes with true for Remove and
 * false for Cancel, and a caller awaiting ShowDialog receives that value as the result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CaldaDex.Views;

public partial class ConfirmRemoveEventDialog : Window
{
    /// <summary>
    /// Used without an event name; DataContext is left unset here.
    /// </summary>
    public ConfirmRemoveEventDialog()
    {
        InitializeComponent();
    }

    public ConfirmRemoveEventDialog(string eventName)
    {
        InitializeComponent();
        EventName = eventName;
        DataContext = this;
    }

    public string EventName { get; } = string.Empty;

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void Remove_Click(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }
}
