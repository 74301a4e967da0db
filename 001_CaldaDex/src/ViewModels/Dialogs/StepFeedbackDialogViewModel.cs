/*
 * Holds step counters and a description for progress display; StepProgress turns 2 and 5 into
 * "Step 2 of 5" and gives an empty string when the total is zero or less.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// Step feedback info for progress display
/// </summary>
public partial class StepFeedbackDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private int _currentStep;

    [ObservableProperty]
    private int _totalSteps;

    [ObservableProperty]
    private string _stepDescription = string.Empty;

    public string StepProgress => TotalSteps > 0 ? $"Step {CurrentStep} of {TotalSteps}" : "";
}
