/*
 * Window that sets the given view model as its DataContext, so its XAML bindings resolve against
 * it.
 */
namespace CaldaDex.Views.Dialogs;

using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

public partial class PaymentDialog : Window
{
    public PaymentDialog(PaymentDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Parameterless form builds its own default view model.
    /// </summary>
    public PaymentDialog() : this(new PaymentDialogViewModel())
    {
    }
}
