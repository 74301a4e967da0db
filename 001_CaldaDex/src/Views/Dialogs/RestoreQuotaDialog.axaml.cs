/*
 * Window where the user picks cloud resources to restore and marks quota rows whose limits should
 * be replaced. Each button handler walks QuotaResources or Resources and sets IsSelected or
 * Replace directly on the items. The lists passed to the constructor therefore carry the user's
 * choices back to the caller.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using CaldaDex.ViewModels;
using CaldaDex.Views;

namespace CaldaDex.Views.Dialogs;

public partial class RestoreQuotaDialog : Window
{
    public IEnumerable<QuotaRestoreDisplayItem> QuotaResources { get; }
    public IEnumerable<ResourceRestoreDisplayItem> Resources { get; }

    public RestoreQuotaDialog()
    {
        QuotaResources = Array.Empty<QuotaRestoreDisplayItem>();
        Resources = Array.Empty<ResourceRestoreDisplayItem>();
        InitializeComponent();
    }

    public RestoreQuotaDialog(
        IReadOnlyList<QuotaRestoreDisplayItem> quotaResources,
        IReadOnlyList<ResourceRestoreDisplayItem> resources)
    {
        QuotaResources = quotaResources;
        Resources = resources;
        InitializeComponent();
        DataContext = this;
    }

    private void SelectAllCloud_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var r in Resources)
            r.IsSelected = true;
    }

    private void SelectNewOnly_Click(object? sender, RoutedEventArgs e)
    {
        // The handler assigns rather than only sets, so items that are not create-new are
        // deselected in the same pass.
        foreach (var r in Resources)
            r.IsSelected = r.IsCreateNew;
    }

    private void SelectExistingOnly_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var r in Resources)
            r.IsSelected = !r.IsCreateNew;
    }

    private void DeselectAll_Click(object? sender, RoutedEventArgs e)
    {
        // Clears both the resource selection and every quota row's Replace flag.
        foreach (var r in Resources)
            r.IsSelected = false;
        foreach (var item in QuotaResources)
            item.Replace = false;
    }

    private void ReplaceAll_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var item in QuotaResources)
            item.Replace = true;
        // After every quota row is flagged, all resources are selected as well.
        SelectAllCloud_Click(sender, e);
    }

    private void ReplaceNone_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var item in QuotaResources)
            item.Replace = false;
    }

    /// <summary>
    /// Sets Replace on the selected quota rows.
    /// </summary>
    private void ReplaceSelected_Click(object? sender, RoutedEventArgs e)
    {
        // Unselected rows keep whatever Replace value they already had.
        foreach (var item in QuotaResources.Where(q => q.IsSelected))
            item.Replace = true;
    }

    private void SelectAll_Click(object? sender, RoutedEventArgs e)
    {
        SelectAllCloud_Click(sender, e);
    }
}
