/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace CaldaDex.Views;

public partial class MarketplaceBrowseView : UserControl
{
    public MarketplaceBrowseView()
    {
        // Without this call the control would show no content.
        InitializeComponent();
    }
}
