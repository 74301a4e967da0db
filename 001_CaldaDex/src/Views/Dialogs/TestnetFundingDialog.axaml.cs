using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs
{
    public partial class TestnetFundingDialog : Window
    {
        /// <summary>
        /// Parameterless form for XAML tooling; binds a default view model that does not fund.
        /// </summary>
        public TestnetFundingDialog()
        {
            InitializeComponent();
            DataContext = new TestnetFundingDialogViewModel();
        }

        /// <summary>
        /// Callers pass the view model, which starts funding the account when it is created.
        /// </summary>
        public TestnetFundingDialog(TestnetFundingDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
