/*
 * Code-behind for a Hugging Face model browser that turns clicks into calls on the
 * HuggingFaceModelBrowserViewModel found in its DataContext. Pressing a model card passes that
 * model to the view model and opens a modal detail dialog bound to the same view model. The
 * dialog's result decides whether the selection is raised or the detail is closed. A settings link
 * closes an open import dialog and navigates to settings through services from the application
 * container.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using CaldaDex.Models.Library;
using CaldaDex.ViewModels.ModelSource;
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Views.ModelSource
{
    public partial class HuggingFaceModelBrowserControl : UserControl
    {
        public HuggingFaceModelBrowserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is async void because it is an event handler. The model comes from the DataContext
        /// of the Border that was pressed.
        /// </summary>
        private async void ModelCard_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is Border border && border.DataContext is HuggingFaceModelItem model)
            {
                if (this.DataContext is HuggingFaceModelBrowserViewModel vm)
                {
                    // Set up for dialog
                    vm.ViewModelDetailCommand.Execute(model);
                    
                    var parentWindow = Avalonia.VisualTree.VisualExtensions.GetVisualRoot(this) as Window;
                    
                    if (parentWindow != null)
                    {
                        // The dialog shares the browser's view model, so it sees the state set by
                        // the detail command above.
                        var dialog = new HuggingFaceModelDetailDialog
                        {
                            DataContext = vm
                        };
                        
                        // Show dialog and wait for result
                        var result = await dialog.ShowDialog<bool?>(parentWindow);
                        
                        // A null or false result takes the close path.
                        if (result == true)
                        {
                            vm.RaiseModelSelected();
                        }
                        else
                        {
                            vm.CloseModelDetailCommand.Execute(null);
                        }
                    }
                }
            }
        }

        private void SelectModel_Click(object? sender, RoutedEventArgs e)
        {
            if (this.DataContext is HuggingFaceModelBrowserViewModel vm)
            {
                vm.RaiseModelSelected();
            }
        }

        private void GoToSettings_Click(object? sender, RoutedEventArgs e)
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                var dialog = lifetime.Windows
                    .OfType<ImportModelDialog>()
                    .FirstOrDefault();
                    
                // Only the first import dialog found is closed, with false as its result, before
                // navigation starts.
                dialog?.Close(false);
            }

            if (Avalonia.Application.Current is App app && app.Services != null)
            {
                var navigationService = app.Services.GetService<CaldaDex.Services.INavigationService>();
                var settingsViewModel = app.Services.GetService<CaldaDex.ViewModels.SettingsViewModel>();
                
                // If either service is not registered, no navigation happens.
                if (navigationService != null && settingsViewModel != null)
                {
                    navigationService.NavigateTo(settingsViewModel, "Settings");
                }
            }
        }
    }
}
