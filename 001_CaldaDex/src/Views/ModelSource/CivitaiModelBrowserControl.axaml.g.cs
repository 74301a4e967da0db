using Avalonia.Controls;
using Avalonia.Layout;

namespace CaldaDex.Views.ModelSource {
    public partial class CivitaiModelBrowserControl : UserControl {
        private static WrapPanel CreateModelItemsPanel() {
            return new WrapPanel {
                Orientation = Orientation.Horizontal
            };
        }
    }
}
