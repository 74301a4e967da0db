/*
 * Avalonia window whose markup binds to a FundAccountDialogViewModel, which is either created here
 * or passed in by the caller.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs
{
    public partial class FundAccountDialog : Window
    {
        public FundAccountDialog()
        {
            InitializeComponent();
            DataContext = new FundAccountDialogViewModel();
        }

        public FundAccountDialog(FundAccountDialogViewModel viewModel)
        {
            InitializeComponent();
            // The caller keeps this view model and can read the values the bindings set.
            DataContext = viewModel;
        }
    }
}
