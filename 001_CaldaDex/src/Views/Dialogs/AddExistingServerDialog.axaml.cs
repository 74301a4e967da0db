/*
 * Avalonia dialog window that loads its XAML layout and can bind to an
 * AddPrivateVMDialogViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class AddExistingServerDialog : Window
{
    /// <summary>
    /// Leaves DataContext unset, so bindings have no source until a caller assigns one.
    /// </summary>
    public AddExistingServerDialog()
    {
        InitializeComponent();
    }

    public AddExistingServerDialog(AddPrivateVMDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
