/*
 * Avalonia user control for the VastAi settings, with its layout defined in XAML.
 */
#pragma warning disable CS0104
using Avalonia.Controls;

namespace CaldaDex.Views.Settings.Providers
{
    public partial class VastAiSettingsControl : UserControl
    {
        public VastAiSettingsControl()
        {
            // Loads the paired XAML markup, so its controls exist only after this call.
            InitializeComponent();
        }
    }
}
