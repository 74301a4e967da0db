using CaldaDex.Models.Account;
using CaldaDex.Models.Access;
using CaldaDex.Models.App;

namespace CaldaDex.Services.Storage;

/// <summary>
/// Abstract service for secure storage of sensitive data (private keys, credentials)
/// Supports both password-based and native OS keychain encryption
/// </summary>
public interface ISecureStorage
{
    #region Account Management

    /// <summary>
    /// Save account information with encrypted private key
    /// Automatically detects NetworkType from address format
    /// MachineAccounts will be auto-detected if AccountFlags is empty
    /// </summary>
    /// <param name="accountInfo">Account information (NetworkType and MachineAccount flags auto-set)</param>
    /// <param name="secretKey">Secret key to encrypt and store (optional - will use accountInfo.Secret if not provided)</param>
    Task<bool> CreateAccountAsync(AccountInfo accountInfo, string? secretKey = null);

    /// <summary>
    /// Update existing account information (secret key not changed)
    /// Only updates if account exists in storage
    /// </summary>
    Task<bool> UpdateAccountAsync(AccountInfo accountInfo);

    /// <summary>
    /// Retrieve account information with decrypted private key
    /// </summary>
    Task<AccountInfo?> RetrieveAccountAsync(string publicKey);

    /// <summary>
    /// Retrieve only the decrypted secret key for an account
    /// Used when you need just the secret without full account info
    /// </summary>
    Task<string?> RetrieveAccountSecretAsync(string publicKey);

    /// <summary>
    /// List all stored accounts with public information only (do not expose secrets)
    /// </summary>
    Task<List<AccountInfo>> ListAccountsAsync();

    /// <summary>
    /// List all accounts filtered by network type
    /// </summary>
    Task<List<AccountInfo>> ListAccountsByNetworkAsync(NetworkType networkType);

    /// <summary>
    /// Delete an account and its encrypted private key
    /// </summary>
    Task<bool> DeleteAccountAsync(string publicKey);

    /// <summary>
    /// Check if an account exists in storage
    /// </summary>
    Task<bool> AccountExistsAsync(string publicKey);

    /// <summary>
    /// Export encrypted account data for backup
    /// </summary>
    Task<string?> ExportAccountAsync(string publicKey);

    /// <summary>
    /// Import encrypted account data from backup
    /// </summary>
    Task<AccountInfo?> ImportAccountAsync(string encryptedData);

    /// <summary>
    /// Backup all accounts as encrypted JSON for memory wipe
    /// </summary>
    Task<string?> BackupAllAccountsAsync();

    /// <summary>
    /// Restore all accounts from encrypted JSON backup
    /// </summary>
    Task<List<AccountInfo>?> RestoreAllAccountsAsync(string backupData);

    /// <summary>
    /// Clear all cached account data from memory
    /// </summary>
    void ClearMemory();

    #endregion
    
    /// <summary>
    /// Provider name/identifier for logging and diagnostics
    /// Examples: "TPM2.0", "Argon2+Password", "macOS Keychain"
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Check if storage is available and accessible
    /// </summary>
    bool IsAvailable { get; }

    #region BrileVo Access
    
    /// <summary>
    /// Store BrileVo access with all related ability keys
    /// </summary>
    Task<bool> StoreBrileVoAccessAsync(BrileVoAccess access);

    /// <summary>
    /// List all BrileVo access entries
    /// </summary>
    Task<List<BrileVoAccess>> ListBrileVoAccessAsync();

    /// <summary>
    /// Delete BrileVo access and all associated ability keys
    /// </summary>
    Task<bool> DeleteBrileVoAccessAsync(string accessId);

    /// <summary>
    /// Find BrileVo access by server URL and route ID combination
    /// </summary>
    Task<BrileVoAccess?> FindByServerAndRouteAsync(string serverUrl, string routeId);
    
    #endregion
    
    #region Provider Management
    
    /// <summary>
    /// Store provider API credentials
    /// </summary>
    Task<bool> StoreProviderCredentialAsync(string providerId, string credential);
    
    /// <summary>
    /// Retrieve provider API credentials
    /// </summary>
    Task<string?> RetrieveProviderCredentialAsync(string providerId);
    
    /// <summary>
    /// Delete provider credentials
    /// </summary>
    Task<bool> DeleteProviderCredentialAsync(string providerId);

    /// <summary>
    /// Store complete provider settings
    /// </summary>
    Task<bool> StoreProviderSettingsAsync(string providerId, IProviderAppSettings settings);

    /// <summary>
    /// Retrieve complete provider settings
    /// </summary>
    Task<IProviderAppSettings?> RetrieveProviderSettingsAsync(string providerId);

    /// <summary>
    /// Retrieve all ProviderSettings instances stored in secure storage
    /// </summary>
    /// <returns>All stored deserialized/unencrypted providers settings</returns>
    Task<List<IProviderAppSettings>> RetrieveAllProviderSettingsAsync();

    /// <summary>
    /// Delete provider settings
    /// </summary>
    Task<bool> DeleteProviderSettingsAsync(string providerId);
    
    #endregion
    
    #region SSH Keys
    
    /// <summary>
    /// Store SSH private key for server access
    /// </summary>
    Task<bool> StoreSshKeyAsync(string serverId, string privateKey);
    
    /// <summary>
    /// Retrieve SSH private key
    /// </summary>
    Task<string?> RetrieveSshKeyAsync(string serverId);
    
    /// <summary>
    /// Delete SSH key
    /// </summary>
    Task<bool> DeleteSshKeyAsync(string serverId);
    
    #endregion
    
    #region Security Management
    
    /// <summary>
    /// Check if master password/unlock is required and valid
    /// </summary>
    Task<bool> ValidateMasterPasswordAsync();
    
    /// <summary>
    /// Delete all sensitive data (dangerous operation!)
    /// </summary>
    Task<bool> DeleteAllDataAsync();
    
    /// <summary>
    /// Export all stored data for backup
    /// </summary>
    Task<byte[]?> ExportAllAsync();
    
    /// <summary>
    /// Import data from backup
    /// </summary>
    Task<bool> ImportAllAsync(byte[] encryptedData, string password);
    
    #endregion
    
    #region Application Settings
    
    /// <summary>
    /// Store application settings in secure storage
    /// </summary>
    Task<bool> StoreAppSettingsAsync(AppSettings settings);

    /// <summary>
    /// Retrieve application settings from secure storage
    /// </summary>
    /// <param name="password"></param>
    Task<AppSettings?> RetrieveAppSettingsAsync(string? password = null);
    
    /// <summary>
    /// Check if application settings are stored
    /// </summary>
    Task<bool> AppSettingsExistAsync();
    
    #endregion
}
