namespace CaldaDex.Services.Storage;

/// <summary>
/// Service for password-based encryption operations
/// </summary>
public interface IPasswordService
{
    /// <summary>
    /// Encrypt data using password-derived key
    /// </summary>
    /// <param name="plaintext">Data to encrypt</param>
    /// <param name="password">User password</param>
    /// <returns>Encrypted data with embedded salt and nonce</returns>
    Task<byte[]> EncryptAsync(string plaintext, string password);

    /// <summary>
    /// Decrypt data using password-derived key
    /// </summary>
    /// <param name="encryptedData">Encrypted data</param>
    /// <param name="password">User password</param>
    /// <returns>Decrypted plaintext</returns>
    Task<string> DecryptAsync(byte[] encryptedData, string password);

    /// <summary>
    /// Generate a cryptographically secure salt
    /// </summary>
    byte[] GenerateSalt();

    /// <summary>
    /// Derive encryption key from password using PBKDF2
    /// </summary>
    /// <param name="password">User password</param>
    /// <param name="salt">Salt for key derivation</param>
    /// <param name="iterations">PBKDF2 iterations (default 100,000)</param>
    /// <param name="keyLength">Desired key length in bytes (default 32 for AES-256)</param>
    /// <returns>Derived key</returns>
    byte[] DeriveKey(string password, byte[] salt, int iterations = 100000, int keyLength = 32);

    /// <summary>
    /// Verify password against known hash
    /// </summary>
    bool VerifyPassword(string password, byte[] hash, byte[] salt);

    /// <summary>
    /// Generate a random secure password
    /// </summary>
    /// <param name="length">Password length</param>
    /// <param name="includeSymbols">Include special characters</param>
    /// <returns>Random password</returns>
    string GeneratePassword(int length = 16, bool includeSymbols = true);

    /// <summary>
    /// Evaluate password strength
    /// </summary>
    /// <param name="password">Password to evaluate</param>
    /// <returns>Strength score 0-4 (0=very weak, 4=very strong)</returns>
    int EvaluatePasswordStrength(string password);

    /// <summary>
    /// Securely clear password from memory
    /// </summary>
    void ClearSensitiveData(string sensitiveData);
}
