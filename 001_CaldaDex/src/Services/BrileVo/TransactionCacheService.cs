using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.Account;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Service for managing transaction cache persistence.
/// Stores transactions and scanned ledger ranges per network.
/// </summary>
public class TransactionCacheService : ITransactionCacheService
{
    private readonly ILogger<TransactionCacheService> _logger;
    private readonly string _cacheDirectory;
    /// <summary>
    /// One permit serialises file reads, writes and deletes within this instance; the lock is not
    /// reentrant, so locked sections must not call each other.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Size of each scan chunk in ledgers.
    /// Each chunk is scanned and cached independently, allowing for:
    /// - Efficient resume if scanning is interrupted
    /// - Easy identification of gaps in scanned ranges
    /// </summary>
    private const long ChunkSize = 360; // ~30 minutes at 5s per ledger

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public TransactionCacheService(ILogger<TransactionCacheService> logger)
    {
        _logger = logger;
        
        // Store cache in AppData/Roaming/CaldaDex/Cache
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _cacheDirectory = Path.Combine(appDataPath, "CaldaDex", "Cache");
        
        if (!Directory.Exists(_cacheDirectory))
        {
            Directory.CreateDirectory(_cacheDirectory);
            _logger.LogInformation("Created transaction cache directory: {Path}", _cacheDirectory);
        }
    }

