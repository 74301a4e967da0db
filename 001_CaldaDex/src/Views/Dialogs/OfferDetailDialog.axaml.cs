/*
 * Avalonia dialog window: every constructor loads its markup first, and the two overloads then
 * bind either a new dialog view model wrapping an offer or a supplied one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class OfferDetailDialog : Window
{
    public OfferDetailDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to the parameterless constructor builds the controls before the data context is
    /// assigned.
    /// </summary>
    public OfferDetailDialog(OfferViewModel offer) : this()
    {
        DataContext = new OfferDetailDialogViewModel(offer);
    }

    public OfferDetailDialog(OfferDetailDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

}
