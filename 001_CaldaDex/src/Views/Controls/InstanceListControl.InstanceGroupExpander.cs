/*
 * Builds, in code, a card-style expander for one group of instances: the header shows an icon,
 * group name, status summary and hourly cost, and the body lists the group's instances. Every
 * Binding is a path resolved against the inherited DataContext, so the expander only shows data
 * once it sits under an object exposing Icon, GroupName, StatusSummary, TotalHourlyCost and
 * Instances. Brushes and padding come from dynamic resources, so theme changes apply without
 * rebuilding the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CaldaDex.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Views.Controls;

public partial class InstanceListControl : UserControl
{
    private Control BuildInstanceGroupExpander()
    {
        // Groups start collapsed, and the 12-unit bottom margin spaces consecutive cards when
        // several expanders are stacked.
        var expander = new Expander
        {
            IsExpanded = false,
            Margin = new Thickness(0, 0, 0, 12)
        };
        expander.Classes.Add("card-expander");

        var header = new Border();
        header.Bind(Decorator.PaddingProperty, new DynamicResourceExtension("LargePadding"));

        // The icon and cost columns size to their content while the title panel takes the
        // remaining width, which keeps the cost against the right edge.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var icon = new TextBlock
        {
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 15, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        // This lookup runs once at build time, unlike the dynamic brush bindings; if the resource
        // is absent, the icon keeps the default font family.
        if (this.FindResource("IconFontFamily") is FontFamily iconFont)
        {
            icon.FontFamily = iconFont;
        }
        icon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("InfoIconBrush"));
        headerGrid.Children.Add(icon);

        var titlePanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 1);

        var groupName = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold
        };
        groupName.Bind(TextBlock.TextProperty, new Binding("GroupName"));
        groupName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HeaderForegroundBrush"));
        titlePanel.Children.Add(groupName);

        var statusSummary = new TextBlock
        {
            FontSize = 12
        };
        statusSummary.Bind(TextBlock.TextProperty, new Binding("StatusSummary"));
        statusSummary.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
        titlePanel.Children.Add(statusSummary);

        headerGrid.Children.Add(titlePanel);

        var hourlyCost = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 20, 0)
        };
        Grid.SetColumn(hourlyCost, 2);
        // For example, a TotalHourlyCost of 1.5 renders as "$1.50/hr", because F2 rounds to two
        // decimals.
        hourlyCost.Bind(TextBlock.TextProperty, new Binding("TotalHourlyCost") { StringFormat = "${0:F2}/hr" });
        hourlyCost.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
        headerGrid.Children.Add(hourlyCost);

        header.Child = headerGrid;
        expander.Header = header;

        var instances = new ItemsControl();
        instances.Bind(ItemsControl.ItemsSourceProperty, new Binding("Instances"));
        instances.Bind(ItemsControl.PaddingProperty, new DynamicResourceExtension("LargePadding"));
        // This template is also resolved only once; if it is missing, no ItemTemplate is set on
        // the list.
        if (this.FindResource("InstanceExpanderTemplate") is IDataTemplate instanceTemplate)
        {
            instances.ItemTemplate = instanceTemplate;
        }
        expander.Content = instances;

        return expander;
    }
}
