namespace CaldaDex.Models.Account;

/// <summary>
/// Contents of one network's transaction cache file: the transactions found and the ledger ranges
/// already scanned.
/// </summary>
public class TransactionCache
{
    public string NetworkType { get; set; } = string.Empty;
    public DateTime LastSyncedAt { get; set; }
    public List<CachedTransaction> Transactions { get; set; } = new();
    public List<ScannedLedgerRange> ScannedRanges { get; set; } = new();
}
