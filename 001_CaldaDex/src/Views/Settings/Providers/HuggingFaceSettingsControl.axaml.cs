/*
 * Avalonia user control whose constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls;

namespace CaldaDex.Views.Settings.Providers
{
    public partial class HuggingFaceSettingsControl : UserControl
    {
        public HuggingFaceSettingsControl()
        {
            InitializeComponent();
        }
    }
}
