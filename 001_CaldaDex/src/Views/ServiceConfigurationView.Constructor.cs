using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Threading;

using Avalonia.Interactivity;

namespace CaldaDex.Views
{
    public partial class ServiceConfigurationView : UserControl
    {
        // Items panel used by the view's lists: a horizontal wrapping panel.
        private static readonly ITemplate<Panel?> WrapItemsPanel =
            new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

        public ServiceConfigurationView()
        {
            // Loads the paired .axaml markup and builds the control tree; named controls exist
            // only after this call.
            InitializeComponent();
        }
    }
}
