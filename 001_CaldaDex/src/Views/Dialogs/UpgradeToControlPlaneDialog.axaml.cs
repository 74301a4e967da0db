/*
 * Avalonia dialog window that loads its layout, binds a view model, and closes, returning whatever
 * result the view model's close request carries.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs
{
    public partial class UpgradeToControlPlaneDialog : Window
    {
        public UpgradeToControlPlaneDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() loads the layout before the view model is attached.
        /// </summary>
        public UpgradeToControlPlaneDialog(UpgradeToControlPlaneDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
            viewModel.RequestClose += result => Close(result);
        }
    }
}
