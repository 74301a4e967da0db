using CaldaDex.Models.App;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CaldaDex.Services;

/// <summary>
/// Interface for provider-specific settings management.
/// Each provider implements this to define its own settings, validation, and storage mechanisms.
/// </summary>
public interface IProviderSettings
{
    /// <summary>
    /// Display name for this provider
    /// </summary>
    string ProviderDisplayName { get; }
    
    /// <summary>
    /// Description of what this provider does
    /// </summary>
    string ProviderDescription { get; }
    
    /// <summary>
    /// Get the list of credential fields this provider requires
    /// </summary>
    List<CredentialField> GetRequiredCredentials();
    
    /// <summary>
    /// Get provider settings with decrypted credentials
    /// </summary>
    /// <typeparam name="T">Settings type that implements IProviderAppSettings</typeparam>
    /// <returns>Provider-specific settings object</returns>
    Task<T> GetSettingsAsync<T>() where T : class, IProviderAppSettings, new();
    
    /// <summary>
    /// Validate provider settings
    /// </summary>
    /// <param name="settings">Settings to validate</param>
    /// <returns>Validation result with success/error information</returns>
    Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings);
    
    /// <summary>
    /// Store provider settings with encryption
    /// </summary>
    /// <param name="settings">Settings to store</param>
    Task StoreSettingsAsync(IProviderAppSettings settings);
    
    /// <summary>
    /// Load current credential status for display in UI
    /// </summary>
    /// <returns>Dictionary of field keys to status messages</returns>
    Task<Dictionary<string, string>> LoadCredentialStatusAsync();
    
    /// <summary>
    /// Clear all stored settings for this provider
    /// </summary>
    Task ClearSettingsAsync();
}
