using Avalonia.Controls;

namespace CaldaDex.Views;

public partial class ServersView : UserControl
{
    public ServersView()
    {
        InitializeComponent();
        
        // Keeps any DataContext already set; otherwise the view supplies its own model.
        if (DataContext == null)
        {
            var viewModel = new ViewModels.ServersViewModel();
            DataContext = viewModel;
        }
    }
}
