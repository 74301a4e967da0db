namespace CaldaDex.Services.Storage;

/// <summary>
/// Backup of all accounts, each in its export form
/// </summary>
public class AccountsBackupContainer
{
    public string Version { get; set; } = "1.0";

    public DateTime BackupDate { get; set; }

    /// <summary>
    /// Number of accounts listed when the backup was made
    /// </summary>
    public int AccountCount { get; set; }

    public List<AccountExportContainer> Accounts { get; set; } = new();
}
