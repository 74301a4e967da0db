/*
 * An Avalonia user control that adds no logic of its own.
 */
using Avalonia.Controls;

namespace CaldaDex.Views.ModelSource;

public partial class LocalModelSourceControl : UserControl
{
    public LocalModelSourceControl()
    {
        // Builds the child controls described in the paired markup file.
        InitializeComponent();
    }
}
