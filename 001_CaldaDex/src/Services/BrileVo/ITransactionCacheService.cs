using CaldaDex.Models.Account;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Service for caching transaction data to avoid repeated horizon API calls
/// </summary>
public interface ITransactionCacheService
{
    /// <summary>
    /// Load cached transactions for a network
    /// </summary>
    /// <param name="networkType">Network type to load cache for</param>
    /// <returns>Cached transaction data</returns>
    Task<TransactionCache> LoadCacheAsync(NetworkType networkType);

    /// <summary>
    /// Save transaction cache to disk
    /// </summary>
    /// <param name="networkType">Network type this cache belongs to</param>
    /// <param name="cache">Transaction cache to save</param>
    Task SaveCacheAsync(NetworkType networkType, TransactionCache cache);

    /// <summary>
    /// Add new transactions and update scanned ranges
    /// </summary>
    /// <param name="networkType">Network type</param>
    /// <param name="newTransactions">New transactions to add</param>
    /// <param name="scannedRange">Range that was just scanned</param>
    Task AddScannedRangeAsync(NetworkType networkType, IEnumerable<CachedTransaction> newTransactions, ScannedLedgerRange scannedRange);

    /// <summary>
    /// Get unscanned ledger ranges for a network
    /// </summary>
    /// <param name="networkType">Network type</param>
    /// <param name="currentLedger">Current ledger to scan to</param>
    /// <param name="lookbackLedgers">How many ledgers to look back from current</param>
    /// <returns>List of unscanned ranges that need querying</returns>
    Task<List<ScannedLedgerRange>> GetUnscannedRangesAsync(NetworkType networkType, long currentLedger, long lookbackLedgers);

    /// <summary>
    /// Clear cache for a network
    /// </summary>
    /// <param name="networkType">Network type</param>
    Task ClearCacheAsync(NetworkType networkType);

    /// <summary>
    /// Remove transactions and scanned ranges older than the given ledger
    /// </summary>
    /// <param name="networkType">Network type</param>
    /// <param name="oldestAllowedLedger">Transactions and ranges at or above this ledger are kept</param>
    Task PruneToLedgerAsync(NetworkType networkType, long oldestAllowedLedger);
}
