/*
 * Builds the visual row for one wallet transaction in code instead of markup. Text, badge
 * background and amount color come from bindings on the row's data context, while border, padding
 * and most text brushes follow dynamic theme resources. The row is a bottom-bordered Border around
 * a four-column grid holding an icon badge, a stack of description, details and time, a
 * right-aligned amount and status, and an explorer button. That button's command comes from the
 * enclosing UserControl's data context and receives the row's own item as its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CaldaDex.Views;

public partial class WalletView : UserControl
{
    /// <summary>
    /// Builds the row shown for a single transaction in the wallet history.
    /// </summary>
    private Control BuildTransactionRow()
    {
        // Only the bottom edge has thickness, so stacked rows are split by a single separator
        // line.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // Dynamic resource bindings re-resolve when the resource changes, so brush and padding
        // follow theme switches.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"));
        row.Bind(Decorator.PaddingProperty, new DynamicResourceExtension("LargePadding"));

        // The badge, amount and button columns size to their content, and the info column takes
        // all remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };
        row.Child = grid;

        // Icon badge
        var iconText = new TextBlock
        {
            FontSize = 18,
            Foreground = new ImmutableSolidColorBrush(0xFF2D3748),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconText.Bind(TextBlock.TextProperty, new Binding("Icon"));

        // A corner radius of 20 on a 40 by 40 border makes the badge a circle.
        var iconBadge = new Border
        {
            CornerRadius = new CornerRadius(20),
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 15, 0),
            Child = iconText
        };
        iconBadge.Bind(Border.BackgroundProperty, new Binding("BackgroundColor"));
        Grid.SetColumn(iconBadge, 0);
        grid.Children.Add(iconBadge);

        // Description, details and time
        var infoPanel = new StackPanel();
        Grid.SetColumn(infoPanel, 1);
        grid.Children.Add(infoPanel);

        var descriptionText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
        infoPanel.Children.Add(descriptionText);

        var detailsText = new TextBlock
        {
            FontSize = 12
        };
        detailsText.Bind(TextBlock.TextProperty, new Binding("Details"));
        detailsText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
        infoPanel.Children.Add(detailsText);

        var timeText = new TextBlock
        {
            FontSize = 11
        };
        timeText.Bind(TextBlock.TextProperty, new Binding("TimeDisplay"));
        timeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
        infoPanel.Children.Add(timeText);

        // Amount and status
        var amountPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(15, 0, 15, 0)
        };
        Grid.SetColumn(amountPanel, 2);
        grid.Children.Add(amountPanel);

        var amountText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        amountText.Bind(TextBlock.TextProperty, new Binding("AmountDisplay"));
        // Unlike the other text, the amount color comes from the item, so it can differ per
        // transaction.
        amountText.Bind(TextBlock.ForegroundProperty, new Binding("AmountColor"));
        amountPanel.Children.Add(amountText);

        var statusText = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusDisplay"));
        // Status text uses the success brush whatever StatusDisplay holds.
        statusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessBrush"));
        amountPanel.Children.Add(statusText);

        // Explorer button
        var explorerIcon = new TextBlock
        {
            Text = "\uF35D",
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The icon font is looked up once at build time, not bound; if it is missing or not a
        // FontFamily, the glyph keeps the default font.
        if (this.TryFindResource("IconFontFamily", out var iconFont) && iconFont is FontFamily iconFontFamily)
        {
            explorerIcon.FontFamily = iconFontFamily;
        }
        explorerIcon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ActionIconBrush"));

        var explorerButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Width = 30,
            Height = 30,
            Content = explorerIcon
        };
        ToolTip.SetTip(explorerButton, "View on Explorer");
        // The row's DataContext is the transaction item, so the command is read from the
        // DataContext of the nearest ancestor UserControl.
        explorerButton.Bind(Button.CommandProperty, new Binding("DataContext.ViewTransactionDetailsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty Binding targets the DataContext itself, passing the transaction item as the
        // command parameter.
        explorerButton.Bind(Button.CommandParameterProperty, new Binding());
        Grid.SetColumn(explorerButton, 3);
        grid.Children.Add(explorerButton);

        // None of the bindings resolve until the returned row gets a DataContext from whatever
        // hosts it.
        return row;
    }
}
