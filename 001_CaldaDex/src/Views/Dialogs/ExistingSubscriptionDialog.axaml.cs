/*
 * Shows a window that closes with a boolean result: whatever value the view model raises through
 * RequestClose, or false from the close button. A named border lets the user drag the window with
 * the left mouse button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class ExistingSubscriptionDialog : Window
{
    public ExistingSubscriptionDialog()
    {
        InitializeComponent();
        SetupTitleBar();
    }

    public ExistingSubscriptionDialog(ExistingSubscriptionDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SetupTitleBar();

        // The value raised here becomes the window's close result.
        viewModel.RequestClose += (purchaseMore) =>
        {
            Close(purchaseMore);
        };
    }

    private void SetupTitleBar()
    {
        var titleBarDragArea = this.FindControl<Border>("TitleBarDragArea");
        // Each lookup is null-checked, so a missing named control just skips that hookup.
        if (titleBarDragArea != null)
        {
            titleBarDragArea.PointerPressed += (sender, e) =>
            {
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    BeginMoveDrag(e);
                }
            };
        }

        var closeButton = this.FindControl<Button>("CloseButton");
        if (closeButton != null)
        {
            // The close button always reports false.
            closeButton.Click += (sender, e) => Close(false);
        }
    }
}
