/*
 * Avalonia dialog window that loads its XAML layout, then binds to an
 * ImportAccountDialogViewModel, either one it creates or one the caller passes in.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs
{
    public partial class ImportAccountDialog : Window
    {
        public ImportAccountDialog()
        {
            InitializeComponent();
            DataContext = new ImportAccountDialogViewModel();
        }

        /// <summary>
        /// The caller keeps a reference to the view model it passes in.
        /// </summary>
        public ImportAccountDialog(ImportAccountDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
