/*
 * Page that loads its XAML layout; the second constructor chains to the first, so the layout
 * exists before the given view model becomes its DataContext.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Pages;

namespace CaldaDex.Views.Pages
{
    public partial class OfferSelectionPage : UserControl
    {
        public OfferSelectionPage()
        {
            InitializeComponent();
        }

        public OfferSelectionPage(OfferSelectionPageViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
    }
}
