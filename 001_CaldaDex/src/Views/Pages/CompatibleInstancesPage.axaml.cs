/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace CaldaDex.Views.Pages
{
    public partial class CompatibleInstancesPage : UserControl
    {
        public CompatibleInstancesPage()
        {
            InitializeComponent();
        }
    }
}
