/*
 * Shows the withdraw dialog window, loading its markup and then binding it to a view model passed
 * in or freshly created.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;
namespace CaldaDex.Views.Dialogs;

public partial class WithdrawDialog : Window
{
    public WithdrawDialog(WithdrawDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// With no arguments, the window builds its own default view model.
    /// </summary>
    public WithdrawDialog()
    {
        InitializeComponent();
        DataContext = new WithdrawDialogViewModel();
    }
}
