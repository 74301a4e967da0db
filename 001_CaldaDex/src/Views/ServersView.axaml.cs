/*
 * Avalonia user control whose constructor builds its layout from the paired markup file.
 */
using Avalonia.Controls;

namespace CaldaDex.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
    }
}
