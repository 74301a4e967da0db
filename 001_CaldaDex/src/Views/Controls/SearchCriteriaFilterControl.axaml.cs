/*
 * Avalonia user control whose constructor only calls InitializeComponent to load its AXAML layout.
 */
using Avalonia;
using Avalonia.Controls;

namespace CaldaDex.Views.Controls;

public partial class SearchCriteriaFilterControl : UserControl
{
    public SearchCriteriaFilterControl() => InitializeComponent();
}
