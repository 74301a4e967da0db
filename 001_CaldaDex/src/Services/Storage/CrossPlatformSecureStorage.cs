/*
 * Keeps accounts and their secrets, access entries, SSH keys, provider credentials and settings,
 * and application settings encrypted under a master password. Each encrypted blob goes either into
 * the OS keyring through KeySharp or, when a startup probe of KeySharp fails, into one file per
 * key under the user's application-data folder. Every write serializes to camel-case JSON,
 * encrypts with IPasswordService using the password from IMasterPasswordService, and hands the
 * bytes to StoreAsync; every read runs that path backwards through RetrieveAsync. The backend is
 * chosen once in the constructor, so all keys route the same way for the object's lifetime.
 * Accounts are also tracked in an encrypted index of public keys, access entries live in numbered
 * slots that must stay contiguous from 1, and keyring calls are serialized by one semaphore and
 * run on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.Configuration;
using CaldaDex.Models;
using KeySharp;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Storage;

/// <summary>
/// Cross-platform secure storage implementation that provides reliable secure storage
/// for BrileVo accounts with strong encryption, using OS-native storage with an encrypted file fallback.
/// </summary>
public class CrossPlatformSecureStorage : ISecureStorage, IDisposable
{
    private readonly ILogger<CrossPlatformSecureStorage> _logger;
    private readonly IPasswordService _passwordService;
    /// <summary>
    /// Source of the master password for nearly every encrypt and decrypt. Each operation fetches
    /// it again when needed, so a null result at any moment makes that one operation fail rather
    /// than the whole object.
    /// </summary>
    private readonly IMasterPasswordService _masterPasswordService;
    /// <summary>
    /// Folder used by the file fallback, where each key becomes its own file. It is created at
    /// construction in both modes, but in keyring mode this class writes nothing into it.
    /// </summary>
    private readonly string _storageDirectory;
    private readonly string _accountsIndexFile;
    /// <summary>
    /// Set once by TestKeySharpAvailability and never changed, so it decides for the whole object
    /// lifetime whether keys go to the keyring or to files. Data written in one mode is not looked
    /// up in the other.
    /// </summary>
    private readonly bool _isKeySharpAvailable;
    /// <summary>
    /// Together with _serviceName and the generated username, this addresses one keyring entry in
    /// every KeySharp call. Changing either value makes entries already stored under the old values
    /// unreachable.
    /// </summary>
    private readonly string _applicationId;
    private readonly string _serviceName;
    /// <summary>
    /// Lets only one keyring operation run at a time for this instance. The file paths never take
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _keychainSemaphore;
    /// <summary>
    /// Storage key of the application settings blob. It is used as is in file mode and gets the
    /// 'account_' prefix in the keyring.
    /// </summary>
    private const string AppSettingsKey = "AppSettings";
    /// <summary>
    /// RetrieveAllProviderSettingsAsync tries these ids in this order, and ids outside this array
    /// are never loaded by that method. Each id has a matching case in TryDeserializeByProviderId,
    /// so an id added here needs a case there too.
    /// </summary>
    private static readonly string[] KnownProviderIds = ["VastAi", "HuggingFace", "HuggingFaceHub", "LocalModels", "PrivateVM", "Docker", "Civitai"];

    /// <summary>
    /// Recomputed on each read from the OS checks and the KeySharp flag. In this class it only
    /// feeds log messages.
    /// </summary>
    public string ProviderName => GetProviderName();
    public bool IsAvailable => true; // Cross-platform storage is always available

    /// <summary>
    /// Shared by every serialize and deserialize call here. Reading is case-sensitive against
    /// camel-case names such as accountInfo and encryptedPrivateKey. Changing the naming policy
    /// would leave the properties of already stored JSON unbound and at their defaults.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    // Storage model for accounts keyed by public key
    private class StoredAccount
    {
        public CaldaDex.Models.Account.AccountInfo AccountInfo { get; set; } = new();
        /// <summary>
        /// Holds the secret exactly as the caller passed it, in plain text inside the JSON. The
        /// protection comes from encrypting the whole serialized StoredAccount, not from this
        /// field.
        /// </summary>
        public string? EncryptedPrivateKey { get; set; }
    }

    /// <summary>
    /// The steps run in a fixed order: create the directory, then probe the keyring, then read
    /// ProviderName for the log, because the name depends on the probe result. If the directory
    /// can't be created, a SecureStorageException leaves the constructor, even when the keyring
    /// would have been used.
    /// </summary>
    public CrossPlatformSecureStorage(
        ILogger<CrossPlatformSecureStorage> logger,
        IPasswordService passwordService,
        IMasterPasswordService masterPasswordService)
    {
        _logger = logger;
        _passwordService = passwordService;
        _masterPasswordService = masterPasswordService;
        _applicationId = "com.brilevo.desktop";
        _serviceName = "BrileVo";
        _keychainSemaphore = new SemaphoreSlim(1, 1);

        // Create secure storage directory in user's profile
        var profileDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _storageDirectory = Path.Combine(profileDir, "CaldaDex", "SecureStorage");
        _accountsIndexFile = Path.Combine(_storageDirectory, "accounts.index");
        
        EnsureStorageDirectory();
        
        // Test if KeySharp is available
        _isKeySharpAvailable = TestKeySharpAvailability();
        
        _logger.LogInformation("SecureStorage initialized. KeySharp available: {Available}, Provider: {Provider}", 
            _isKeySharpAvailable, ProviderName);
    }

    #region Account CRUD Operations

    /// <summary>
    /// Writes one account and lists its public key in the index. Any failure returns false instead
    /// of throwing. An existing entry under the same public key is overwritten without a check, and
    /// the index keeps one copy of the key. The passed AccountInfo is changed in place:
    /// HasSecretKey becomes true only for a non-empty secret, so null and "" both give false.
    /// </summary>
    public async Task<bool> CreateAccountAsync(CaldaDex.Models.Account.AccountInfo accountInfo, string? secretKey = null)
    {
        try
        {
            _logger.LogInformation("Creating account {PublicKey} ({Alias}) using {Provider}", 
                accountInfo.PublicKey, accountInfo.Alias, ProviderName);
            
            // The check sits inside the try, so a missing key is logged and reported as false
            // rather than thrown to the caller.
            if (string.IsNullOrEmpty(accountInfo.PublicKey))
            {
                throw new ArgumentException("PublicKey is required");
            }
            
            // Update HasSecretKey flag based on whether secret is provided
            accountInfo.HasSecretKey = !string.IsNullOrEmpty(secretKey);
            
            // Create stored account structure
            var storedAccount = new StoredAccount
            {
                AccountInfo = accountInfo,
                EncryptedPrivateKey = secretKey // Store raw secret for now, will encrypt below
            };
            
            // Serialize the account data
            var accountJson = JsonSerializer.Serialize(storedAccount, _jsonOptions);
            
            // Get master password and encrypt the account data
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            // The blob is written first and the index entry second. If the index update throws,
            // the blob stays under its key, but ListAccountsAsync doesn't show it and the method
            // returns false.
            var encryptedData = await _passwordService.EncryptAsync(accountJson, masterPassword);
            
            // Store encrypted data
            await StoreAsync(accountInfo.PublicKey, encryptedData);
            
            // Add to accounts index
            await AddToAccountsIndexAsync(accountInfo.PublicKey);
            
            _logger.LogDebug("Account {PublicKey} created successfully", accountInfo.PublicKey);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create account {PublicKey}", accountInfo.PublicKey);
            return false;
        }
    }

    /// <summary>
    /// Only the metadata changes. The stored secret is read back and written again alongside it.
    /// If the caller's HasSecretKey is set but no secret could be read, nothing is written and
    /// false is returned, so a failed read never drops the key. Otherwise HasSecretKey is
    /// recomputed from that secret. The index is not touched, because the account must already
    /// exist.
    /// </summary>
    public async Task<bool> UpdateAccountAsync(CaldaDex.Models.Account.AccountInfo accountInfo)
    {
        try
        {
            _logger.LogInformation("Updating account {PublicKey} ({Alias}) metadata", accountInfo.PublicKey, accountInfo.Alias);
            
            if (string.IsNullOrEmpty(accountInfo.PublicKey))
            {
                throw new ArgumentException("PublicKey is required");
            }
            
            // Check if account exists
            var exists = await AccountExistsAsync(accountInfo.PublicKey);
            // AccountExistsAsync only checks that a blob is present under the key. It doesn't
            // decrypt, so an existing but unreadable account passes this check and fails later
            // when its secret is read.
            if (!exists)
            {
                throw new InvalidOperationException($"Account {accountInfo.PublicKey} does not exist");
            }
            
            // Retrieve existing secret
            var existingSecret = await RetrieveAccountSecretAsync(accountInfo.PublicKey);
            if (accountInfo.HasSecretKey && string.IsNullOrEmpty(existingSecret))
            {
                throw new InvalidOperationException($"Secret of account {accountInfo.PublicKey} could not be read");
            }
            accountInfo.HasSecretKey = !string.IsNullOrEmpty(existingSecret);
            
            // Create stored account structure
            var storedAccount = new StoredAccount
            {
                AccountInfo = accountInfo,
                EncryptedPrivateKey = existingSecret
            };
            
            // Serialize the updated account data
            var accountJson = JsonSerializer.Serialize(storedAccount, _jsonOptions);
            
            // Get master password and encrypt the account data
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var encryptedData = await _passwordService.EncryptAsync(accountJson, masterPassword);
            
            // Store encrypted data (overwrites existing)
            await StoreAsync(accountInfo.PublicKey, encryptedData);
            
            _logger.LogDebug("Account {PublicKey} updated successfully", accountInfo.PublicKey);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update account {PublicKey}", accountInfo.PublicKey);
            return false;
        }
    }

    /// <summary>
    /// Returns null when the key has no blob and also on any failure, such as a missing or wrong
    /// master password or undecryptable or malformed data; callers can't tell these cases apart.
    /// LastAccessedAt is set only on the returned object and is not written back to storage.
    /// </summary>
    public async Task<CaldaDex.Models.Account.AccountInfo?> RetrieveAccountAsync(string publicKey)
    {
        try
        {
            _logger.LogDebug("Retrieving account {PublicKey} using {Provider}", publicKey, ProviderName);
            
            var encryptedData = await RetrieveAsync(publicKey);
            if (encryptedData == null)
            {
                _logger.LogDebug("Account {PublicKey} not found", publicKey);
                return null;
            }
            
            // Decrypt the account data using master password
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            // A wrong master password or altered data makes DecryptAsync fail. The catch turns
            // that into null, just like a missing account.
            var accountJson = await _passwordService.DecryptAsync(encryptedData, masterPassword);
            
            // Deserialize the account data
            var storedAccount = JsonSerializer.Deserialize<StoredAccount>(accountJson, _jsonOptions);
            // Catches a blob that decrypts to the JSON literal null or to an explicit null
            // accountInfo. An absent accountInfo property keeps the default new() and passes.
            if (storedAccount?.AccountInfo == null)
            {
                _logger.LogWarning("Failed to deserialize account {PublicKey}", publicKey);
                return null;
            }
            
            // Update last accessed time
            storedAccount.AccountInfo.LastAccessedAt = DateTime.UtcNow;
            
            _logger.LogDebug("Account {PublicKey} retrieved successfully", publicKey);
            return storedAccount.AccountInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve account {PublicKey}", publicKey);
            return null;
        }
    }

    /// <summary>
    /// Decodes the same blob as RetrieveAccountAsync but returns the secret field, which is null
    /// for an account created without a secret. A null result can therefore mean no secret, no
    /// account or a failure.
    /// </summary>
    public async Task<string?> RetrieveAccountSecretAsync(string publicKey)
    {
        try
        {
            _logger.LogDebug("Retrieving secret for account {PublicKey} using {Provider}", publicKey, ProviderName);
            
            var encryptedData = await RetrieveAsync(publicKey);
            if (encryptedData == null)
            {
                _logger.LogDebug("Account {PublicKey} not found", publicKey);
                return null;
            }
            
            // Decrypt the account data using master password
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var accountJson = await _passwordService.DecryptAsync(encryptedData, masterPassword);
            
            // Deserialize the account data
            var storedAccount = JsonSerializer.Deserialize<StoredAccount>(accountJson, _jsonOptions);
            // Unlike RetrieveAccountAsync, this doesn't require AccountInfo, because only the
            // secret field is read.
            if (storedAccount == null)
            {
                _logger.LogWarning("Failed to deserialize account {PublicKey}", publicKey);
                return null;
            }
            
            _logger.LogDebug("Secret for account {PublicKey} retrieved successfully", publicKey);
            return storedAccount.EncryptedPrivateKey; // Return the raw secret
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve secret for account {PublicKey}", publicKey);
            return null;
        }
    }

    /// <summary>
    /// Reads the index, then decrypts each listed account in index order, so n accounts cost n+1
    /// decryptions. Keys whose blob is missing or unreadable are left out without an error, because
    /// RetrieveAccountAsync returns null instead of throwing.
    /// </summary>
    public async Task<List<CaldaDex.Models.Account.AccountInfo>> ListAccountsAsync()
    {
        try
        {
            _logger.LogDebug("Listing all accounts");
            
            // Read accounts index and retrieve all accounts
            var publicKeys = await GetAccountsIndexAsync();
            var accounts = new List<CaldaDex.Models.Account.AccountInfo>();
            
            foreach (var publicKey in publicKeys)
            {
                try
                {
                    var account = await RetrieveAccountAsync(publicKey);
                    if (account != null)
                    {
                        accounts.Add(account);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to retrieve account {PublicKey}, skipping", publicKey);
                }
            }
            
            return accounts;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list accounts");
            return new List<CaldaDex.Models.Account.AccountInfo>();
        }
    }

    /// <summary>
    /// The index is an encrypted JSON array of public keys stored under the key 'accounts.index',
    /// through the same backend as the accounts. No stored index gives an empty list, and so does
    /// any failure, a wrong password included.
    /// </summary>
    private async Task<List<string>> GetAccountsIndexAsync()
    {
        try
        {
            var indexData = await RetrieveAsync("accounts.index");
            if (indexData == null)
            {
                return new List<string>();
            }

            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var indexJson = await _passwordService.DecryptAsync(indexData, masterPassword);
            // A stored JSON null deserializes to a null list, which is replaced here by an empty
            // one.
            var publicKeys = JsonSerializer.Deserialize<List<string>>(indexJson, _jsonOptions);
            return publicKeys ?? new List<string>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get accounts index");
            return new List<string>();
        }
    }

    /// <summary>
    /// Reads, modifies and writes the whole index. A key that is already present causes no write.
    /// Errors are rethrown as SecureStorageException, which CreateAccountAsync turns into false.
    /// </summary>
    private async Task AddToAccountsIndexAsync(string publicKey)
    {
        try
        {
            var publicKeys = await GetAccountsIndexAsync();
            if (!publicKeys.Contains(publicKey))
            {
                publicKeys.Add(publicKey);
                await SaveAccountsIndexAsync(publicKeys);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add public key {PublicKey} to accounts index", publicKey);
            throw new SecureStorageException($"Failed to add public key {publicKey} to accounts index", ex);
        }
    }

    /// <summary>
    /// Saves only when the key was actually listed. Removing an absent key costs one decryption and
    /// no write.
    /// </summary>
    private async Task RemoveFromAccountsIndexAsync(string publicKey)
    {
        try
        {
            var publicKeys = await GetAccountsIndexAsync();
            if (publicKeys.Remove(publicKey))
            {
                await SaveAccountsIndexAsync(publicKeys);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove public key {PublicKey} from accounts index", publicKey);
            throw new SecureStorageException($"Failed to remove public key {publicKey} from accounts index", ex);
        }
    }

    /// <summary>
    /// Re-encrypts and rewrites the complete list every time. For example, deleting three listed
    /// accounts one by one writes the index three times.
    /// </summary>
    private async Task SaveAccountsIndexAsync(List<string> publicKeys)
    {
        try
        {
            var indexJson = JsonSerializer.Serialize(publicKeys, _jsonOptions);
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var encryptedData = await _passwordService.EncryptAsync(indexJson, masterPassword);
            await StoreAsync("accounts.index", encryptedData);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save accounts index");
            throw new SecureStorageException("Failed to save accounts index", ex);
        }
    }

    /// <summary>
    /// Filters in memory after ListAccountsAsync has decrypted every account, so it costs the same
    /// as listing all accounts.
    /// </summary>
    public async Task<List<CaldaDex.Models.Account.AccountInfo>> ListAccountsByNetworkAsync(CaldaDex.Models.Account.NetworkType networkType)
    {
        try
        {
            _logger.LogDebug("Listing accounts for network {NetworkType}", networkType);
            
            var allAccounts = await ListAccountsAsync();
            return allAccounts.Where(a => a.NetworkType == networkType).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list accounts for network {NetworkType}", networkType);
            throw new SecureStorageException($"Failed to list accounts for network {networkType}", ex);
        }
    }

    /// <summary>
    /// Chooses the backend from the same flag as DeleteAsync but handles the file case inline. In
    /// keyring mode a failed delete is only logged inside DeleteFromKeychainAsync, so the index
    /// update is reached either way. Unlike create and update, failures here throw
    /// SecureStorageException instead of returning false.
    /// </summary>
    public async Task<bool> DeleteAccountAsync(string publicKey)
    {
        try
        {
            _logger.LogInformation("Deleting account {PublicKey} using {Provider}", publicKey, ProviderName);
            
            if (_isKeySharpAvailable)
            {
                await DeleteFromKeychainAsync(publicKey);
            }
            else
            {
                var accountFile = GetAccountFilePath(publicKey);
                if (File.Exists(accountFile))
                {
                    File.Delete(accountFile);
                }
            }

            // Remove from accounts index
            await RemoveFromAccountsIndexAsync(publicKey);
            
            _logger.LogDebug("Account {PublicKey} deleted successfully", publicKey);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete account {PublicKey}", publicKey);
            throw new SecureStorageException($"Failed to delete account {publicKey}", ex);
        }
    }

    /// <summary>
    /// Checks only for a blob under the key, without decrypting, so it returns true even when the
    /// data can't be read with the current master password. In keyring mode a read error also looks
    /// like absence.
    /// </summary>
    public async Task<bool> AccountExistsAsync(string publicKey)
    {
        try
        {
            // Simply try to retrieve the account - if it exists, return true
            var encryptedData = await RetrieveAsync(publicKey);
            return encryptedData != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check if account {PublicKey} exists", publicKey);
            return false;
        }
    }

    #endregion

    #region Storage Method Selection

    /// <summary>
    /// Single write entry point for every kind of data. The same key string reaches both backends,
    /// which add their own decoration: the 'account_' prefix in the keyring, the '.account' suffix
    /// on disk.
    /// </summary>
    private async Task StoreAsync(string key, byte[] data)
    {
        if (_isKeySharpAvailable)
        {
            await StoreInKeychainAsync(key, data);
        }
        else
        {
            await StoreInFileAsync(key, data);
        }
    }

    /// <summary>
    /// A missing key gives null in both backends. In keyring mode a failed keyring call also gives
    /// null, while in file mode an I/O error on an existing file is thrown.
    /// </summary>
    private async Task<byte[]?> RetrieveAsync(string key)
    {
        if (_isKeySharpAvailable)
        {
            return await RetrieveFromKeychainAsync(key);
        }
        else
        {
            return await RetrieveFromFileAsync(key);
        }
    }

    /// <summary>
    /// Stores encrypted account data in individual files (fallback when KeySharp unavailable)
    /// </summary>
    private async Task StoreInFileAsync(string key, byte[] data)
    {
        // WriteAllBytesAsync replaces an existing file completely. The file needs the storage
        // folder to exist, which is only ensured at construction.
        var accountFile = GetAccountFilePath(key);
        await File.WriteAllBytesAsync(accountFile, data);
    }

    /// <summary>
    /// Retrieves encrypted account data from files
    /// </summary>
    private async Task<byte[]?> RetrieveFromFileAsync(string key)
    {
        var accountFile = GetAccountFilePath(key);
        // A missing file means absent. Read errors on an existing file reach the caller.
        if (!File.Exists(accountFile)) return null;
        
        return await File.ReadAllBytesAsync(accountFile);
    }

    /// <summary>
    /// Used for every key except accounts, which DeleteAccountAsync removes through its own branch.
    /// </summary>
    private async Task DeleteAsync(string key)
    {
        if (_isKeySharpAvailable)
        {
            await DeleteFromKeychainAsync(key);
        }
        else
        {
            await DeleteFromFileAsync(key);
        }
    }

    /// <summary>
    /// Deletes the account file from filesystem storage
    /// </summary>
    private async Task DeleteFromFileAsync(string key)
    {
        // A missing file is not treated as an error, so deleting an absent key succeeds.
        var accountFile = GetAccountFilePath(key);
        if (File.Exists(accountFile))
        {
            File.Delete(accountFile);
        }
        
        await Task.CompletedTask; // Keep async signature for consistency
    }


    #endregion

    #region Export/Import Operations

    /// <summary>
    /// Exports the stored blob exactly as encrypted, base64-encoded in a container, without
    /// decrypting it. It can be read back only with the master password it was written under. A
    /// missing account raises FileNotFoundException, which leaves the method as a
    /// SecureStorageException.
    /// </summary>
    public async Task<string> ExportAccountAsync(string publicKey)
    {
        try
        {
            _logger.LogInformation("Exporting account {PublicKey}", publicKey);
            
            var encryptedAccountData = await RetrieveAsync(publicKey);
            if (encryptedAccountData == null)
            {
                throw new FileNotFoundException($"Account {publicKey} not found");
            }
            
            var exportContainer = new AccountExportContainer
            {
                AccountId = publicKey,
                ExportDate = DateTime.UtcNow,
                Version = "1.0",
                EncryptedAccountData = Convert.ToBase64String(encryptedAccountData)
            };
            
            return JsonSerializer.Serialize(exportContainer, _jsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export account {PublicKey}", publicKey);
            throw new SecureStorageException($"Failed to export account {publicKey}", ex);
        }
    }

    /// <summary>
    /// Decrypts the container and returns the account metadata but writes nothing, so storing the
    /// account is up to the caller. The secret inside the blob is not returned, and StoredAt and
    /// LastAccessedAt are reset to the current UTC time.
    /// </summary>
    public async Task<CaldaDex.Models.Account.AccountInfo> ImportAccountAsync(string containerJson)
    {
        try
        {
            _logger.LogInformation("Importing account from encrypted data");
            
            // Get master password for decryption
            var masterPassword = _masterPasswordService.GetMasterPassword();
            // Checked before parsing, so a locked store fails even when the input is malformed.
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            
            var exportContainer = JsonSerializer.Deserialize<AccountExportContainer>(containerJson, _jsonOptions);
            if (exportContainer == null)
            {
                throw new SecureStorageException("Invalid export data format");
            }
            
            // Decrypt the account data using master password
            var accountData = Convert.FromBase64String(exportContainer.EncryptedAccountData);
            // Invalid base64 throws a FormatException one line earlier, and a wrong master
            // password fails here. Both leave the method as a SecureStorageException.
            var accountJson = await _passwordService.DecryptAsync(accountData, masterPassword);
            
            
            // Deserialize the account data
            var storedAccount = JsonSerializer.Deserialize<StoredAccount>(accountJson, _jsonOptions);
            if (storedAccount?.AccountInfo == null)
            {
                throw new SecureStorageException("Invalid account data format");
            }
            
            // Update timestamps
            storedAccount.AccountInfo.StoredAt = DateTime.UtcNow;
            storedAccount.AccountInfo.LastAccessedAt = DateTime.UtcNow;
            
            return storedAccount.AccountInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import account");
            throw new SecureStorageException("Failed to import account", ex);
        }
    }

    /// <summary>
    /// First decrypts every account through ListAccountsAsync to learn which ones are readable,
    /// then fetches each blob again and copies it unchanged into the backup. AccountCount records
    /// the readable accounts, so it can exceed the number of containers added if a later fetch
    /// fails.
    /// </summary>
    public async Task<string> BackupAllAccountsAsync()
    {
        try
        {
            _logger.LogInformation("Creating backup of all accounts");
            
            var accounts = await ListAccountsAsync();
            var backupContainer = new AccountsBackupContainer
            {
                BackupDate = DateTime.UtcNow,
                Version = "1.0",
                AccountCount = accounts.Count,
                Accounts = new List<AccountExportContainer>()
            };
            
            foreach (var account in accounts)
            {
                try
                {
                    // Get the encrypted data directly
                    var encryptedAccountData = await RetrieveAsync(account.PublicKey);
                    if (encryptedAccountData != null)
                    {
                        var exportContainer = new AccountExportContainer
                        {
                            AccountId = account.PublicKey,
                            ExportDate = DateTime.UtcNow,
                            Version = "1.0",
                            EncryptedAccountData = Convert.ToBase64String(encryptedAccountData)
                        };
                        backupContainer.Accounts.Add(exportContainer);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to backup account {PublicKey}, skipping", account.PublicKey);
                }
            }
            
            return JsonSerializer.Serialize(backupContainer, _jsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create backup of all accounts");
            throw new SecureStorageException("Failed to create backup of all accounts", ex);
        }
    }

    /// <summary>
    /// Works like ImportAccountAsync for each container: it returns only the decrypted metadata,
    /// writes nothing and leaves out secrets. Containers that fail base64 decoding, decryption or
    /// parsing are logged and skipped, so the result can be shorter than the backup.
    /// </summary>
    public async Task<List<CaldaDex.Models.Account.AccountInfo>> RestoreAllAccountsAsync(string containerJson)
    {
        try
        {
            _logger.LogInformation("Restoring accounts from backup");
            
            // Get master password for decryption
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            
            var backupContainer = JsonSerializer.Deserialize<AccountsBackupContainer>(containerJson, _jsonOptions);
            if (backupContainer == null)
            {
                throw new SecureStorageException("Invalid backup data format");
            }
            
            var restoredAccounts = new List<CaldaDex.Models.Account.AccountInfo>();
            
            foreach (var exportContainer in backupContainer.Accounts)
            {
                try
                {
                    // Decrypt the account data using master password
                    var accountData = Convert.FromBase64String(exportContainer.EncryptedAccountData);
                    var accountJson = await _passwordService.DecryptAsync(accountData, masterPassword);
                    
                    
                    // Deserialize the account data
                    var storedAccount = JsonSerializer.Deserialize<StoredAccount>(accountJson, _jsonOptions);
                    if (storedAccount?.AccountInfo != null)
                    {
                        // Update timestamps
                        storedAccount.AccountInfo.StoredAt = DateTime.UtcNow;
                        storedAccount.AccountInfo.LastAccessedAt = DateTime.UtcNow;
                        
                        restoredAccounts.Add(storedAccount.AccountInfo);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to restore account {PublicKey}, skipping", exportContainer.AccountId);
                }
            }
            
            return restoredAccounts;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore accounts from backup");
            throw new SecureStorageException("Failed to restore accounts from backup", ex);
        }
    }

    #endregion

    #region BrileVo Access Operations

    /// <summary>
    /// Access entries live in slots brilevo_access_1, brilevo_access_2 and so on, with no gaps. The
    /// first free slot is found by probing upward from 1: with slots 1 and 2 filled, the probe
    /// reads 1, 2 and 3, finds 3 empty and writes there. No check is made for an existing entry
    /// with the same Id.
    /// </summary>
    public async Task<bool> StoreBrileVoAccessAsync(CaldaDex.Models.Access.BrileVoAccess access)
    {
        try
        {
            _logger.LogInformation("Storing BrileVo access for {ServerUrl} ({ServiceName})", access.ServerUrl, access.ServiceName);
            
            // Get next available index
            var index = 1;
            while (await RetrieveAsync($"brilevo_access_{index}") != null)
            {
                index++;
            }
            
            // Serialize access
            var accessJson = JsonSerializer.Serialize(access, _jsonOptions);
            
            // Get master password and encrypt
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var encryptedData = await _passwordService.EncryptAsync(accessJson, masterPassword);
            
            // Store encrypted data
            await StoreAsync($"brilevo_access_{index}", encryptedData);
            
            _logger.LogDebug("BrileVo access for {ServerUrl} stored successfully at index {Index}", access.ServerUrl, index);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store BrileVo access for {ServerUrl}", access.ServerUrl);
            return false;
        }
    }

    /// <summary>
    /// Walks the slots from 1 upward and stops at the first missing one, which is why deletion must
    /// close gaps. A slot that exists but can't be decrypted or parsed is skipped while the walk
    /// goes on. A null master password gives an empty list rather than an error.
    /// </summary>
    public async Task<List<CaldaDex.Models.Access.BrileVoAccess>> ListBrileVoAccessAsync()
    {
        try
        {
            _logger.LogDebug("Listing all BrileVo access tokens");
            
            var accessList = new List<CaldaDex.Models.Access.BrileVoAccess>();
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            
            // Retrieve all access tokens by index
            var index = 1;
            while (true)
            {
                var encryptedData = await RetrieveAsync($"brilevo_access_{index}");
                if (encryptedData == null)
                {
                    break; // No more tokens
                }
                
                try
                {
                    var accessJson = await _passwordService.DecryptAsync(encryptedData, masterPassword);
                    var access = JsonSerializer.Deserialize<CaldaDex.Models.Access.BrileVoAccess>(accessJson, _jsonOptions);
                    if (access != null)
                    {
                        accessList.Add(access);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to deserialize BrileVo access at index {Index}, skipping", index);
                }
                
                index++;
            }
            
            _logger.LogDebug("Loaded {Count} BrileVo access tokens", accessList.Count);
            return accessList;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to list BrileVo access tokens");
            return new List<CaldaDex.Models.Access.BrileVoAccess>();
        }
    }

    /// <summary>
    /// Finds the first slot whose entry has the given Id, deletes it, and moves every later blob
    /// down one slot so the slots stay contiguous. Example: with slots 1 to 4 and the match in slot
    /// 2, slot 2 is deleted, 3 is copied to 2 and deleted, 4 is copied to 3 and deleted, and the
    /// loop ends at the missing slot 5, leaving slots 1 to 3. Returns false when nothing matches.
    /// </summary>
    public async Task<bool> DeleteBrileVoAccessAsync(string accessId)
    {
        try
        {
            _logger.LogInformation("Deleting BrileVo access with ID {AccessId}", accessId);
            
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var foundIndex = -1;
            var index = 1;
            
            // Find the index of the access token to delete
            while (true)
            {
                // Entries that fail to decrypt are skipped, so an entry can be found by Id only if
                // it decrypts under the current master password.
                var encryptedData = await RetrieveAsync($"brilevo_access_{index}");
                if (encryptedData == null)
                {
                    break;
                }
                
                try
                {
                    var accessJson = await _passwordService.DecryptAsync(encryptedData, masterPassword);
                    var access = JsonSerializer.Deserialize<CaldaDex.Models.Access.BrileVoAccess>(accessJson, _jsonOptions);
                    if (access?.Id == accessId)
                    {
                        foundIndex = index;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to deserialize BrileVo access at index {Index}, skipping", index);
                }
                
                index++;
            }
            
            // If found, shift all subsequent tokens down
            if (foundIndex > 0)
            {
                // Blobs are moved as raw bytes without decryption, so unreadable entries shift
                // down along with the rest.
                await DeleteAsync($"brilevo_access_{foundIndex}");
                
                var nextIndex = foundIndex + 1;
                // Each slot is copied before it is deleted, so an interruption between the two
                // steps leaves one entry in two adjacent slots rather than losing it.
                while (await RetrieveAsync($"brilevo_access_{nextIndex}") != null)
                {
                    var data = await RetrieveAsync($"brilevo_access_{nextIndex}");
                    if (data != null)
                    {
                        await StoreAsync($"brilevo_access_{nextIndex - 1}", data);
                        await DeleteAsync($"brilevo_access_{nextIndex}");
                    }
                    nextIndex++;
                }
                
                _logger.LogDebug("BrileVo access with ID {AccessId} deleted successfully from index {Index}", accessId, foundIndex);
                return true;
            }
            else
            {
                _logger.LogWarning("BrileVo access with ID {AccessId} not found", accessId);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete BrileVo access with ID {AccessId}", accessId);
            throw new SecureStorageException($"Failed to delete BrileVo access with ID {accessId}", ex);
        }
    }

    /// <summary>
    /// Scans the slots in order, decrypting each one until the first match. Server URLs are
    /// compared after removing every trailing slash and lower-casing both sides, so values that
    /// differ only in letter case or trailing slashes match. RouteId is compared ordinally,
    /// ignoring case. Returns null both when nothing matches and on any failure.
    /// </summary>
    public async Task<CaldaDex.Models.Access.BrileVoAccess?> FindByServerAndRouteAsync(string serverUrl, string routeId)
    {
        try
        {
            _logger.LogDebug("Finding BrileVo access for server {ServerUrl} and route {RouteId}", serverUrl, routeId);
            
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var normalizedServerUrl = serverUrl.TrimEnd('/').ToLowerInvariant();
            var index = 1;
            
            // Iterate through all access tokens to find a match
            while (true)
            {
                var encryptedData = await RetrieveAsync($"brilevo_access_{index}");
                if (encryptedData == null)
                {
                    break;
                }
                
                try
                {
                    var accessJson = await _passwordService.DecryptAsync(encryptedData, masterPassword);
                    var access = JsonSerializer.Deserialize<CaldaDex.Models.Access.BrileVoAccess>(accessJson, _jsonOptions);
                    if (access != null)
                    {
                        var accessServerUrl = access.ServerUrl.TrimEnd('/').ToLowerInvariant();
                        if (accessServerUrl == normalizedServerUrl && 
                            string.Equals(access.RouteId, routeId, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogDebug("Found matching BrileVo access at index {Index}", index);
                            return access;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to deserialize BrileVo access at index {Index}, skipping", index);
                }
                
                index++;
            }
            
            _logger.LogDebug("No BrileVo access found for server {ServerUrl} and route {RouteId}", serverUrl, routeId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to find BrileVo access for server {ServerUrl} and route {RouteId}", serverUrl, routeId);
            return null;
        }
    }

    #endregion

    /// <summary>
    /// Replaces '://', '/', ':', '?' and '&amp;' with underscores. '://' is handled first, so it
    /// becomes one underscore instead of three; for example, "a:b/c" becomes "a_b_c".
    /// </summary>
    private string GetSanitizedKey(string input)
    {
        return input.Replace("://", "_")
                   .Replace("/", "_")
                   .Replace(":", "_")
                   .Replace("?", "_")
                   .Replace("&", "_");
    }

    #region SSH Key Operations

    /// <summary>
    /// Encrypts the key text directly, with no JSON wrapper, under 'ssh_key_' plus the server id
    /// used verbatim. An existing key for the same id is replaced. Failures return false.
    /// </summary>
    public async Task<bool> StoreSshKeyAsync(string serverId, string privateKey)
    {
        try
        {
            _logger.LogDebug("Storing SSH key for server {ServerId}", serverId);

            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var encryptedData = await _passwordService.EncryptAsync(privateKey, masterPassword);

            await StoreAsync($"ssh_key_{serverId}", encryptedData);

            _logger.LogDebug("SSH key for server {ServerId} stored successfully", serverId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store SSH key for server {ServerId}", serverId);
            return false;
        }
    }

    /// <summary>
    /// Null covers a missing key as well as a failed decryption, such as a wrong or absent master
    /// password.
    /// </summary>
    public async Task<string?> RetrieveSshKeyAsync(string serverId)
    {
        try
        {
            _logger.LogDebug("Retrieving SSH key for server {ServerId}", serverId);

            var encryptedData = await RetrieveAsync($"ssh_key_{serverId}");
            if (encryptedData == null)
            {
                _logger.LogDebug("SSH key for server {ServerId} not found", serverId);
                return null;
            }

            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var privateKey = await _passwordService.DecryptAsync(encryptedData, masterPassword);

            _logger.LogDebug("SSH key for server {ServerId} retrieved successfully", serverId);
            return privateKey;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve SSH key for server {ServerId}", serverId);
            return null;
        }
    }

    /// <summary>
    /// Returns true even for an id that had no key, because both delete paths ignore missing
    /// entries.
    /// </summary>
    public async Task<bool> DeleteSshKeyAsync(string serverId)
    {
        try
        {
            _logger.LogDebug("Deleting SSH key for server {ServerId}", serverId);

            await DeleteAsync($"ssh_key_{serverId}");

            _logger.LogDebug("SSH key for server {ServerId} deleted successfully", serverId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete SSH key for server {ServerId}", serverId);
            return false;
        }
    }

    #endregion

    #region Provider Credential Operations

    /// <summary>
    /// Uses the same scheme as SSH keys with the 'provider_cred_' prefix: the plain text is
    /// encrypted directly and replaces any earlier value for the same id.
    /// </summary>
    public async Task<bool> StoreProviderCredentialAsync(string providerId, string credential)
    {
        try
        {
            _logger.LogDebug("Storing credential for provider {ProviderId}", providerId);

            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var encryptedData = await _passwordService.EncryptAsync(credential, masterPassword);
            await StoreAsync($"provider_cred_{providerId}", encryptedData);

            _logger.LogDebug("Credential for provider {ProviderId} stored successfully", providerId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store credential for provider {ProviderId}", providerId);
            return false;
        }
    }

    public async Task<string?> RetrieveProviderCredentialAsync(string providerId)
    {
        try
        {
            _logger.LogDebug("Retrieving credential for provider {ProviderId}", providerId);

            var encryptedData = await RetrieveAsync($"provider_cred_{providerId}");
            if (encryptedData == null)
            {
                _logger.LogDebug("Credential for provider {ProviderId} not found", providerId);
                return null;
            }

            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var credential = await _passwordService.DecryptAsync(encryptedData, masterPassword);
            _logger.LogDebug("Credential for provider {ProviderId} retrieved successfully", providerId);
            return credential;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve credential for provider {ProviderId}", providerId);
            return null;
        }
    }

    public async Task<bool> DeleteProviderCredentialAsync(string providerId)
    {
        try
        {
            _logger.LogDebug("Deleting credential for provider {ProviderId}", providerId);

            await DeleteAsync($"provider_cred_{providerId}");

            _logger.LogDebug("Credential for provider {ProviderId} deleted successfully", providerId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete credential for provider {ProviderId}", providerId);
            return false;
        }
    }

    #endregion

    #region Provider Settings Operations

    /// <summary>
    /// Serializes through the interface type IProviderAppSettings. Whether a type discriminator
    /// ends up in the JSON depends on that type's polymorphism setup, and
    /// RetrieveProviderSettingsAsync needs one to take its first path.
    /// </summary>
    public async Task<bool> StoreProviderSettingsAsync(string providerId, CaldaDex.Models.App.IProviderAppSettings settings)
    {
        try
        {
            _logger.LogDebug("Storing settings for provider {ProviderId}", providerId);

            var settingsJson = JsonSerializer.Serialize(settings, _jsonOptions);

            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var encryptedData = await _passwordService.EncryptAsync(settingsJson, masterPassword);
            await StoreAsync($"provider_settings_{providerId}", encryptedData);

            _logger.LogDebug("Settings for provider {ProviderId} stored successfully", providerId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store settings for provider {ProviderId}", providerId);
            return false;
        }
    }

    /// <summary>
    /// Reads through the interface type first. A NotSupportedException there sends the JSON to
    /// TryDeserializeByProviderId, which picks a concrete type from the provider id. A missing
    /// blob, a wrong password or any other deserialization error gives null.
    /// </summary>
    public async Task<CaldaDex.Models.App.IProviderAppSettings?> RetrieveProviderSettingsAsync(string providerId)
    {
        try
        {
            _logger.LogDebug("Retrieving settings for provider {ProviderId}", providerId);

            var encryptedData = await RetrieveAsync($"provider_settings_{providerId}");
            if (encryptedData == null)
            {
                _logger.LogDebug("Settings for provider {ProviderId} not found", providerId);
                return null;
            }

            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var settingsJson = await _passwordService.DecryptAsync(encryptedData, masterPassword);
            
            // Try standard polymorphic deserialization first
            CaldaDex.Models.App.IProviderAppSettings? settings = null;
            try
            {
                // NotSupportedException is the only exception handled here. A JsonException from
                // malformed content goes to the outer catch and gives null.
                settings = JsonSerializer.Deserialize<CaldaDex.Models.App.IProviderAppSettings>(settingsJson, _jsonOptions);
            }
            catch (NotSupportedException)
            {
                // If type discriminator is missing, try fallback deserialization
                _logger.LogDebug("Settings for provider {ProviderId} missing type discriminator, trying fallback", providerId);
                settings = TryDeserializeByProviderId(providerId, settingsJson);
                
                // If successful, re-serialize with discriminator for future use
                if (settings != null)
                {
                    _logger.LogInformation("Migrating settings for provider {ProviderId} to include type discriminator", providerId);
                    // Writes the object back through the store path. Its false result is not
                    // checked, so the settings are returned even if this rewrite fails.
                    await StoreProviderSettingsAsync(providerId, settings);
                }
            }
            
            _logger.LogDebug("Settings for provider {ProviderId} retrieved successfully", providerId);
            return settings;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve settings for provider {ProviderId}", providerId);
            return null;
        }
    }

    /// <summary>
    /// Maps each id in KnownProviderIds to its concrete settings type. The match is exact and
    /// case-sensitive, so "vastai" finds nothing. An unknown id or a parse error gives null.
    /// </summary>
    private CaldaDex.Models.App.IProviderAppSettings? TryDeserializeByProviderId(string providerId, string settingsJson)
    {
        try
        {
            return providerId switch
            {
                "VastAi" => JsonSerializer.Deserialize<CaldaDex.Services.Hosts.Vast.VastAiAppSettings>(settingsJson, _jsonOptions),
                "HuggingFace" => JsonSerializer.Deserialize<CaldaDex.Services.Hosts.HuggingFace.HuggingFaceAppSettings>(settingsJson, _jsonOptions),
                "HuggingFaceHub" => JsonSerializer.Deserialize<CaldaDex.Models.App.HuggingFaceHubAppSettings>(settingsJson, _jsonOptions),
                "LocalModels" => JsonSerializer.Deserialize<CaldaDex.Models.Configuration.LocalModelsProviderAppSettings>(settingsJson, _jsonOptions),
                "PrivateVM" => JsonSerializer.Deserialize<CaldaDex.Models.App.PrivateVMAppSettings>(settingsJson, _jsonOptions),
                "Docker" => JsonSerializer.Deserialize<CaldaDex.Models.App.DockerAppSettings>(settingsJson, _jsonOptions),
                "Civitai" => JsonSerializer.Deserialize<CaldaDex.Models.App.CivitaiAppSettings>(settingsJson, _jsonOptions),
                _ => null
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to deserialize settings for provider {ProviderId} using fallback", providerId);
            return null;
        }
    }

    /// <summary>
    /// Returns whatever could be read, in KnownProviderIds order. Providers without stored settings
    /// are left out, and the method returns a list even when every read fails.
    /// </summary>
    public async Task<List<CaldaDex.Models.App.IProviderAppSettings>> RetrieveAllProviderSettingsAsync()
    {
        var allSettings = new List<CaldaDex.Models.App.IProviderAppSettings>();

        try
        {
            _logger.LogDebug("Retrieving all provider settings");

            // List of known provider IDs
            var providerIds = KnownProviderIds;

            foreach (var providerId in providerIds)
            {
                try
                {
                    var settings = await RetrieveProviderSettingsAsync(providerId);
                    if (settings != null)
                    {
                        allSettings.Add(settings);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to retrieve settings for provider {ProviderId}, skipping", providerId);
                }
            }

            _logger.LogDebug("Retrieved settings for {Count} providers", allSettings.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve all provider settings");
        }

        return allSettings;
    }

    public async Task<bool> DeleteProviderSettingsAsync(string providerId)
    {
        try
        {
            _logger.LogDebug("Deleting settings for provider {ProviderId}", providerId);

            await DeleteAsync($"provider_settings_{providerId}");

            _logger.LogDebug("Settings for provider {ProviderId} deleted successfully", providerId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete settings for provider {ProviderId}", providerId);
            return false;
        }
    }

    #endregion

    #region Data Management Operations

    /// <summary>
    /// Uses a decryption of the application settings as the test. It returns true only when
    /// settings exist and decrypt. With no stored settings the result is false, as it is for an
    /// InvalidPasswordException from decryption and for any other failure, which
    /// RetrieveAppSettingsAsync reports as SecureStorageException.
    /// </summary>
    public async Task<bool> ValidateMasterPasswordAsync()
    {
        try
        {
            // Try to retrieve app settings - if it succeeds, the master password is valid
            // The decryption will fail with InvalidPasswordException if the password is wrong
            var settings = await RetrieveAppSettingsAsync();
            return settings != null;  // Returns null if no settings stored, which is fine
        }
        catch (InvalidPasswordException)
        {
            // Invalid password - return false
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate master password");
            return false;
        }
    }

    /// <summary>
    /// Runs in order: accounts through DeleteAccountAsync (each call rewrites the index), the index
    /// itself, access entries, application settings, then the whole storage directory. Failures for
    /// single items are logged and skipped; a failure in a top-level step returns false. In file
    /// mode the final directory removal also takes any remaining files, such as SSH keys and
    /// provider data, but it has no effect on keyring entries.
    /// </summary>
    public async Task<bool> DeleteAllDataAsync()
    {
        try
        {
            _logger.LogWarning("Starting complete data deletion");

            // Delete all accounts
            var publicKeys = await GetAccountsIndexAsync();
            foreach (var publicKey in publicKeys)
            {
                try
                {
                    // DeleteAccountAsync throws on failure, and this catch keeps the loop going
                    // with the next key.
                    await DeleteAccountAsync(publicKey);
                    _logger.LogInformation("Deleted account: {PublicKey}", publicKey);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete account {PublicKey}", publicKey);
                }
            }

            // Delete accounts index
            await DeleteAsync("accounts.index");
            _logger.LogInformation("Deleted accounts index");

            // Delete all BrileVo access tokens
            var accessTokens = await ListBrileVoAccessAsync();
            // The list was read once beforehand, so entries are matched by Id, not by slot. Each
            // delete rescans from slot 1 and shifts the later entries down, so removing n entries
            // takes on the order of n² slot operations.
            foreach (var access in accessTokens)
            {
                try
                {
                    await DeleteBrileVoAccessAsync(access.Id);
                    _logger.LogInformation("Deleted BrileVo access: {AccessId}", access.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete BrileVo access {AccessId}", access.Id);
                }
            }

            // Delete BrileVo access index
            await DeleteAsync("brilevo_access.index");
            _logger.LogInformation("Deleted BrileVo access index");

            // Delete app settings
            var appSettingsDeleted = await DeleteAppSettingsAsync();
            if (appSettingsDeleted)
            {
                _logger.LogInformation("Deleted app settings successfully");
            }
            else
            {
                _logger.LogWarning("Failed to delete app settings");
            }

            // Delete storage directory
            if (Directory.Exists(_storageDirectory))
            {
                // Recursive delete. Afterwards, file-mode writes by this instance fail until a new
                // instance recreates the folder in its constructor.
                Directory.Delete(_storageDirectory, true);
                _logger.LogInformation("Deleted storage directory: {Directory}", _storageDirectory);
            }

            _logger.LogWarning("Complete data deletion completed successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete all data");
            return false;
        }
    }

    /// <summary>
    /// Unlike ExportAccountAsync, this decrypts everything and re-encrypts one combined document
    /// holding the settings, the access entries and each account with its plain secret. The result
    /// can be read only with the master password current at export time. A failed settings read
    /// aborts the export, while unreadable accounts are skipped.
    /// </summary>
    public async Task<byte[]> ExportAllAsync()
    {
        try
        {
            _logger.LogInformation("Starting data export");

            // Collect all data to export
            var exportData = new ExportData
            {
                ExportedAt = DateTime.UtcNow,
                Settings = await RetrieveAppSettingsAsync(),
                AccessTokens = await ListBrileVoAccessAsync()
            };

            // Collect accounts with their (decrypted) secrets
            var publicKeys = await GetAccountsIndexAsync();
            // Each account costs two decryptions of the same blob, one for the metadata and one
            // for the secret.
            foreach (var publicKey in publicKeys)
            {
                try
                {
                    var accountInfo = await RetrieveAccountAsync(publicKey);
                    var encryptedKey = await RetrieveAccountSecretAsync(publicKey);

                    if (accountInfo != null)
                    {
                        exportData.Accounts.Add(new StoredAccount
                        {
                            AccountInfo = accountInfo,
                            EncryptedPrivateKey = encryptedKey
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to export account {PublicKey}", publicKey);
                }
            }

            // Serialize to JSON
            var json = JsonSerializer.Serialize(exportData, _jsonOptions);

            // Encrypt with master password
            var masterPassword = _masterPasswordService.GetMasterPassword();
            // This check comes after all reads and uses IsNullOrEmpty. An InvalidPasswordException
            // thrown here is wrapped as SecureStorageException by the catch below.
            if (string.IsNullOrEmpty(masterPassword))
            {
                throw new InvalidPasswordException("Master password not available");
            }
            
            var encryptedBytes = await _passwordService.EncryptAsync(json, masterPassword);

            _logger.LogInformation("Data export completed. Exported {AccountCount} accounts, {AccessCount} access tokens",
                exportData.Accounts.Count, exportData.AccessTokens.Count);

            return encryptedBytes;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export all data");
            throw new SecureStorageException("Failed to export data", ex);
        }
    }

    /// <summary>
    /// Decrypts with the given password, then rewrites each item under the current master password
    /// through the normal store methods. Settings overwrite the stored ones unconditionally;
    /// accounts and access entries are added only when their public key or Id isn't already
    /// present. InvalidPasswordException passes through unchanged, while other failures become
    /// SecureStorageException.
    /// </summary>
    public async Task<bool> ImportAllAsync(byte[] encryptedData, string password)
    {
        try
        {
            _logger.LogInformation("Starting data import");

            // Decrypt data
            var decryptedJson = await _passwordService.DecryptAsync(encryptedData, password);

            // Deserialize
            var exportData = JsonSerializer.Deserialize<ExportData>(decryptedJson, _jsonOptions);
            if (exportData == null)
            {
                throw new SecureStorageException("Failed to deserialize export data");
            }

            _logger.LogInformation("Import data version: {Version}, exported at: {ExportedAt}",
                exportData.Version, exportData.ExportedAt);

            // Import settings
            if (exportData.Settings != null)
            {
                // StoreAppSettingsAsync throws on failure, so a failed settings write stops the
                // whole import before any account is added.
                await StoreAppSettingsAsync(exportData.Settings);
                _logger.LogInformation("Imported app settings");
            }

            // Import accounts
            var importedAccounts = 0;
            var skippedAccounts = 0;
            foreach (var storedAccount in exportData.Accounts)
            {
                try
                {
                    // Existence is checked by key presence only, so an account whose blob can't be
                    // decrypted still blocks its import.
                    var exists = await AccountExistsAsync(storedAccount.AccountInfo.PublicKey);

                    if (exists)
                    {
                        _logger.LogInformation("Account {PublicKey} already exists, skipping",
                            storedAccount.AccountInfo.PublicKey);
                        skippedAccounts++;
                        continue;
                    }

                    // The export holds the secret in plain form inside the encrypted export
                    string? secretKey = storedAccount.EncryptedPrivateKey;

                    // CreateAccountAsync recomputes HasSecretKey from this secret, so the flag
                    // carried in the export is not kept as is.
                    await CreateAccountAsync(storedAccount.AccountInfo, secretKey);
                    importedAccounts++;
                    _logger.LogInformation("Imported account: {PublicKey}", storedAccount.AccountInfo.PublicKey);
                    secretKey = null;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to import account {PublicKey}", storedAccount.AccountInfo.PublicKey);
                }
            }

            // Import access tokens
            var importedAccessTokens = 0;
            var skippedAccessTokens = 0;
            foreach (var access in exportData.AccessTokens)
            {
                try
                {
                    // Check if already exists
                    var existingTokens = await ListBrileVoAccessAsync();
                    // The stored list is decrypted again for every imported entry, so entries
                    // added earlier in this loop are seen. An Id repeated within one export is
                    // therefore stored only once.
                    if (existingTokens.Any(t => t.Id == access.Id))
                    {
                        _logger.LogInformation("Access token {AccessId} already exists, skipping", access.Id);
                        skippedAccessTokens++;
                        continue;
                    }

                    // Appends into the next free slot, so imported entries follow the existing
                    // ones in slot order.
                    await StoreBrileVoAccessAsync(access);
                    importedAccessTokens++;
                    _logger.LogInformation("Imported access token: {AccessId}", access.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to import access token {AccessId}", access.Id);
                }
            }

            _logger.LogInformation("Import completed. Imported {ImportedAccounts}/{TotalAccounts} accounts, {ImportedAccessTokens}/{TotalAccessTokens} access tokens. Skipped {SkippedAccounts} accounts, {SkippedAccessTokens} access tokens.",
                importedAccounts, exportData.Accounts.Count, importedAccessTokens, exportData.AccessTokens.Count,
                skippedAccounts, skippedAccessTokens);
            return true;
        }
        catch (InvalidPasswordException)
        {
            _logger.LogWarning("Import failed: invalid password");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import all data");
            throw new SecureStorageException("Failed to import data", ex);
        }
    }

    /// <summary>
    /// Runs a full collection, waits for finalizers, then collects again to reclaim objects those
    /// finalizers released. This only reclaims unreachable objects; it does not overwrite memory,
    /// and it blocks the calling thread.
    /// </summary>
    public void ClearMemory()
    {
        // Force garbage collection to help clear sensitive data from memory
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    /// <summary>
    /// Root of the ExportAllAsync document, serialized with the camel-case options. Version starts
    /// at 1, and ImportAllAsync only logs it.
    /// </summary>
    private class ExportData
    {
        public int Version { get; set; } = 1;
        public DateTime ExportedAt { get; set; }
        public CaldaDex.Models.App.AppSettings? Settings { get; set; }
        public List<StoredAccount> Accounts { get; set; } = new();
        public List<CaldaDex.Models.Access.BrileVoAccess> AccessTokens { get; set; } = new();
    }

    #endregion

    /// <summary>
    /// Disposes the semaphore first, so any keyring call made afterwards fails at WaitAsync with
    /// ObjectDisposedException; then forces a collection through ClearMemory.
    /// </summary>
    public void Dispose()
    {
        _keychainSemaphore?.Dispose();
        ClearMemory();
    }

    #region Storage Implementation

    /// <summary>
    /// Creates the folder, including any missing parent folders, only when it doesn't exist yet.
    /// SetDirectoryPermissions runs only on that first creation.
    /// </summary>
    private void EnsureStorageDirectory()
    {
        try
        {
            if (!Directory.Exists(_storageDirectory))
            {
                Directory.CreateDirectory(_storageDirectory);
                SetDirectoryPermissions(_storageDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create storage directory");
            throw new SecureStorageException("Failed to create storage directory", ex);
        }
    }

    private void SetDirectoryPermissions(string directory)
    {
        try
        {
            // On Windows, the directory is already secured by user profile permissions
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows: User profile directories are already secure
                return;
            }
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var dirInfo = new DirectoryInfo(directory);
                if (dirInfo.Exists)
                {
                    // We rely on the OS file system permissions
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to set directory permissions");
            // This is not a fatal error - the directory will still work for basic storage
        }
    }

    /// <summary>
    /// Builds '&lt;key&gt;.account' in the storage folder for every key, not only for accounts. For
    /// example, the index becomes 'accounts.index.account' and the settings become
    /// 'AppSettings.account'. The key is used verbatim as the file name.
    /// </summary>
    private string GetAccountFilePath(string publicKey)
    {
        // Use the public key directly as filename since accounts are keyed by public key
        return Path.Combine(_storageDirectory, $"{publicKey}.account");
    }

    /// <summary>
    /// Builds a label from the OS and the storage mode. For example, on Linux with KeySharp working
    /// it gives "Linux Secret Service via KeySharp (Double Encrypted)", and without KeySharp "Linux
    /// Encrypted File Storage (KeySharp Fallback)".
    /// </summary>
    private string GetProviderName()
    {
        var osType = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" :
                    RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : "Unknown";
        
        if (_isKeySharpAvailable)
        {
            var nativeProvider = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Credential Manager" :
                               RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "Keychain" :
                               RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Secret Service" : "Native Store";
            return $"{osType} {nativeProvider} via KeySharp (Double Encrypted)";
        }
        else
        {
            return $"{osType} Encrypted File Storage (KeySharp Fallback)";
        }
    }

    /// <summary>
    /// Writes an entry named 'test_' plus a GUID, reads it back and deletes it. The keyring is used
    /// only if the value read equals the value written. A KeyringException with NoError status from
    /// the delete counts as success, while any other delete error, or any exception during set or
    /// get, gives false. It runs once, from the constructor.
    /// </summary>
    private bool TestKeySharpAvailability()
    {
        try
        {
            // Test if the native KeySharp library is available by trying a basic operation
            // If the native library isn't available, these calls will throw exceptions
            var testKey = $"test_{Guid.NewGuid():N}";
            var testValue = "test-data";
            
            // Try to set a test value
            KeySharp.Keyring.SetPassword(_applicationId, _serviceName, testKey, testValue);
            
            // Try to get the test value back
            var retrieved = KeySharp.Keyring.GetPassword(_applicationId, _serviceName, testKey);
            
            // Clean up - KeySharp may throw with a NoError status even on success
            try
            {
                KeySharp.Keyring.DeletePassword(_applicationId, _serviceName, testKey);
            }
            catch (KeySharp.KeyringException ex)
            {
                // NoError status means success - KeySharp returning NoError exception is a known quirk
                if (ex.Type != KeySharp.ErrorType.NoError)
                {
                    _logger.LogWarning("DeletePassword failed with status {Status} during availability test", ex.Type.ToString());
                    return false;
                }
                _logger.LogDebug("DeletePassword threw NoError exception during test - treating as success");
            }
            
            var success = retrieved == testValue;
            _logger.LogInformation("KeySharp availability test: {Result}", success ? "SUCCESS" : "FAILED");
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "KeySharp is not available, falling back to file storage");
            return false;
        }
    }

    #endregion

    #region KeySharp Operations

    private async Task StoreInKeychainAsync(string publicKey, byte[] encryptedData)
    {
        // The wait is taken before the try, so the Release in finally runs only after the wait has
        // succeeded.
        await _keychainSemaphore.WaitAsync();
        try
        {
            // KeySharp calls are synchronous. Running them on the thread pool while the semaphore
            // is held keeps async callers unblocked while keyring access stays one at a time.
            await Task.Run(() =>
            {
                var username = GenerateKeychainUsername(publicKey);
                // The keyring stores strings, so the bytes go in as base64 and come back through
                // Convert.FromBase64String.
                var base64Data = Convert.ToBase64String(encryptedData);
                
                _logger.LogDebug("Storing account {PublicKey} in keychain with username {Username}", publicKey, username);
                KeySharp.Keyring.SetPassword(_applicationId, _serviceName, username, base64Data);
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store account {PublicKey} in keychain", publicKey);
            throw new SecureStorageException($"Failed to store account {publicKey} in native secure storage", ex);
        }
        finally
        {
            _keychainSemaphore.Release();
        }
    }

    /// <summary>
    /// A missing entry, a keyring error and a value that isn't valid base64 all come back as null,
    /// and an empty stored string also reads as absent.
    /// </summary>
    private async Task<byte[]?> RetrieveFromKeychainAsync(string publicKey)
    {
        await _keychainSemaphore.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                var username = GenerateKeychainUsername(publicKey);
                
                _logger.LogDebug("Retrieving account {PublicKey} from keychain with username {Username}", publicKey, username);
                try
                {
                    var base64Data = KeySharp.Keyring.GetPassword(_applicationId, _serviceName, username);
                    if (string.IsNullOrEmpty(base64Data))
                    {
                        return null;
                    }
                    
                    return Convert.FromBase64String(base64Data);
                }
                catch
                {
                    // KeySharp throws exception when credential doesn't exist - return null instead of throwing
                    return null;
                }
            });
        }
        catch (Exception ex)
        {
            // Reached only if Task.Run itself fails, because the inner block already turns keyring
            // errors into null.
            _logger.LogError(ex, "Failed to retrieve account {PublicKey} from keychain", publicKey);
            return null;
        }
        finally
        {
            _keychainSemaphore.Release();
        }
    }

    /// <summary>
    /// Doesn't throw for keyring errors: a KeyringException with NoError counts as success, any
    /// other status is logged and ignored, and other exceptions are caught by the outer handler.
    /// The semaphore is released in every case.
    /// </summary>
    private async Task DeleteFromKeychainAsync(string publicKey)
    {
        await _keychainSemaphore.WaitAsync();
        try
        {
            await Task.Run(() =>
            {
                var username = GenerateKeychainUsername(publicKey);
                
                _logger.LogDebug("Deleting account {PublicKey} from keychain with username {Username}", publicKey, username);
                try
                {
                    KeySharp.Keyring.DeletePassword(_applicationId, _serviceName, username);
                    _logger.LogDebug("Successfully deleted account {PublicKey} from keychain", publicKey);
                }
                catch (KeySharp.KeyringException ex)
                {
                    _logger.LogWarning("KeyringException during delete: Status={Status}, Message={Message}", ex.Type, ex.Message);
                    if (ex.Type == KeySharp.ErrorType.NoError)
                    {
                        _logger.LogInformation("DeletePassword threw exception with NoError status - treating as success");
                        return;
                    }
                    _logger.LogWarning("DeletePassword failed with status {Status}", ex.Type);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete account {PublicKey} from keychain (may not exist)", publicKey);
        }
        finally
        {
            _keychainSemaphore.Release();
        }
    }


    /// <summary>
    /// Does the same lookup as RetrieveFromKeychainAsync but answers only whether something is
    /// there, treating an empty string or any error as absent.
    /// </summary>
    private async Task<bool> ExistsInKeychainAsync(string publicKey)
    {
        await _keychainSemaphore.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                var username = GenerateKeychainUsername(publicKey);
                
                // Try to get the credential - if it exists, return true
                try
                {
                    var base64Data = KeySharp.Keyring.GetPassword(_applicationId, _serviceName, username);
                    return !string.IsNullOrEmpty(base64Data);
                }
                catch
                {
                    // KeySharp throws exception when credential doesn't exist - return false instead of throwing
                    return false;
                }
            });
        }
        catch
        {
            return false;
        }
        finally
        {
            _keychainSemaphore.Release();
        }
    }

    /// <summary>
    /// Every key gets the 'account_' prefix, not just account keys. For example, 'AppSettings' is
    /// stored as 'account_AppSettings', and an SSH key for server id x as 'account_ssh_key_x'.
    /// Changing the prefix orphans all existing keyring entries.
    /// </summary>
    private string GenerateKeychainUsername(string publicKey)
    {
        // Simplified: just use the account's public key as username
        return $"account_{publicKey}";
    }

    #endregion

    #region App Settings Operations

    /// <summary>
    /// Stores encrypted application settings in secure storage
    /// </summary>
    /// <param name="settings">The application settings to store</param>
    /// <returns>True if stored successfully; throws SecureStorageException otherwise</returns>
    public async Task<bool> StoreAppSettingsAsync(CaldaDex.Models.App.AppSettings settings)
    {
        try
        {
            _logger.LogDebug("Storing application settings");
            
            // Serialize settings to JSON
            var settingsJson = JsonSerializer.Serialize(settings, _jsonOptions);
            
            // Use master password to encrypt the settings
            var masterPassword = _masterPasswordService.GetMasterPassword();
            if (masterPassword == null) throw new InvalidOperationException("Master password not available");
            var encryptedData = await _passwordService.EncryptAsync(settingsJson, masterPassword);
            
            // Store encrypted data
            await StoreAsync(AppSettingsKey, encryptedData);
            
            _logger.LogDebug("Application settings stored successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store application settings");
            throw new SecureStorageException("Failed to store application settings", ex);
        }
    }

    /// <summary>
    /// Retrieves and decrypts application settings from secure storage
    /// </summary>
    /// <param name="password">Optional password for decryption. If not provided, uses master password from MasterPasswordService</param>
    /// <returns>The application settings if found, null otherwise</returns>
    public async Task<CaldaDex.Models.App.AppSettings?> RetrieveAppSettingsAsync(string? password = null)
    {
        // The password argument only changes which password decrypts; the blob is still read from
        // the same key and backend. A missing blob gives null, InvalidPasswordException is
        // rethrown as is, and other failures become SecureStorageException.
        try
        {
            _logger.LogDebug("Retrieving application settings");
            
            var encryptedData = await RetrieveAsync(AppSettingsKey);
            if (encryptedData == null)
            {
                _logger.LogDebug("Application settings not found");
                return null;
            }
            
            // Use specified password or get master password from service
            var passwordToUse = password ?? _masterPasswordService.GetMasterPassword();
            if (passwordToUse == null) throw new InvalidOperationException("Password not available");
            var settingsJson = await _passwordService.DecryptAsync(encryptedData, passwordToUse);
            
            // Deserialize settings
            var settings = JsonSerializer.Deserialize<CaldaDex.Models.App.AppSettings>(settingsJson, _jsonOptions);
            
            _logger.LogDebug("Application settings retrieved successfully");
            return settings;
        }
        catch (InvalidPasswordException)
        {
            _logger.LogWarning("Invalid password for application settings");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve application settings");
            throw new SecureStorageException("Failed to retrieve application settings", ex);
        }
    }

    /// <summary>
    /// Checks if application settings exist in secure storage
    /// </summary>
    /// <returns>True if settings exist, false otherwise</returns>
    public async Task<bool> AppSettingsExistAsync()
    {
        // Checks presence only and doesn't decrypt, so it works before a master password is
        // available.
        try
        {
            var encryptedData = await RetrieveAsync(AppSettingsKey);
            return encryptedData != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check if application settings exist");
            return false;
        }
    }

    /// <summary>
    /// Deletes application settings from secure storage
    /// </summary>
    /// <returns>True if settings were deleted successfully, false otherwise</returns>
    private async Task<bool> DeleteAppSettingsAsync()
    {
        // Returns true for absent settings too, because both delete paths ignore missing keys.
        try
        {
            _logger.LogWarning("Deleting application settings");

            await DeleteAsync(AppSettingsKey);

            _logger.LogWarning("Application settings deleted successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete application settings");
            return false;
        }
    }

    #endregion
}
