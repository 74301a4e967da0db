using CaldaDex.Models.Library;

namespace CaldaDex.ViewModels.ModelSource;

/// <summary>
/// Interface for external model source browsers (e.g., Hugging Face).
/// Implement this interface to add new model source tabs.
/// </summary>
public interface IModelSourceBrowser
{
    /// <summary>
    /// Unique identifier for this provider (e.g., "huggingface", "aws_s3").
    /// </summary>
    string ProviderId { get; }

    /// <summary>
    /// Display name for the tab header (e.g., "Hugging Face", "AWS S3").
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Description shown in the tab.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Event raised when a model is selected for download.
    /// The main ViewModel subscribes to add the model to the library.
    /// </summary>
    event EventHandler<MLModel>? ModelSelected;

    /// <summary>
    /// Gets the currently selected model from this browser.
    /// </summary>
    MLModel? GetSelectedModel();

    /// <summary>
    /// Called when switching to this tab. Browser should show its content.
    /// </summary>
    void OnActivated();

    /// <summary>
    /// Called when switching away from this tab. Browser should hide its content.
    /// </summary>
    void OnDeactivated();
}
