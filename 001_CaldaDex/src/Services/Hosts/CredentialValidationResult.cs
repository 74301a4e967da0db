namespace CaldaDex.Services.Hosts;

/// <summary>
/// Result of credential validation for a specific hosting provider
/// </summary>
public class CredentialValidationResult
{
    /// <summary>
    /// Whether the provided credential is valid for the hosting provider
    /// </summary>
    public bool IsValid { get; set; }
    
    /// <summary>
    /// Descriptive message about the validation result (success message or error reason)
    /// </summary>
    public string Message { get; set; } = string.Empty;
    
    /// <summary>
    /// Additional validation details, account information, or troubleshooting data
    /// </summary>
    public Dictionary<string, string> Details { get; set; } = new();
}
