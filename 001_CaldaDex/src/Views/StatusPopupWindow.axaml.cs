using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

/// <summary>
/// Popup showing one status task: state, progress, messages, child tasks and its actions.
/// </summary>
public partial class StatusPopupWindow : Window
{
    private const int EdgeMargin = 12;
    private const int TitleBarHeight = 40;

    private readonly StatusPopupViewModel _viewModel;

    public StatusPopupWindow(StatusPopupViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.CloseRequested += (_, _) => Close();
        // Collapsing or expanding changes the content's height; the window follows it.
        viewModel.ExpandedChanged += (_, _) => SizeToContent = SizeToContent.Height;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        UpdateStateColor();

        this.FindControl<Border>("HeaderArea")!.PointerPressed += (_, e) =>
        {
            // With no system chrome, dragging the header is how the popup is moved.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };
    }

    /// <summary>
    /// Places the popup at the top-right corner of the window, below its title bar.
    /// </summary>
    public void PositionNearWindow(Window window)
    {
        var scaling = window.DesktopScaling;
        var windowWidth = (int)(window.ClientSize.Width * scaling);
        var popupWidth = (int)(Width * scaling);

        Position = new PixelPoint(
            window.Position.X + windowWidth - popupWidth - (int)(EdgeMargin * scaling),
            window.Position.Y + (int)((TitleBarHeight + EdgeMargin) * scaling));
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(StatusPopupViewModel.StateColorBrushKey))
        {
            // Tasks change state on background threads; the binding is made on the UI thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateStateColor);
        }
    }

    /// <summary>
    /// The state glyph takes the theme brush named by the view model.
    /// </summary>
    private void UpdateStateColor()
    {
        this.FindControl<TextBlock>("StateIconText")!
            .Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(_viewModel.StateColorBrushKey));
    }
}
