/*
 * Builds, in code, a card control for one provisioning instance: an hourglass icon, a title and
 * subtitle bound to ProviderInstanceId and CreatedAt, and a coloured badge showing Status. The
 * bindings name no source, so values appear only once the returned control gets a DataContext with
 * those properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CaldaDex.Views;

public partial class ClustersView : UserControl
{
    /// <summary>
    /// Each call builds and returns a fresh control tree and keeps no state, so one template can
    /// serve many items.
    /// </summary>
    private static Control CreateProvisioningInstanceItem()
    {
        // The same brush colours both the card border and the status badge, keeping them matched.
        var accentBrush = new ImmutableSolidColorBrush(0xFF805AD5);

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 6),
            BorderBrush = accentBrush,
            BorderThickness = new Thickness(1),
            Opacity = 0.85
        };
        // The background is looked up as a dynamic resource, so it follows theme changes after the
        // card is attached to a tree holding AppBackgroundBrush.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppBackgroundBrush"));

        // The icon and badge columns size to their content, and the details column takes whatever
        // width is left.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        card.Child = grid;

        var icon = new TextBlock
        {
            Text = "⏳",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var details = new StackPanel();
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium
        };
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
        title.Inlines!.Add(new Run { Text = "Instance " });
        title.Inlines.Add(" ");
        var instanceIdRun = new Run();
        // Only this Run is bound, so the fixed label stays put while the id text updates.
        instanceIdRun.Bind(Run.TextProperty, new Binding("ProviderInstanceId"));
        title.Inlines.Add(instanceIdRun);
        details.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 11
        };
        subtitle.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
        subtitle.Inlines!.Add(new Run { Text = "Provisioning since " });
        subtitle.Inlines.Add(" ");
        var createdAtRun = new Run();
        // The time shows as 24-hour hours and minutes, e.g. 14:05, and the date is dropped.
        createdAtRun.Bind(Run.TextProperty, new Binding("CreatedAt") { StringFormat = "{0:HH:mm}" });
        subtitle.Inlines.Add(createdAtRun);
        details.Children.Add(subtitle);

        var statusBadge = new Border
        {
            Background = accentBrush,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusBadge, 2);
        grid.Children.Add(statusBadge);

        var statusText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.SemiBold
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
        statusBadge.Child = statusText;

        return card;
    }
}
