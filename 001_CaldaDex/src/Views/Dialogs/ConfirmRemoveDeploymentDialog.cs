/*
 * Avalonia confirmation window that shows a model and instance name via bindings to itself,
 * closing with true to confirm removal or false to cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CaldaDex.Views.Dialogs;

public partial class ConfirmRemoveDeploymentDialog : Window
{
    public string ModelName { get; }
    public string InstanceName { get; }

    // Parameterless constructor for XAML loader
    public ConfirmRemoveDeploymentDialog()
    {
        ModelName = string.Empty;
        InstanceName = string.Empty;
        InitializeComponent();
        DataContext = this;
    }

    public ConfirmRemoveDeploymentDialog(string modelName, string instanceName)
    {
        // The names are get-only with no change notification, so they are assigned before
        // DataContext is set and the bindings first read them.
        ModelName = modelName;
        InstanceName = instanceName;
        InitializeComponent();
        DataContext = this;
    }

    private void Cancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close(false);
    }

    private void Remove_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This value becomes the result that the caller of ShowDialog awaits.
        Close(true);
    }
}
