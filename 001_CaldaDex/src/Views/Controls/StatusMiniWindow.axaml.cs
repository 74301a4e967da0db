/*
 * Shows a flash overlay on this control while the bound StatusMiniWindowViewModel reports
 * IsFlashing, setting the FlashOverlay border's opacity to 0.5 or 0.
 */
namespace CaldaDex.Views.Controls;

using Avalonia;
using Avalonia.Controls;
using ViewModels;

public partial class StatusMiniWindow : UserControl
{
    private StatusMiniWindowViewModel? _vm;

    public StatusMiniWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaches from the previous view model before switching, so it stops driving this
        // control; a DataContext of any other type leaves _vm null.
        if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = DataContext as StatusMiniWindowViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(StatusMiniWindowViewModel.IsFlashing)) return;
        var overlay = this.FindControl<Avalonia.Controls.Border>("FlashOverlay");
        if (overlay != null) overlay.Opacity = _vm!.IsFlashing ? 0.5 : 0;
    }
}
