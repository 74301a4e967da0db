/*
 * Code-behind for a confirmation window whose named title bar area drags the window and whose
 * named button closes it; both constructors load the markup first, then wire these handlers.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class ConfirmDataDeletionDialog : Window
{
    public ConfirmDataDeletionDialog()
    {
        InitializeComponent();
        SetupTitleBar();
    }

    public ConfirmDataDeletionDialog(ConfirmDataDeletionDialogViewModel viewModel)
    {
        InitializeComponent();
        // Only this constructor sets a view model; the parameterless one leaves DataContext unset.
        DataContext = viewModel;
        SetupTitleBar();
    }

    private void SetupTitleBar()
    {
        var titleBarDragArea = this.FindControl<Border>("TitleBarDragArea");
        // If a named control is missing, its handler is skipped and the window still opens.
        if (titleBarDragArea != null)
        {
            titleBarDragArea.PointerPressed += (sender, e) =>
            {
                // Only a left-button press starts a window move.
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    BeginMoveDrag(e);
                }
            };
        }

        var closeButton = this.FindControl<Button>("CloseButton");
        if (closeButton != null)
        {
            closeButton.Click += (sender, e) => Close();
        }
    }
}
