using System.Collections.Generic;

namespace CaldaDex.Services;

/// <summary>
/// Defines a single credential field required by an authentication method
/// </summary>
public class CredentialField
{
    /// <summary>
    /// The name/key of this credential field
    /// </summary>
    public string Key { get; set; } = string.Empty;
    
    /// <summary>
    /// Display name for the credential field
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    
    /// <summary>
    /// Description explaining what this credential is used for
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Whether this credential should be treated as a secret
    /// </summary>
    public bool IsSecret { get; set; } = true;
    
    /// <summary>
    /// Optional validation pattern for the credential value
    /// </summary>
    public string? ValidationPattern { get; set; }
    
    /// <summary>
    /// Placeholder text for UI input fields
    /// </summary>
    public string? Placeholder { get; set; }
}

/// <summary>
/// Result of credential validation
/// </summary>
public class CredentialValidationResult
{
    /// <summary>
    /// Whether the credentials are valid for this authentication method
    /// </summary>
    public bool IsValid { get; set; }
    
    /// <summary>
    /// Validation message or error description
    /// </summary>
    public string Message { get; set; } = string.Empty;
    
    /// <summary>
    /// Additional validation details
    /// </summary>
    public Dictionary<string, string> Details { get; set; } = new();
}
