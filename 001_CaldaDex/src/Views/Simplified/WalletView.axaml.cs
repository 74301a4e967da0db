/*
 * Code-behind that turns a double-tap on an account row into the wallet view model's show-details
 * command, passing that row's account.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels;
using Avalonia.Input;

namespace CaldaDex.Views.Simplified;

public partial class WalletView : UserControl
{
    public WalletView()
    {
        InitializeComponent();
    }
    
    private void AccountRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Taps on anything but a Border bound to an account, or outside a WalletViewModel, do
        // nothing.
        if (sender is Border border && border.DataContext is SimpleAccountViewModel account)
        {
            // Execute the show account details command
            if (DataContext is WalletViewModel vm)
            {
                vm.ShowAccountDetailsCommand.Execute(account);
            }
        }
    }
}
