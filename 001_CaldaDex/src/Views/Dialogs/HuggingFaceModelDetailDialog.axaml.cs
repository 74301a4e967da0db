/*
 * Code-behind for a dialog window whose buttons close it and return true for adding to the library
 * or false for cancelling.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CaldaDex.Views.Dialogs;

public partial class HuggingFaceModelDetailDialog : Window
{
    public HuggingFaceModelDetailDialog()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Close with a result hands the value to the code awaiting ShowDialog.
        Close(false);
    }

    private void AddToLibrary_Click(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }
}
