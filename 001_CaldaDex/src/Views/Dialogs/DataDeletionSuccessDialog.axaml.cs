/*
 * Code-behind for a dialog window with its own title bar: once the markup is loaded, it lets the
 * user drag the window by a named border with the left button and close it with a named button.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace CaldaDex.Views.Dialogs;

public partial class DataDeletionSuccessDialog : Window
{
    public DataDeletionSuccessDialog()
    {
        InitializeComponent();
        // Runs after InitializeComponent because the named controls exist only once the markup is
        // loaded.
        SetupTitleBar();
    }

    private void SetupTitleBar()
    {
        // Title bar drag area
        var titleBarArea = this.FindControl<Border>("TitleBarDragArea");
        // If a named control is not found, that behavior is simply not wired, with no exception.
        if (titleBarArea != null)
        {
            titleBarArea.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    BeginMoveDrag(e);
                }
            };
        }

        // Close button
        var closeButton = this.FindControl<Button>("CloseButton");
        if (closeButton != null)
        {
            closeButton.Click += (_, _) =>
            {
                Close();
            };
        }
    }
}
