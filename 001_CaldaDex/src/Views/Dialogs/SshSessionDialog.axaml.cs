/*
 * Avalonia window that loads its XAML layout and, through the second constructor, binds a supplied
 * view model.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class SshSessionDialog : Window
{
    public SshSessionDialog()
    {
        InitializeComponent();
    }

    public SshSessionDialog(SshSessionDialogViewModel viewModel)
    {
        InitializeComponent();
        // Assigned after InitializeComponent so the loaded controls bind to this view model.
        DataContext = viewModel;
    }
}
