/*
 * Avalonia control that loads its layout, optionally binding a supplied view model.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Pages;

namespace CaldaDex.Views.Pages;

public partial class HuggingFaceView : UserControl
{
    public HuggingFaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the layout loads before DataContext is set.
    /// </summary>
    public HuggingFaceView(HuggingFaceViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
