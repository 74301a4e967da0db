/*
 * Code-behind that forwards clicks in a Civitai model browser to the view model set as its
 * DataContext. Card presses and the select button do nothing unless that DataContext is a
 * CivitaiModelBrowserViewModel. The settings button first closes an open ImportModelDialog with a
 * false result. It then takes the navigation service and the settings view model from the app's
 * service provider and navigates to settings.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using CaldaDex.Models.Library;
using CaldaDex.Services;
using CaldaDex.ViewModels.ModelSource;
using CaldaDex.ViewModels;
using CaldaDex.Views.Dialogs;
using System.Linq;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Views.ModelSource;

public partial class CivitaiModelBrowserControl : UserControl
{
    public CivitaiModelBrowserControl()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// The clicked card's own DataContext supplies the model item. Presses on anything other than a
    /// Border bound to a CivitaiModelItem are ignored.
    /// </summary>
    private void ModelCard_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Border border &&
            border.DataContext is CivitaiModelItem model)
        {
            // Get the ViewModel and show detail
            if (DataContext is CivitaiModelBrowserViewModel vm)
            {
                vm.ViewModelDetailCommand.Execute(model);
            }
        }
    }

    private void SelectModel_Click(object? sender, RoutedEventArgs e)
    {
        // Signal that a model was selected
        if (DataContext is CivitaiModelBrowserViewModel vm)
        {
            vm.RaiseModelSelected();
        }
    }

    private void GoToSettings_Click(object? sender, RoutedEventArgs e)
    {
        // Close dialog and navigate to settings
        var desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        if (desktop != null)
        {
            // Only the first open ImportModelDialog is closed. If none is open, navigation still
            // goes ahead.
            var dialog = desktop.Windows.OfType<ImportModelDialog>().FirstOrDefault();
            dialog?.Close(false);
        }

        // Navigate to settings
        if (Avalonia.Application.Current is App app && app.Services != null)
        {
            var navigationService = app.Services.GetService<INavigationService>();
            var settingsViewModel = app.Services.GetService<SettingsViewModel>();
            // If either service cannot be resolved, navigation is skipped without any error.
            if (navigationService != null && settingsViewModel != null)
            {
                navigationService.NavigateTo(settingsViewModel, "Settings");
            }
        }
    }
}
