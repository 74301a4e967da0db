/*
 * Asks the user to confirm before continuing, closing with true for Continue and false for Cancel
 * or the title-bar close button. The constructor loads the XAML, then looks up the named controls
 * and wires them; any control not found is skipped.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace CaldaDex.Views.Dialogs;

public partial class ExportDataWarningDialog : Window
{
    public ExportDataWarningDialog()
    {
        // Must run before the setup calls, because FindControl only finds controls once the XAML
        // is loaded.
        InitializeComponent();
        SetupTitleBar();
        SetupButtons();
    }

    private void SetupTitleBar()
    {
        // Enable window dragging via custom title bar
        var dragArea = this.FindControl<Border>("TitleBarDragArea");
        if (dragArea != null)
        {
            dragArea.PointerPressed += (sender, e) =>
            {
                // Only a left-button press starts a window move.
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
            closeButton.Click += (sender, e) => this.Close(false);
        }
    }

    private void SetupButtons()
    {
        // Cancel button
        var cancelButton = this.FindControl<Button>("CancelButton");
        if (cancelButton != null)
        {
            cancelButton.Click += (sender, e) => this.Close(false);
        }

        // Continue button
        var continueButton = this.FindControl<Button>("ContinueButton");
        if (continueButton != null)
        {
            // This is the only handler that closes with true.
            continueButton.Click += (sender, e) => this.Close(true);
        }
    }
}
