using Avalonia.Controls;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Confirms the purchase of one pricing option: the price, the paying account and Buy Now. The
/// caller sets a PurchasePricingOptionViewModel as DataContext and closes the window from its
/// RequestClose (true after a purchase).
/// </summary>
public partial class PurchasePricingOptionDialog : Window
{
    public PurchasePricingOptionDialog()
    {
        InitializeComponent();
        this.AttachSharedTitleBarDragHandler();
    }
}
