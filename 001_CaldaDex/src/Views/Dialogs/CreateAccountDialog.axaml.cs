/*
 * Avalonia window code-behind that loads its markup, then uses either a new or a caller-supplied
 * view model as its data context.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class CreateAccountDialog : Window
{
    public CreateAccountDialog()
    {
        InitializeComponent();
        DataContext = new CreateAccountDialogViewModel();
    }

    public CreateAccountDialog(CreateAccountDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
