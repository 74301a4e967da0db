/*
 * Dialog window that makes its custom title bar draggable and closes with a true result when OK is
 * clicked.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace CaldaDex.Views.Dialogs
{
    public partial class StepFeedbackDialog : Window
    {
        public StepFeedbackDialog()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because FindControl only finds controls the loaded
            // markup has created.
            SetupTitleBar();
        }

        private void SetupTitleBar()
        {
            // Find the title bar drag area
            var titleBarDragArea = this.FindControl<Border>("TitleBarDragArea");
            // If the markup lacks this named control, dragging is simply not wired.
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

            // Setup OK button
            var okButton = this.FindControl<Button>("OkButton");
            if (okButton != null)
            {
                // True becomes the dialog result returned to whoever awaits ShowDialog.
                okButton.Click += (sender, e) => Close(true);
            }
        }
    }
}