    /// <inheritdoc />
    public async Task<TransactionCache?> LoadCacheAsync(NetworkType networkType)
    {
        var filePath = GetCacheFilePath(networkType);
        
        if (!File.Exists(filePath))
        {
            _logger.LogDebug("No cache file found for {Network}", networkType);
            return null;
        }

        // The existence check above runs outside the lock, so a file deleted in between is
        // reported through the catch below as a failed load.
        await _lock.WaitAsync();
        try
        {
            var json = await File.ReadAllTextAsync(filePath);
            var cache = JsonSerializer.Deserialize<TransactionCache>(json, JsonOptions);
            
            if (cache != null)
            {
                _logger.LogInformation("Loaded cache for {Network}: {TxCount} transactions, {RangeCount} scanned ranges",
                    networkType, cache.Transactions.Count, cache.ScannedRanges.Count);
            }
            
            return cache;
        }
        catch (Exception ex)
        {
            // An unreadable or malformed file yields null, so callers rebuild the cache from
            // scratch instead of failing.
            _logger.LogWarning(ex, "Failed to load cache for {Network}, starting fresh", networkType);
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveCacheAsync(NetworkType networkType, TransactionCache cache)
    {
        var filePath = GetCacheFilePath(networkType);
        
        await _lock.WaitAsync();
        try
        {
            // Overwrites the stored network name so it always matches the file it is written to.
            cache.NetworkType = networkType.ToString();
            cache.LastSyncedAt = DateTime.UtcNow;
            
            // Merge overlapping ranges before saving
            cache.ScannedRanges = MergeRanges(cache.ScannedRanges);
            
            var json = JsonSerializer.Serialize(cache, JsonOptions);
            // The write is not atomic; an interrupted write leaves a partial file that the next
            // load treats as missing.
            await File.WriteAllTextAsync(filePath, json);
            
            _logger.LogDebug("Saved cache for {Network}: {TxCount} transactions, {RangeCount} ranges",
                networkType, cache.Transactions.Count, cache.ScannedRanges.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save cache for {Network}", networkType);
            // Rethrown so callers know the scanned range was not persisted and will be rescanned
            // later.
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task AddScannedRangeAsync(NetworkType networkType, IEnumerable<CachedTransaction> newTransactions, ScannedLedgerRange scannedRange)
    {
        // Load and save take the lock separately, so two concurrent calls for one network can each
        // save and the later write drops the other's additions.
        var cache = await LoadCacheAsync(networkType) ?? new TransactionCache
        {
            NetworkType = networkType.ToString(),
            Transactions = [],
            ScannedRanges = []
        };

        // Add only new transactions (deduplicate by TransactionId)
        var existingIds = cache.Transactions.Select(t => t.TransactionId).ToHashSet();
        // Only checks against ids already cached; duplicates within newTransactions itself are all
        // added.
        var toAdd = newTransactions.Where(t => !existingIds.Contains(t.TransactionId)).ToList();
        
        if (toAdd.Count > 0)
        {
            cache.Transactions.AddRange(toAdd);
            _logger.LogDebug("Added {Count} transactions to cache", toAdd.Count);
        }

        // Add and merge the scanned range
        cache.ScannedRanges.Add(scannedRange);
        // Merging here keeps the range list compact; the save merges again, which is harmless.
        cache.ScannedRanges = MergeRanges(cache.ScannedRanges);

        await SaveCacheAsync(networkType, cache);
    }

    /// <inheritdoc />
    public async Task<List<ScannedLedgerRange>> GetUnscannedRangesAsync(NetworkType networkType, long currentLedger, long lookbackLedgers)
    {
        // Clamped at the first ledger (1) so a lookback larger than the chain height starts there,
        // e.g. current 100 and lookback 500 gives 1..100; RPC refuses a start ledger of 0.
        var oldestLedger = Math.Max(1, currentLedger - lookbackLedgers);
        var cache = await LoadCacheAsync(networkType);
        
        List<ScannedLedgerRange> gaps;
        
        if (cache == null || cache.ScannedRanges.Count == 0)
        {
            // Nothing cached, entire lookback period is unscanned
            gaps = [new ScannedLedgerRange(oldestLedger, currentLedger)];
        }
        else
        {
            // Sort ranges by start ledger
            var relevantRanges = cache.ScannedRanges
                .Where(r => r.End >= oldestLedger && r.Start <= currentLedger)
                .OrderBy(r => r.Start)
                .ToList();

            if (relevantRanges.Count == 0)
            {
                gaps = [new ScannedLedgerRange(oldestLedger, currentLedger)];
            }
            else
            {
                gaps = [];
                // Position is the first ledger not yet known to be covered; ranges are clamped to
                // the window so gaps never leave it.
                var position = oldestLedger;

                foreach (var range in relevantRanges)
                {
                    var rangeStart = Math.Max(range.Start, oldestLedger);
                    var rangeEnd = Math.Min(range.End, currentLedger);

                    // Check if there's a gap before this range
                    if (position < rangeStart)
                    {
                        // Ranges are inclusive at both ends, so the gap stops one ledger before
                        // the scanned range starts.
                        gaps.Add(new ScannedLedgerRange(position, rangeStart - 1));
                    }

                    // Move past this range
                    position = Math.Max(position, rangeEnd + 1);
                }

                // Check if there's a gap at the end
                if (position <= currentLedger)
                {
                    // Covers the tail between the last scanned range and the current ledger, e.g.
                    // ranges ending at 900 with current 1000 give 901..1000.
                    gaps.Add(new ScannedLedgerRange(position, currentLedger));
                }
            }
        }

        // Split large gaps into chunks of ChunkSize ledgers, newest chunks first
        var chunkedGaps = new List<ScannedLedgerRange>();
        foreach (var gap in gaps)
        {
            // Inclusive size: 100..459 is 360 ledgers and stays one chunk, 100..460 is split.
            var gapSize = gap.End - gap.Start + 1;
            if (gapSize <= ChunkSize)
            {
                chunkedGaps.Add(gap);
            }
            else
            {
                // Split into chunks first (oldest→newest), then reverse
                var chunks = new List<ScannedLedgerRange>();
                var chunkStart = gap.Start;
                while (chunkStart <= gap.End)
                {
                    // The last chunk is shortened to the gap end, e.g. gap 0..799 gives 0..359,
                    // 360..719, 720..799.
                    var chunkEnd = Math.Min(chunkStart + ChunkSize - 1, gap.End);
                    chunks.Add(new ScannedLedgerRange(chunkStart, chunkEnd));
                    chunkStart = chunkEnd + 1;
                }
                // Reverse so we process newest chunks first
                chunks.Reverse();
                // Chunk order here does not matter for the result because the final sort by End
                // reorders across all gaps.
                chunkedGaps.AddRange(chunks);
            }
        }

        // Sort by End ledger, descending, so the most recent ledgers are scanned first
        return chunkedGaps.OrderByDescending(g => g.End).ToList();
    }

    /// <inheritdoc />
    public async Task ClearCacheAsync(NetworkType networkType)
    {
        var filePath = GetCacheFilePath(networkType);
        
        await _lock.WaitAsync();
        try
        {
            if (File.Exists(filePath))
            {
                // Deleting a missing file is skipped, so clearing an absent cache is a no-op.
                File.Delete(filePath);
                _logger.LogInformation("Cleared cache for {Network}", networkType);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task PruneToLedgerAsync(NetworkType networkType, long oldestAllowedLedger)
    {
        var cache = await LoadCacheAsync(networkType);
        // A missing or unreadable cache needs no pruning and is not recreated.
        if (cache == null) return;

        var originalTxCount = cache.Transactions.Count;
        var originalRangeCount = cache.ScannedRanges.Count;

        // Remove transactions below oldest allowed ledger
        cache.Transactions = cache.Transactions
            .Where(t => t.Ledger >= oldestAllowedLedger)
            .ToList();

        // Clip scanned ranges: remove entirely below, truncate those that span the boundary
        cache.ScannedRanges = cache.ScannedRanges
            .Where(r => r.End >= oldestAllowedLedger)
            .Select(r => new ScannedLedgerRange(
                Math.Max(r.Start, oldestAllowedLedger),
                r.End
            ))
            .Where(r => r.Start <= r.End) // Filter out now-empty ranges
            .ToList();

        // Re-merge ranges after clipping
        cache.ScannedRanges = MergeRanges(cache.ScannedRanges);

        var prunedTx = originalTxCount - cache.Transactions.Count;
        // Merging can also shrink the count, so this counts merged ranges as well as dropped ones
        // and triggers a save when only merging changed.
        var prunedRanges = originalRangeCount - cache.ScannedRanges.Count;

        if (prunedTx > 0 || prunedRanges > 0)
        {
            _logger.LogInformation(
                "Pruned cache for {Network}: removed {TxCount} transactions, {RangeCount} ranges (oldest ledger: {Oldest})",
                networkType, prunedTx, prunedRanges, oldestAllowedLedger);
            
            await SaveCacheAsync(networkType, cache);
        }
    }

    /// <summary>
    /// Merges overlapping or adjacent ranges into consolidated ranges.
    /// </summary>
    private static List<ScannedLedgerRange> MergeRanges(List<ScannedLedgerRange> ranges)
    {
        // Always returns a new list, so callers may replace or modify the result without touching
        // the input.
        if (ranges.Count <= 1)
            return ranges.ToList();

        // Sorting by start lets a single pass merge, since any range that overlaps current must
        // come next.
        var sorted = ranges.OrderBy(r => r.Start).ToList();
        var merged = new List<ScannedLedgerRange>();
        var current = sorted[0];

        for (var i = 1; i < sorted.Count; i++)
        {
            if (current.CanMergeWith(sorted[i]))
            {
                current = current.MergeWith(sorted[i]);
            }
            else
            {
                // A non-mergeable range closes current; the final one is added after the loop.
                merged.Add(current);
                current = sorted[i];
            }
        }

        merged.Add(current);
        return merged;
    }

    /// <summary>
    /// Gets the cache file path for a network.
    /// </summary>
    private string GetCacheFilePath(NetworkType networkType)
    {
        // Lowercased so the file name does not depend on the casing of the enum member name.
        var fileName = $"transactions_{networkType.ToString().ToLowerInvariant()}.json";
        return Path.Combine(_cacheDirectory, fileName);
    }
}
