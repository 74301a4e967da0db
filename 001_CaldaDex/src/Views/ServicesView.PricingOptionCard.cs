/*
 * Builds in code the controls that ServicesView's pricing option templates need: a horizontal wrap
 * panel to lay items out, one card per item, and a wrap panel for each card's strategy chips. The
 * card is a Border around a three-row grid holding the header, body and footer. Its text, width
 * and items are bound to properties of whatever item it is given as DataContext (Name,
 * PriceSummary, RateLimitStrategies, CardWidth). Most brushes come from theme resources through
 * resource observables, and the purchase button reaches the page view model through a parent
 * binding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CaldaDex.Views;

public partial class ServicesView : UserControl
{
    private partial class PricingOptionCardTemplates
    {
        /// <summary>
        /// Items panel factory that returns a new horizontal WrapPanel on every call, because a
        /// panel can have only one parent and each items control needs its own.
        /// </summary>
        public static object BuildTemplatedWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Setting the orientation at Template priority, as a template would, means a value set
            // locally on the panel still wins over it.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Builds one pricing option card: header row 0 with the name, body row 1 with price and
        /// strategies, footer row 2 with the purchase button.
        /// </summary>
        public static object BuildPricingOptionCard(IServiceProvider serviceProvider)
        {
            // The right and bottom margins of 24 and 12 space the cards apart inside the wrap
            // panel. Zero padding lets the header's background reach the card's edges.
            var card = new Border
            {
                CornerRadius = new CornerRadius(18, 18, 18, 18),
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 24, 12),
                BorderThickness = new Thickness(1, 1, 1, 1),
                MinWidth = 120,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Brushes are bound to resource observables rather than set once, so they update when
            // the theme's resources change.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("CardBackgroundBrush"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("CardBorderBrush"));
            // Width follows CardWidth on the item, but MinWidth 120 still applies if the bound
            // width is smaller.
            card.Bind(Layoutable.WidthProperty, new Binding("CardWidth"));

            // Three Auto rows size to the header, body and footer, so the card's height follows
            // its content. Top alignment keeps shorter cards from stretching to the tallest card
            // in the same line.
            var grid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Top,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            card.Child = grid;

            // Header with the service name
            var header = new Border
            {
                CornerRadius = new CornerRadius(18, 18, 0, 0),
                Padding = new Thickness(16, 10, 16, 10)
            };
            Grid.SetRow(header, 0);
            // The header's top corners match the card's radius of 18 and its bottom corners are
            // square, so its background fills the top of the card without spilling past the
            // rounded border.
            header.Bind(Border.BackgroundProperty, header.GetResourceObservable("NeutralBackgroundBrush"));
            grid.Children.Add(header);

            var headerPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            header.Child = headerPanel;

            var nameText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("PrimaryTextBrush"));
            headerPanel.Children.Add(nameText);

            // Body with price summary and rate limit strategies
            var body = new StackPanel
            {
                Margin = new Thickness(15, 12, 15, 12),
                Spacing = 8
            };
            Grid.SetRow(body, 1);
            grid.Children.Add(body);

            // The price pill and the strategy list share one horizontal wrap panel, so strategies
            // follow the price on the same line and wrap below it when the width runs out.
            var wrapPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            body.Children.Add(wrapPanel);

            // A right margin of 6 separates the pill from the strategies, and a bottom margin of 4
            // spaces wrapped lines.
            var priceBorder = new Border
            {
                CornerRadius = new CornerRadius(16, 16, 16, 16),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 6, 4)
            };
            priceBorder.Bind(Border.BackgroundProperty, priceBorder.GetResourceObservable("WarningBackgroundBrush"));
            wrapPanel.Children.Add(priceBorder);

            var priceText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Normal
            };
            priceText.Bind(TextBlock.TextProperty, new Binding("PriceSummary"));
            priceText.Bind(TextBlock.ForegroundProperty, priceText.GetResourceObservable("PrimaryTextBrush"));
            priceBorder.Child = priceText;

            // The item template ignores its arguments; each chip gets its strategy through the
            // DataContext of the container that hosts it.
            var strategies = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildStrategiesPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildStrategyChip(serviceProvider))
            };
            strategies.Bind(ItemsControl.ItemsSourceProperty, new Binding("RateLimitStrategies"));
            wrapPanel.Children.Add(strategies);

            // Footer with the purchase button
            var footer = new Border
            {
                Margin = new Thickness(15, 0, 15, 15)
            };
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            // A fixed brush rather than a theme resource, so the button's background is the same
            // in every theme.
            var purchaseButton = new Button
            {
                Background = new ImmutableSolidColorBrush(0xFF38A169),
                BorderThickness = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(12, 12, 12, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Neither TextBlock inside the button sets a foreground, so both inherit this one.
            purchaseButton.Bind(TemplatedControl.ForegroundProperty, purchaseButton.GetResourceObservable("CardBackgroundBrush"));
            // The binding walks up to the nearest UserControl ancestor and uses its DataContext,
            // because this card's own DataContext is the single service item, not the page view
            // model that owns PurchasePricingOptionCommand. Built in code, the binding has no XAML
            // namespaces, so it is told what "UserControl" is.
            purchaseButton.Bind(Button.CommandProperty, new Binding("$parent[UserControl].DataContext.PurchasePricingOptionCommand") { TypeResolver = (_, _) => typeof(UserControl) });
            // An empty Binding passes the card's own DataContext item as the command parameter,
            // which tells the command which option was chosen.
            purchaseButton.Bind(Button.CommandParameterProperty, new Binding());
            footer.Child = purchaseButton;

            // The button stretches across the footer while this content stays centered within it.
            var buttonContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            purchaseButton.Content = buttonContent;

            // The character only shows as the intended icon in the font bound from IconFontFamily
            // below.
            var iconText = new TextBlock
            {
                Text = "\uF07A",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconText.Bind(TextBlock.FontFamilyProperty, iconText.GetResourceObservable("IconFontFamily"));
            buttonContent.Children.Add(iconText);

            var purchaseText = new TextBlock
            {
                Text = "Purchase",
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            buttonContent.Children.Add(purchaseText);

            // Returned as object, like the other builders, so the caller casts it to the control
            // type it needs.
            return card;
        }

        /// <summary>
        /// Same construction as BuildTemplatedWrapPanel; used through the FuncTemplate above as the
        /// ItemsPanel of each card's strategy list.
        /// </summary>
        public static object BuildStrategiesPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
