namespace CaldaDex.Services.Hosts;

/// <summary>
/// Represents a single credential field configuration for a hosting provider
/// </summary>
public class CredentialField
{
    /// <summary>
    /// Unique identifier for the credential field (e.g., "apiKey", "token", "accessKey")
    /// </summary>
    public string Key { get; set; } = string.Empty;
    
    /// <summary>
    /// Display name shown to users (e.g., "API Key", "Access Token")
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    
    /// <summary>
    /// Helpful description explaining what this credential is used for
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether the field contains sensitive data and should be hidden/encrypted
    /// </summary>
    public bool IsSecret { get; set; } = true;
    
    /// <summary>
    /// Regex pattern for basic format validation (e.g., API key format)
    /// </summary>
    public string? ValidationPattern { get; set; }
    
    /// <summary>
    /// Example or placeholder text to help users understand expected format
    /// </summary>
    public string? Placeholder { get; set; }
}
