using System;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Library;
using CaldaDex.Models.Tasks;

namespace CaldaDex.Services.Library;

/// <summary>
/// Service for managing the AI model library and deployments.
/// This service coordinates between the model file providers (discovery) and delegates to specialized sub-services.
/// </summary>
public interface ILibraryService
{
    /// <summary>
    /// Gets the complete library model that integrates quotes and deployed models by source.
    /// </summary>
    AppLibrary Library { get; }
    
    /// <summary>
    /// Refreshes the quotes in the library by reloading them from the repository.
    /// </summary>
    /// <returns>True if quotes were successfully refreshed, false otherwise.</returns>
    Task<bool> RefreshLibraryQuotesAsync();
    
    /// <summary>
    /// Saves a quote to the library repository.
    /// </summary>
    /// <param name="libraryQuote">The quote with model and instance to save</param>
    /// <returns>True if the quote was successfully saved, false otherwise.</returns>
    Task<bool> SaveQuoteAsync(LibraryQuote libraryQuote);
    
    /// <summary>
    /// Deletes a quote from the library repository.
    /// </summary>
    /// <param name="libraryQuote">The quote to delete</param>
    /// <returns>True if the quote was successfully deleted, false otherwise.</returns>
    Task<bool> DeleteQuoteAsync(LibraryQuote libraryQuote);

    /// <summary>
    /// Event raised when deployments are added, updated, or removed.
    /// This is a general event for backward compatibility.
    /// </summary>
    event EventHandler<DeploymentsChangedEventArgs>? DeploymentsChanged;

    /// <summary>
    /// Event raised when Library.Models has been replaced (refresh, add, import, edit, remove).
    /// </summary>
    event EventHandler? ModelsChanged;

    /// <summary>
    /// Refreshes the deployable models by discovering models from all accessible credential folders
    /// across all providers. This is a blocking call that waits for providers to be ready and
    /// discovers models before returning.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the refresh operation</param>
    /// <returns>Task that represents the asynchronous refresh operation and returns when deployable models are discovered</returns>
    Task<bool> RefreshDeployableModelsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Manually add a model to the library from search results or other sources.
    /// </summary>
    /// <param name="model">The model to add to the library</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The updated model with library information</returns>
    Task<MLModel> AddModelToLibraryAsync(MLModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a model from the library: a remote or referenced model leaves the index, a model
    /// copied into the library folder leaves with its files when deleteFiles is true.
    /// </summary>
    /// <param name="model">The library model to remove</param>
    /// <param name="deleteFiles">Delete the copied files of a model inside the library folder</param>
    /// <returns>True if the model was removed, false otherwise</returns>
    Task<bool> RemoveModelFromLibraryAsync(MLModel model, bool deleteFiles);

    /// <summary>
    /// Imports a model from a local folder into the library.
    /// </summary>
    /// <param name="sourceFolderPath">The path to the local folder containing the model files</param>
    /// <param name="name">The display name for the model</param>
    /// <param name="description">Optional description for the model</param>
    /// <param name="servingFramework">The serving framework for the model. If null, will be auto-detected from folder contents.</param>
    /// <param name="copyToLibrary">If true, copies the folder to the library folder; if false, references the original location</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A status task containing the imported model or error details</returns>
    StatusTask<MLModel> ImportModelAsync(string sourceFolderPath, string name, string? description = null,
        ServingFramework? servingFramework = null, bool copyToLibrary = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deploys a model to a cloud hosting instance. This will create and start the instance if needed and then deploy the model.
    /// </summary>
    /// <param name="model">The discovered model to be deployed (required).</param>
    /// <param name="instance">The instance that will be used to deploy the model (required).</param>
    /// <returns>Task you can use to observe progress and errors, and once completed will contain the deployment represented by this call.</returns>
    StatusTask<ModelDeployment> DeployModelAsync(MLModel model, Instance instance);

    /// <summary>
    /// Infers the appropriate serving framework for a given folder path using
    /// the current provider's inference strategy. When the provider has its
    /// own determination logic, that takes precedence.
    /// </summary>
    /// <param name="folderPath">The folder path to analyze</param>
    /// <returns>The inferred serving framework</returns>
    ServingFramework InferServingFramework(string folderPath);
    
    /// <summary>
    /// Removes an existing model deployment from the library.
    /// </summary>
    /// <param name="deployment">The deployment to remove</param>
    /// <returns>True if the deployment was successfully removed, false otherwise</returns>
    Task<bool> RemoveDeploymentAsync(ModelDeployment deployment);

    /// <summary>
    /// Refreshes the deployments on myriad running instance accounts.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the refresh operation</param>
    /// <returns>True if the deplyment refresh was successfully initiated, false otherwise</returns>
    Task<bool> RefreshDeployedModelsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Defines the types of changes that can occur to deployments.
    /// </summary>
    enum DeploymentChangeType
    {
        /// <summary>
        /// A deployment was added to the library.
        /// </summary>
        Added,
        
        /// <summary>
        /// An existing deployment was updated in the library.
        /// </summary>
        Updated,
        
        /// <summary>
        /// A deployment was removed from the library.
        /// </summary>
        Removed
    }

    /// <summary>
    /// Event args for deployments events.
    /// </summary>
    class DeploymentsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the model deployment that was changed.
        /// </summary>
        public ModelDeployment Deployment { get; }
        
        /// <summary>
        /// Gets the type of change that occurred (Added, Updated, or Removed).
        /// </summary>
        public DeploymentChangeType ChangeType { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentsChangedEventArgs"/> class.
        /// </summary>
        /// <param name="changeType">Gets the type of change that occurred (Added, Updated, or Removed)</param>
        /// <param name="deployment">Gets the model deployment that that was changed</param>
        public DeploymentsChangedEventArgs(DeploymentChangeType changeType, ModelDeployment deployment)
        {
            // Both values are set only here and are read-only afterwards, so handlers see the
            // change as it was raised.
            ChangeType = changeType;
            Deployment = deployment;
        }
    }
}
