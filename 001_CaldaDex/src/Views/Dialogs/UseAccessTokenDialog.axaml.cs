using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Dialog that displays an access token's details, its URL-encoded form and usage instructions.
/// </summary>
public partial class UseAccessTokenDialog : Window
{
    public UseAccessTokenDialog()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Null or other DataContext types attach nothing.
        if (DataContext is UseAccessTokenDialogViewModel vm)
        {
            // Lets the view model close this window; the handler is not detached when the
            // DataContext changes.
            vm.RequestClose += () => Close();
        }
    }
}
