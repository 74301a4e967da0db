/*
 * Builds, in code, the two Avalonia controls for pricing option cards: a rounded chip showing
 * bound text, and a horizontal wrap panel that lays such chips out in rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;
#nullable enable
namespace CaldaDex.Views;

public partial class ServicesView : UserControl
{
    private partial class PricingOptionCardTemplates
    {
        public static object? BuildStrategyChip(IServiceProvider serviceProvider)
        {
            var border = new Border();
            // The background follows the InfoBackgroundBrush resource, so a change to that
            // resource repaints the chip.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("InfoBackgroundBrush"));
            border.CornerRadius = new CornerRadius(16, 16, 16, 16);
            border.Padding = new Thickness(12, 8, 12, 8);
            border.Margin = new Thickness(0, 0, 6, 4);

            var textBlock = new TextBlock();
            border.Child = textBlock;
            // DisplayText resolves against the chip's inherited DataContext.
            textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
            textBlock.FontSize = 11;
            textBlock.FontWeight = FontWeight.Normal;

            return border;
        }

        public static object? BuildWrapPanel(IServiceProvider serviceProvider)
        {
            var wrapPanel = new WrapPanel();
            // Chips run left to right and wrap to new rows, spaced by each chip's right and bottom
            // margins.
            wrapPanel.Orientation = Orientation.Horizontal;
            return wrapPanel;
        }
    }
}
