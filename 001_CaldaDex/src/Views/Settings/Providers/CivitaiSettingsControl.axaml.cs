/*
 * Avalonia code-behind whose constructor only builds the control from its markup.
 */
using Avalonia.Controls;

namespace CaldaDex.Views.Settings.Providers;

public partial class CivitaiSettingsControl : UserControl
{
    public CivitaiSettingsControl()
    {
        // Without this call, none of the markup's child controls are created.
        InitializeComponent();
    }
}
