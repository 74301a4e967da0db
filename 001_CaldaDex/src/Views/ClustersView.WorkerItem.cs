/*
 * Builds one row of a worker list in code rather than markup. Each text and command comes from a
 * binding that is resolved against the row's DataContext at runtime, and most colours are theme
 * resources looked up by key. BuildWorkerItem lays out five columns inside a rounded Border and
 * uses BindResource for every themed brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CaldaDex.Views;

public partial class ClustersView : UserControl
{
    /// <summary>
    /// Binding through DynamicResourceExtension keeps the property tied to the resource key, so a
    /// later change of that dictionary entry, such as a theme switch, repaints the control without
    /// rebuilding the row.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    // One row of the worker list: status, name and address, state, connections and actions.
    private static Control BuildWorkerItem()
    {
        var statusIcon = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Paths like "StatusIcon" are plain strings checked only at runtime, so a renamed item
        // property leaves the text empty instead of failing to compile.
        statusIcon.Bind(TextBlock.TextProperty, new Binding("StatusIcon"));
        Grid.SetColumn(statusIcon, 0);

        var displayName = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium
        };
        displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(displayName, TextBlock.ForegroundProperty, "PrimaryTextBrush");

        var ip = new TextBlock { FontSize = 11 };
        ip.Bind(TextBlock.TextProperty, new Binding("Ip"));
        BindResource(ip, TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var namePanel = new StackPanel();
        namePanel.Children.Add(displayName);
        namePanel.Children.Add(ip);
        Grid.SetColumn(namePanel, 1);

        var status = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        BindResource(status, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Grid.SetColumn(status, 2);

        var connections = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0)
        };
        BindResource(connections, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        // The count sits in its own bound Run, so only the number updates while the fixed suffix
        // inlines stay as they are; a count of 3 reads as "3", then a space and " conn".
        var connectionCount = new Run();
        connectionCount.Bind(Run.TextProperty, new Binding("ActiveConnections"));
        connections.Inlines!.Add(connectionCount);
        connections.Inlines.Add(" ");
        connections.Inlines.Add(new Run(" conn"));
        Grid.SetColumn(connections, 3);

        var sshButton = new Button
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "SSH" }
        };
        BindResource(sshButton, Button.BackgroundProperty, "CardBackgroundBrush");
        BindResource(sshButton, Button.BorderBrushProperty, "InputBorderBrush");
        // Command and tooltip both come from the row's own item, so each row copies and shows its
        // own connection string.
        sshButton.Bind(Button.CommandProperty, new Binding("CopySshCommand"));
        sshButton.Bind(ToolTip.TipProperty, new Binding("SshConnectionString"));

        // Background and foreground are fixed brushes rather than resources, so this button keeps
        // its colours whatever the theme.
        var destroyButton = new Button
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#E53E3E")),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = "Destroy" }
        };
        // The destroy command lives on the enclosing ItemsControl's DataContext rather than on the
        // item, so one command serves every row; the row must be hosted inside an ItemsControl for
        // this to resolve.
        destroyButton.Bind(Button.CommandProperty, new Binding("DataContext.DestroyWorkerCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less Binding passes the row's DataContext itself, which tells the shared command
        // which worker to act on.
        destroyButton.Bind(Button.CommandParameterProperty, new Binding());

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        actions.Children.Add(sshButton);
        actions.Children.Add(destroyButton);
        Grid.SetColumn(actions, 4);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto")
        };
        grid.Children.Add(statusIcon);
        grid.Children.Add(namePanel);
        grid.Children.Add(status);
        grid.Children.Add(connections);
        grid.Children.Add(actions);

        // The bottom margin of 6 spaces consecutive rows apart.
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 6),
            Child = grid
        };
        BindResource(border, Border.BackgroundProperty, "AppBackgroundBrush");
        return border;
    }
}
