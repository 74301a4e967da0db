using CaldaDex.Models.Account;

namespace CaldaDex.Tests.Services.Wallet;

public class ScannedLedgerRangeTests
{
    /// <summary>
    /// Inclusive ranges that overlap or touch merge into one covering both; a range with a ledger
    /// missing in between does not merge.
    /// </summary>
    [Fact]
    public void Touching_Or_Overlapping_Ranges_Merge_And_Gapped_Ones_Do_Not()
    {
        var first = new ScannedLedgerRange(100, 199);

        Assert.True(first.CanMergeWith(new ScannedLedgerRange(200, 299)));
        Assert.Equal(new ScannedLedgerRange(100, 299), first.MergeWith(new ScannedLedgerRange(200, 299)));
        Assert.True(new ScannedLedgerRange(150, 400).CanMergeWith(first));
        Assert.Equal(new ScannedLedgerRange(100, 400), new ScannedLedgerRange(150, 400).MergeWith(first));
        Assert.False(first.CanMergeWith(new ScannedLedgerRange(201, 300)));
        Assert.False(new ScannedLedgerRange(201, 300).CanMergeWith(first));
    }
}
