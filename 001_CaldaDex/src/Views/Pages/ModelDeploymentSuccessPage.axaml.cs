/*
 * User control whose constructor loads its XAML markup through the generated initializer.
 */
namespace CaldaDex.Views.Pages
{
    public partial class ModelDeploymentSuccessPage : Avalonia.Controls.UserControl
    {
        public ModelDeploymentSuccessPage()
        {
            InitializeComponent(true);
        }
    }
}
