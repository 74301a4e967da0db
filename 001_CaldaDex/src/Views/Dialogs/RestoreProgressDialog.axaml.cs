/*
 * Window showing restore progress for a set of resources and tank balances, with the new, existing
 * and local counts supplied by the caller.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Views.Dialogs;

public partial class RestoreProgressDialog : Window
{
    public IEnumerable<ResourceRestoreDisplayItem> Resources { get; }
    public List<TankBalanceDisplay> TankBalances { get; }
    public int CloudNew { get; }
    public int CloudExisting { get; }
    public int LocalCount { get; }

    /// <summary>
    /// Example: three listed resources with cloudNew 2, cloudExisting 1 and localCount 0 give "3
    /// Resources (2 new, 1 existing)". The local part appears only when localCount is above zero.
    /// The leading number is the length of the filtered Resources, not the sum of the counts.
    /// </summary>
    public string TotalResourcesText => 
        $"{Resources.Count()} Resources ({CloudNew} new, {CloudExisting} existing{(LocalCount > 0 ? $", {LocalCount} local" : "")})";

    public RestoreProgressDialog()
    {
        Resources = Array.Empty<ResourceRestoreDisplayItem>();
        TankBalances = new List<TankBalanceDisplay>();
        InitializeComponent();
    }

    public RestoreProgressDialog(
        IReadOnlyList<ResourceRestoreDisplayItem> resources,
        IReadOnlyList<TankBalanceDisplay> tankBalances,
        int cloudNew,
        int cloudExisting,
        int localCount)
    {
        // Only items flagged AlreadyRestored are kept, ordered by ResourceCategory; the balances
        // are copied into a new list.
        Resources = resources.Where(r => r.AlreadyRestored).OrderBy(r => r.ResourceCategory).ToList();
        TankBalances = tankBalances.ToList();
        CloudNew = cloudNew;
        CloudExisting = cloudExisting;
        LocalCount = localCount;
        InitializeComponent();
        DataContext = this;
    }
}
