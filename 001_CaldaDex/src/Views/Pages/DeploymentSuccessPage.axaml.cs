/*
 * Avalonia user control whose code only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CaldaDex.Views.Pages
{
    public partial class DeploymentSuccessPage : UserControl
    {
        public DeploymentSuccessPage()
        {
            InitializeComponent();
        }
    }
}
