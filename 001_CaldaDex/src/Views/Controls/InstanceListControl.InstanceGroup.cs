/*
 * Builds in code the visual tree for one group: a header bound to the item's Key and an indented
 * list bound to its Value, each of whose items renders as a labelled host row. BuildInstanceGroup
 * plugs BuildHostRow in as the item template, so a new row is made for each item and binds to that
 * item's HostIp and HostPort. Colours are taken from theme resources by key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace CaldaDex.Views.Controls;

public partial class InstanceListControl : UserControl
{
    private static Control BuildInstanceGroup()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };

        var header = new SelectableTextBlock();
        panel.Children.Add(header);
        header.Bind(TextBlock.TextProperty, new Binding("Key"));
        header.FontSize = 11;
        header.FontWeight = FontWeight.SemiBold;
        // The resource observable keeps the brush in step if the resource changes, where a
        // one-time lookup would not.
        header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("SecondaryTextBrush"));

        var hosts = new ItemsControl();
        panel.Children.Add(hosts);
        hosts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Value"));
        hosts.Margin = new Thickness(10, 2, 0, 0);
        // The template ignores its arguments, so the row's bindings resolve against the data
        // context given to each generated item.
        hosts.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildHostRow());

        return panel;
    }

    private static Control BuildHostRow()
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        // The fixed 80-pixel label column keeps values aligned across rows, and the star column
        // gives the value the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition(80, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        var label = new TextBlock();
        grid.Children.Add(label);
        Grid.SetColumn(label, 0);
        label.Text = "Host:";
        label.FontSize = 11;
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TertiaryTextBrush"));

        var value = new SelectableTextBlock();
        grid.Children.Add(value);
        Grid.SetColumn(value, 1);
        value.FontSize = 11;
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("PrimaryTextBrush"));

        var hostIp = new Run();
        hostIp.Bind(Run.TextProperty, new Binding("HostIp"));

        var hostPort = new Run();
        hostPort.Bind(Run.TextProperty, new Binding("HostPort"));

        // The runs render with a space on each side of the colon, so port 8080 shows as "host :
        // 8080".
        value.Inlines = new InlineCollection
        {
            hostIp,
            " ",
            new Run(":"),
            " ",
            hostPort
        };

        return grid;
    }
}
