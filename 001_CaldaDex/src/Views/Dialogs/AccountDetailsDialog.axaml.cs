using Avalonia.Controls;
using Avalonia.Input;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class AccountDetailsDialog : Window
{
    // Default constructor for XAML previewer
    public AccountDetailsDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds a fresh AccountDetailsDialogViewModel around the given account, so this dialog is the
    /// only holder of that view model.
    /// </summary>
    public AccountDetailsDialog(AccountViewModel account)
    {
        InitializeComponent();
        DataContext = new AccountDetailsDialogViewModel(account);
    }

    /// <summary>
    /// Binds the caller's own view model unchanged, so the caller keeps a reference to it.
    /// </summary>
    public AccountDetailsDialog(AccountDetailsDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
