namespace CaldaDex.Services.Storage;

/// <summary>
/// Exported form of one account: its stored ciphertext, Base64-encoded
/// </summary>
public class AccountExportContainer
{
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Public key of the exported account
    /// </summary>
    public string AccountId { get; set; } = string.Empty;

    public DateTime ExportDate { get; set; }

    /// <summary>
    /// The account entry as stored (encrypted with the master password), Base64-encoded
    /// </summary>
    public string EncryptedAccountData { get; set; } = string.Empty;
}
