using Avalonia.Controls;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Title-bar dragging shared by windows drawn without system decorations.
/// </summary>
public static class TitleBarDragExtensions
{
    /// <summary>
    /// Lets the user move the window by pressing the left button on the control named
    /// "TitleBarDragArea". Does nothing if the window has no such control.
    /// </summary>
    public static void AttachSharedTitleBarDragHandler(this Window window)
    {
        var dragArea = window.FindControl<Control>("TitleBarDragArea");
        if (dragArea != null)
        {
            dragArea.PointerPressed += (sender, e) =>
            {
                if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
                {
                    window.BeginMoveDrag(e);
                }
            };
        }
    }
}
