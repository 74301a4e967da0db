/*
 * Page that loads its XAML layout and sets no DataContext of its own.
 */
using Avalonia.Controls;

namespace CaldaDex.Views.Pages;

public partial class DeploymentTargetSelectionPage : UserControl
{
    public DeploymentTargetSelectionPage()
    {
        InitializeComponent();
    }
}
