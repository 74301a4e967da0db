using CaldaDex.Models.Library;

namespace CaldaDex.Services.Library;

/// <summary>
/// Abstract service interface for reading model files from external storage providers
/// and transferring models between different storage locations.
/// </summary>
public interface IModelFileProvider
{
    /// <summary>
    /// Unique identifier for this provider.
    /// </summary>
    string ProviderId { get; }
    
    /// <summary>
    /// Display name for the UI.
    /// </summary>
    string ProviderDisplayName { get; }
    
    /// <summary>
    /// Description of what this provider offers.
    /// </summary>
    string ProviderDescription { get; }
    
    /// <summary>
    /// Whether this provider requires authentication to function.
    /// </summary>
    bool RequiresAuthentication { get; }
    
    /// <summary>
    /// Search for models matching the specified criteria.
    /// </summary>
    Task<ModelSearchResult> SearchModelsAsync(
        ModelSearchParameters parameters, 
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get detailed information about a specific model.
    /// </summary>
    Task<ModelDetail> GetModelDetailAsync(
        string modelId, 
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Ensures the provider is ready to handle requests.
    /// </summary>
    Task EnsureReadyAsync();
    
    /// <summary>
    /// Gets the base path where models are stored for this provider.
    /// </summary>
    string GetModelBasePath();
    
    /// <summary>
    /// Transfers a model from a source URI to a destination path using this provider.
    /// </summary>
    Task<bool> TransferFromAsync(
        MLModel source, 
        string destinationLocator, 
        IProgress<double>? progress = null, 
        CancellationToken cancellationToken = default);
}
