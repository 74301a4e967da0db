/*
 * Password prompt window that handles dragging from its own title area and closing from its own
 * button, and can take a view model as its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class PasswordPrompt : Window
{
    public PasswordPrompt()
    {
        InitializeComponent();
        
        // Add window title bar drag handling
        if (TitleBarDragArea != null)
        {
            TitleBarDragArea.PointerPressed += (sender, e) =>
            {
                // Only a left-button press starts a window move.
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    BeginMoveDrag(e);
                }
            };
        }
        
        // Add close button handling
        if (CloseButton != null)
        {
            CloseButton.Click += (sender, e) =>
            {
                Close();
            };
        }
    }

    /// <summary>
    /// Chains to the parameterless constructor, so handlers are attached before the view model is
    /// assigned.
    /// </summary>
    public PasswordPrompt(PasswordPromptViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
