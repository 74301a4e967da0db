/*
 * Forwards a double-tap on an account row to the wallet view model's show-details command, passing
 * that row's account.
 */
using Avalonia.Controls;
using Avalonia.Input;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class WalletView : UserControl
{
    /// <summary>
    /// 双击账户行，打开账户详情对话框
    /// </summary>
    private void AccountRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Taps on anything except an account-bound Border are silently ignored.
        if (sender is Border border && border.DataContext is SimpleAccountViewModel account)
        {
            if (this.DataContext is WalletViewModel viewModel)
            {
                viewModel.ShowAccountDetailsCommand.Execute(account);
            }
        }
    }
}
