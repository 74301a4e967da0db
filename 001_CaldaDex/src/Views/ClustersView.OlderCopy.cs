/*
 * Avalonia user control that runs its view model's load command each time a ClustersViewModel
 * becomes its data context.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class ClustersView : UserControl
{
    public ClustersView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A null data context or any other type skips loading.
        if (DataContext is ClustersViewModel vm)
            vm.LoadCommand.Execute(null);
    }

}
