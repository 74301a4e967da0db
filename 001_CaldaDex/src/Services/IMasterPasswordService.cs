using System;

namespace CaldaDex.Services;

/// <summary>
/// Service for managing the master password used for provider settings encryption
/// </summary>
public interface IMasterPasswordService
{
    /// <summary>
    /// Whether master password has been set
    /// </summary>
    bool HasMasterPassword { get; }
    
    /// <summary>
    /// Set the master password for the application session
    /// </summary>
    /// <param name="masterPassword">Password to use for encrypting/decrypting provider settings</param>
    void SetMasterPassword(string masterPassword);
    
    /// <summary>
    /// Get the current master password
    /// </summary>
    /// <returns>The master password, or null if not set</returns>
    string? GetMasterPassword();
    
    /// <summary>
    /// Clear the current master password (typically on logout)
    /// </summary>
    void ClearMasterPassword();
    
    /// <summary>
    /// Event raised when master password is changed or cleared
    /// </summary>
    event EventHandler<MasterPasswordChangedEventArgs>? MasterPasswordChanged;
}
