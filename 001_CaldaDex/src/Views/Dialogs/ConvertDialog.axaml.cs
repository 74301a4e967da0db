/*
 * Avalonia window whose bindings use a ConvertDialogViewModel, either passed in or newly created
 * by the parameterless constructor.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class ConvertDialog : Window
{
    public ConvertDialog(ConvertDialogViewModel viewModel)
    {
        InitializeComponent();
        // Set after InitializeComponent, so the loaded controls bind to this view model.
        DataContext = viewModel;
    }

    public ConvertDialog() : this(new ConvertDialogViewModel())
    {
    }
}
