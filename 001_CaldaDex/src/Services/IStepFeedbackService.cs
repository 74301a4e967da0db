using System.Threading.Tasks;

namespace CaldaDex.Services;

/// <summary>
/// Service for showing step-by-step feedback to the user during long-running operations
/// </summary>
public interface IStepFeedbackService
{
    /// <summary>
    /// Show a step with description
    /// </summary>
    /// <param name="description">Description of the current step</param>
    /// <param name="currentStep">Current step number (1-based)</param>
    /// <param name="totalSteps">Total number of steps</param>
    Task ShowStepAsync(string description, int currentStep, int totalSteps);
}
