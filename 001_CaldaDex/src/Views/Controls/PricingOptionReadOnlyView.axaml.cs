/*
 * Avalonia user control whose constructor builds its visual tree from markup.
 */
using Avalonia.Controls;

namespace CaldaDex.Views.Controls;

public partial class PricingOptionReadOnlyView : UserControl
{
    public PricingOptionReadOnlyView()
    {
        // Must run before any named child controls are accessed.
        InitializeComponent();
    }
}
