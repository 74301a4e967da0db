/*
 * Builds in code the visual tree for one expandable service card. The header row shows an icon,
 * the name, description and tags, and a price. The body starts collapsed and holds an optional
 * quote-expiry banner and a list of pricing options. Every text binding names a property but gives
 * no Source, so it resolves against whatever DataContext the card inherits where it is placed.
 * Brushes and padding come through BindResource as dynamic resources, so they follow resource
 * changes. The icon font is looked up once, when the card is built, by SetIconFont.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CaldaDex.ViewModels.Import;

namespace CaldaDex.Views
{
    public partial class ServicesView : UserControl
    {
        /// <summary>
        /// The tree nests as Border, then Expander, then header and body. Each call creates fresh
        /// controls, so every card gets its own tree.
        /// </summary>
        private Control BuildServiceCard()
        {
            // Header: icon, service details and price
            var categoryIcon = new TextBlock
            {
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            categoryIcon.Bind(TextBlock.TextProperty, new Binding("CategoryIcon"));
            // The font is only set if the lookup succeeds; otherwise the icon renders in the
            // inherited font.
            SetIconFont(categoryIcon);

            var iconBorder = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 15, 0),
                Child = categoryIcon
            };
            // Background and border colour are dynamic resources, so switching the brush resource
            // recolours existing cards without rebuilding them.
            BindResource(iconBorder, Border.BackgroundProperty, "CardBackgroundBrush");
            BindResource(iconBorder, Border.BorderBrushProperty, "BorderBrush");
            // Column 0 is Auto, so the icon box takes its natural width, including its 15-unit
            // right margin.
            Grid.SetColumn(iconBorder, 0);

            var nameText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            BindResource(nameText, TextBlock.ForegroundProperty, "PrimaryTextBrush");

            var descriptionText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            BindResource(descriptionText, TextBlock.ForegroundProperty, "TertiaryTextBrush");

            var categoryText = new TextBlock { FontSize = 10 };
            categoryText.Bind(TextBlock.TextProperty, new Binding("CategoryDisplay"));
            BindResource(categoryText, TextBlock.ForegroundProperty, "SecondaryTextBrush");

            var categoryBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 2, 4, 2),
                Child = categoryText
            };
            BindResource(categoryBadge, Border.BackgroundProperty, "HeaderBackgroundBrush");

            var ratingText = new TextBlock { FontSize = 10 };
            ratingText.Bind(TextBlock.TextProperty, new Binding("RatingDisplay"));
            BindResource(ratingText, TextBlock.ForegroundProperty, "WarningBrush");

            var providerText = new TextBlock { FontSize = 10 };
            providerText.Bind(TextBlock.TextProperty, new Binding("Provider"));
            BindResource(providerText, TextBlock.ForegroundProperty, "LocationBrush");

            var tagsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 5, 0, 0)
            };
            tagsPanel.Children.Add(categoryBadge);
            tagsPanel.Children.Add(ratingText);
            tagsPanel.Children.Add(providerText);

            var detailsPanel = new StackPanel();
            // Column 1 is the star column, so the details stack absorbs all width the icon and
            // price leave over.
            Grid.SetColumn(detailsPanel, 1);
            detailsPanel.Children.Add(nameText);
            detailsPanel.Children.Add(descriptionText);
            detailsPanel.Children.Add(tagsPanel);

            var pricingText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(20, 0, 20, 0)
            };
            // Column 2 is Auto, which keeps the price pinned to the right edge however long the
            // description is.
            Grid.SetColumn(pricingText, 2);
            pricingText.Bind(TextBlock.TextProperty, new Binding("PricingDisplay"));
            BindResource(pricingText, TextBlock.ForegroundProperty, "SecondaryTextBrush");

            // With a card 800 wide, an icon column of 50 and a price column of 120, the details
            // column gets 800 - 50 - 120 = 630, and the description wraps within that.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            headerGrid.Children.Add(iconBorder);
            headerGrid.Children.Add(detailsPanel);
            headerGrid.Children.Add(pricingText);

            var headerBorder = new Border { Child = headerGrid };
            // Decorator.PaddingProperty is the padding property Border inherits, so the padding
            // amount is also theme-driven.
            BindResource(headerBorder, Decorator.PaddingProperty, "LargePadding");

            // Content: quote expiration and pricing options
            var clockIcon = new TextBlock
            {
                Text = "\uF017",
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            SetIconFont(clockIcon);
            BindResource(clockIcon, TextBlock.ForegroundProperty, "WarningBrush");

            var expirationText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // StringFormat wraps the bound value. A value of "5 minutes" displays as "Quote
            // expires in 5 minutes".
            expirationText.Bind(TextBlock.TextProperty, new Binding("ExpirationTimeRemaining")
            {
                StringFormat = "Quote expires in {0}"
            });
            BindResource(expirationText, TextBlock.ForegroundProperty, "WarningBrush");

            var expirationPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            expirationPanel.Children.Add(clockIcon);
            expirationPanel.Children.Add(expirationText);

            var expirationBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 15),
                Child = expirationPanel
            };
            BindResource(expirationBorder, Border.BackgroundProperty, "WarningBackgroundBrush");
            // The banner's visibility tracks the same property as its text. A null or empty value
            // hides the whole banner rather than showing "Quote expires in " with nothing after
            // it.
            expirationBorder.Bind(Visual.IsVisibleProperty, new Binding("ExpirationTimeRemaining")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            var pricingTitle = new TextBlock
            {
                Text = "Available Pricing Options:",
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 12)
            };
            BindResource(pricingTitle, TextBlock.ForegroundProperty, "PrimaryTextBrush");

            var pricingOptions = new ItemsControl
            {
                ItemsPanel = CreateWrapItemsPanelTemplate(),
                ItemTemplate = new FuncDataTemplate<ImportPricingOptionViewModel>((option, _) => (Control)PricingOptionCardTemplates.BuildPricingOptionCard(null!))
            };
            // Each element of PricingOptions is rendered through ItemTemplate. A
            // FuncDataTemplate<ImportPricingOptionViewModel> only matches items of that type.
            pricingOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("PricingOptions"));

            var pricingPanel = new StackPanel();
            pricingPanel.Children.Add(expirationBorder);
            pricingPanel.Children.Add(pricingTitle);
            pricingPanel.Children.Add(pricingOptions);

            var contentPanel = new StackPanel { Margin = new Thickness(20, 10, 20, 20) };
            contentPanel.Children.Add(pricingPanel);

            // The body stays hidden until the user expands the card; the header border serves as
            // the Expander's clickable header.
            var expander = new Expander
            {
                IsExpanded = false,
                Margin = new Thickness(0, 0, 0, 10),
                Header = headerBorder,
                Content = contentPanel
            };
            // The style class lets stylesheet selectors such as Expander.card-expander restyle
            // these cards.
            expander.Classes.Add("card-expander");

            return new Border { Child = expander };
        }

        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            // The DynamicResourceExtension resolves the key from the target's place in the tree.
            // It re-resolves when the resource changes, so a missing key leaves the property unset
            // instead of failing.
            target.Bind(property, new DynamicResourceExtension(resourceKey));
        }

        private void SetIconFont(TextBlock textBlock)
        {
            // FindResource searches from this view up through its ancestors and then the
            // application resources. Values that are not a FontFamily are ignored by the type
            // check.
            if (this.FindResource("IconFontFamily") is FontFamily fontFamily)
            {
                textBlock.FontFamily = fontFamily;
            }
        }
    }
}
