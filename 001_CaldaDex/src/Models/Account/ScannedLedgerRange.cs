namespace CaldaDex.Models.Account;

/// <summary>
/// An inclusive range of ledgers whose transactions have been scanned into the cache.
/// </summary>
public record ScannedLedgerRange(long Start, long End)
{
    /// <summary>
    /// True when the two ranges overlap or touch (e.g. 100..199 and 200..299).
    /// </summary>
    public bool CanMergeWith(ScannedLedgerRange other)
    {
        return other.Start <= End + 1 && Start <= other.End + 1;
    }

    /// <summary>
    /// The range covering both.
    /// </summary>
    public ScannedLedgerRange MergeWith(ScannedLedgerRange other)
    {
        return new ScannedLedgerRange(Math.Min(Start, other.Start), Math.Max(End, other.End));
    }
}
