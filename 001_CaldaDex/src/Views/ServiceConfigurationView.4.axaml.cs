using Avalonia.Controls;

namespace CaldaDex.Views
{
    public partial class ServiceConfigurationView : UserControl
    {
    }
}
