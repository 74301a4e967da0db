/*
 * Avalonia window whose view-model constructor chains to the parameterless one, so the XAML loads
 * before the data context is set.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class ConfirmInstanceDestroyDialog : Window
{
    public ConfirmInstanceDestroyDialog()
    {
        InitializeComponent();
    }

    public ConfirmInstanceDestroyDialog(ConfirmInstanceDestroyDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
