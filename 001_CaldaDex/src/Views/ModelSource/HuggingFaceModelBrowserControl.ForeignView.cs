/*
 * Loads the control's markup and forwards a pressed model card's bound item to the browser view
 * model for selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace CaldaDex.Views.ModelSource;

public partial class HuggingFaceModelBrowserControl : UserControl
{
    public HuggingFaceModelBrowserControl()
    {
        InitializeComponent();
    }

    private void ModelCard_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is Border border && border.DataContext is HuggingFaceModelItem model)
        {
            // If the control's DataContext is not that view model, the press is silently ignored.
            var vm = DataContext as HuggingFaceModelBrowserViewModel;
            vm?.SelectModel(model);
        }
    }
}
