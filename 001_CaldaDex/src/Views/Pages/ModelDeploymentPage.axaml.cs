/*
 * Avalonia page whose constructors load its markup and can bind a supplied view model.
 */
using Avalonia.Controls;

namespace CaldaDex.Views.Pages;

public partial class ModelDeploymentPage : UserControl
{
    public ModelDeploymentPage ()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the markup loads before the view model is bound.
    /// </summary>
    public ModelDeploymentPage (ViewModels.Pages.ModelDeploymentPageViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
