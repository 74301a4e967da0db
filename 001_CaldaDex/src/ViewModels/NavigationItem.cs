/*
 * Describes one entry of the navigation tree. It is either a parent group that holds child items
 * and has no page type, or a leaf that targets a page and may be disabled. Selection and expansion
 * are observable, so the view can bind to them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

public partial class NavigationItem : ObservableObject
{
    public string Name { get; }
    public string Icon { get; }
    /// <summary>
    /// Null for parent items, because only leaves carry a page to navigate to.
    /// </summary>
    public PageType? PageType { get; }
    public string Description { get; }
    public ObservableCollection<NavigationItem>? Children { get; }

    /// <summary>
    /// This value is computed on each read and never raised as a change, so a parent with an empty
    /// children collection reports false.
    /// </summary>
    public bool IsParent => Children != null && Children.Count > 0;

    public bool IsEnabled { get; }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isExpanded;

    public NavigationItem(string name, string icon, string description, ObservableCollection<NavigationItem> children)
    {
        Name = name;
        Icon = icon;
        PageType = null;
        Description = description;
        Children = children;
        // Parent items are always enabled.
        IsEnabled = true;
    }

    public NavigationItem(string name, string icon, PageType pageType, string description, bool isEnabled = true)
    {
        Name = name;
        Icon = icon;
        PageType = pageType;
        Description = description;
        Children = null;
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Returns the name, so a control that shows the item without a template displays its label.
    /// </summary>
    public override string ToString() => Name;
}
