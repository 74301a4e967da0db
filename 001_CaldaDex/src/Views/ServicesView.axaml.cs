/*
 * Avalonia user control that loads its markup and creates its own view model if none was assigned.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class ServicesView : UserControl
{
    public ServicesView()
    {
        InitializeComponent();
        // Runs after InitializeComponent so a DataContext set in the markup is kept.
        if (DataContext == null) DataContext = new ServicesViewModel();
    }
}
