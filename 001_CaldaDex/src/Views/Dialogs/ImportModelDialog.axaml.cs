/*
 * Window code-behind that loads its markup, then binds it to an import-model view model, either a
 * new one or one the caller passes in.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs;

public partial class ImportModelDialog : Window
{
    public ImportModelDialog()
    {
        InitializeComponent();
        DataContext = new ImportModelDialogViewModel();
    }

    /// <summary>
    /// The caller keeps a reference to the view model it passes in.
    /// </summary>
    public ImportModelDialog(ImportModelDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
