using System.Collections.Generic;
using System.Threading.Tasks;
using CaldaDex.Models.App;

namespace CaldaDex.Services.Hosts;

/// <summary>
/// Centralized service for provider settings and credential management
/// </summary>
public interface IProviderSettings
{
    /// <summary>
    /// Gets the display name for this provider
    /// </summary>
    string ProviderDisplayName { get; }
    
    /// <summary>
    /// Gets the description for this provider
    /// </summary>
    string ProviderDescription { get; }
    
    /// <summary>
    /// Gets the list of required credential fields for this provider
    /// </summary>
    System.Collections.Generic.List<CredentialField> GetRequiredCredentials();
    
    /// <summary>
    /// Gets the strongly-typed settings for this provider
    /// </summary>
    Task<T> GetSettingsAsync<T>() where T : class, IProviderAppSettings, new();
    
    /// <summary>
    /// Validates the provided settings without storing them
    /// </summary>
    Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings);
    
    /// <summary>
    /// Securely stores the settings
    /// </summary>
    Task StoreSettingsAsync(IProviderAppSettings settings);
    
    /// <summary>
    /// Loads the current status of credentials for all required fields
    /// </summary>
    Task<Dictionary<string, string>> LoadCredentialStatusAsync();
    
    /// <summary>
    /// Clears all settings for this provider
    /// </summary>
    Task ClearSettingsAsync();
}
