using System.Security.Cryptography;
using System.Text;

namespace CaldaDex.Services.Storage;

/// <summary>
/// Password-based encryption: a key derived with PBKDF2 (SHA-256) encrypts with AES-256-GCM.
/// Output layout: salt (32) | nonce (12) | tag (16) | ciphertext.
/// </summary>
public class PasswordService : IPasswordService
{
    private const int SaltSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Iterations = 100000;
    private const int KeySize = 32;

    private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
    private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Digits = "0123456789";
    private const string Symbols = "!@#$%^&*()-_=+[]{};:,.<>?";

    public Task<byte[]> EncryptAsync(string plaintext, string password)
    {
        // Key derivation is the slow part, so the work runs off the caller's thread.
        return Task.Run(() =>
        {
            var salt = GenerateSalt();
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var key = DeriveKey(password, salt, Iterations, KeySize);
            var plainBytes = Encoding.UTF8.GetBytes(plaintext);
            var result = new byte[SaltSize + NonceSize + TagSize + plainBytes.Length];
            try
            {
                using var aes = new AesGcm(key, TagSize);
                aes.Encrypt(nonce, plainBytes,
                    result.AsSpan(SaltSize + NonceSize + TagSize),
                    result.AsSpan(SaltSize + NonceSize, TagSize));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plainBytes);
            }
            salt.CopyTo(result, 0);
            nonce.CopyTo(result, SaltSize);
            return result;
        });
    }

    /// <summary>
    /// A wrong password (or altered data) fails the GCM tag check and throws
    /// InvalidPasswordException.
    /// </summary>
    public Task<string> DecryptAsync(byte[] encryptedData, string password)
    {
        return Task.Run(() =>
        {
            var salt = encryptedData.AsSpan(0, SaltSize).ToArray();
            var nonce = encryptedData.AsSpan(SaltSize, NonceSize);
            var tag = encryptedData.AsSpan(SaltSize + NonceSize, TagSize);
            var cipher = encryptedData.AsSpan(SaltSize + NonceSize + TagSize);
            var plainBytes = new byte[cipher.Length];
            var key = DeriveKey(password, salt, Iterations, KeySize);
            try
            {
                using var aes = new AesGcm(key, TagSize);
                aes.Decrypt(nonce, cipher, tag, plainBytes);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (AuthenticationTagMismatchException ex)
            {
                throw new InvalidPasswordException("Invalid password or corrupted data", ex);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        });
    }

    public byte[] GenerateSalt()
    {
        return RandomNumberGenerator.GetBytes(SaltSize);
    }

    public byte[] DeriveKey(string password, byte[] salt, int iterations = Iterations, int keyLength = KeySize)
    {
        return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, keyLength);
    }

    /// <summary>
    /// The hash is the PBKDF2 key derived from the password and salt with the default settings.
    /// </summary>
    public bool VerifyPassword(string password, byte[] hash, byte[] salt)
    {
        var derived = DeriveKey(password, salt, Iterations, hash.Length);
        try
        {
            return CryptographicOperations.FixedTimeEquals(derived, hash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    public string GeneratePassword(int length = 16, bool includeSymbols = true)
    {
        var characters = Lowercase + Uppercase + Digits + (includeSymbols ? Symbols : string.Empty);
        var password = new char[length];
        for (var i = 0; i < length; i++)
        {
            password[i] = characters[RandomNumberGenerator.GetInt32(characters.Length)];
        }
        return new string(password);
    }

    /// <summary>
    /// One point each for length of 8+, length of 12+, mixed case, digits and symbols, capped
    /// at 4.
    /// </summary>
    public int EvaluatePasswordStrength(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return 0;
        }

        var score = 0;
        if (password.Length >= 8) score++;
        if (password.Length >= 12) score++;
        if (password.Any(char.IsUpper) && password.Any(char.IsLower)) score++;
        if (password.Any(char.IsDigit)) score++;
        if (password.Any(c => !char.IsLetterOrDigit(c))) score++;
        return Math.Min(score, 4);
    }

    /// <summary>
    /// .NET strings are immutable and may be shared (interned), so they cannot be wiped in place;
    /// nothing is done here and the string is left to the garbage collector.
    /// </summary>
    public void ClearSensitiveData(string sensitiveData)
    {
    }
}
