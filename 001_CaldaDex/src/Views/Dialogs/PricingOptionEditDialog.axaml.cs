/*
 * Avalonia window for editing a pricing option that closes when its view model reports a boolean
 * result.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels;

namespace CaldaDex.Views.Dialogs
{
    public partial class PricingOptionEditDialog : Window
    {
        public PricingOptionEditDialog()
        {
            InitializeComponent();
        }

        public PricingOptionEditDialog(PricingOptionEditDialogViewModel viewModel) : this()
        {
            DataContext = viewModel;
            viewModel.DialogResult += OnDialogResult;
        }

        private void OnDialogResult(object? sender, bool result)
        {
            // Passing the boolean to Close makes it the value returned to whoever awaited
            // ShowDialog on this window.
            Close(result);
        }
    }
}
