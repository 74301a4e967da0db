/*
 * Avalonia user control whose constructor loads its markup-defined layout and bindings.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CaldaDex.Views.Settings.Providers;

public partial class HuggingFaceHubSettingsControl : UserControl
{
    public HuggingFaceHubSettingsControl()
    {
        // Without this call the control would show none of its markup content.
        InitializeComponent();
    }
}
