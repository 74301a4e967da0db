/*
 * Shows a modal dialog over the desktop main window with a step description and its position, for
 * example step 2 of 5. The dialog is built and shown on the UI thread. Because InvokeAsync gets an
 * async callback, the returned task finishes only after the dialog closes. If the app has no
 * classic desktop lifetime or no main window yet, nothing is shown and the task completes at once.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using CaldaDex.ViewModels.Dialogs;
using CaldaDex.Views.Dialogs;

namespace CaldaDex.Services
{
    /// <summary>
    /// Service for showing step-by-step feedback dialogs to users
    /// </summary>
    public class StepFeedbackService : IStepFeedbackService
    {
        public async Task ShowStepAsync(string description, int currentStep, int totalSteps)
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Get the main window
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.MainWindow != null)
                {
                    // The view model is filled before it becomes the DataContext, so the dialog
                    // binds to the final values when it first renders.
                    var viewModel = new StepFeedbackDialogViewModel
                    {
                        StepDescription = description,
                        CurrentStep = currentStep,
                        TotalSteps = totalSteps
                    };

                    var dialog = new StepFeedbackDialog
                    {
                        DataContext = viewModel
                    };

                    await dialog.ShowDialog(desktop.MainWindow);
                }
            });
        }
    }
}
