/*
 * Avalonia dialog window code-behind that loads its XAML layout and binds it to a view model,
 * either newly created or supplied by the caller.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class AddExternalAccountDialog : Window
{
    public AddExternalAccountDialog()
    {
        InitializeComponent();
        this.DataContext = new AddExternalAccountDialogViewModel();
    }

    /// <summary>
    /// The caller keeps its own reference to the view model the dialog binds to.
    /// </summary>
    public AddExternalAccountDialog(AddExternalAccountDialogViewModel viewModel)
    {
        InitializeComponent();
        this.DataContext = viewModel;
    }
}
