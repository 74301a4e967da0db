using Avalonia.Controls;

namespace CaldaDex.Views.Dialogs;

/// <summary>
/// Shown after a purchase went through and its token was stored.
/// </summary>
public partial class PurchaseSuccessDialog : Window
{
    public PurchaseSuccessDialog()
    {
        InitializeComponent();
        this.AttachSharedTitleBarDragHandler();

        var closeButton = this.FindControl<Button>("CloseButton");
        if (closeButton != null)
        {
            closeButton.Click += (_, _) => Close();
        }
    }
}
