/*
 * Builds in code, rather than markup, the card that shows one subscription: a fixed-width rounded
 * box with a header of service name, pricing tier, server URL and route, and a body with an expiry
 * notice, a wrapping list of rate limiters, a use/renew button and an access-details button. Every
 * text, command and visibility setting is a binding by property name against the DataContext the
 * card inherits, so the method pushes no data itself. Colours come from dynamic resources so they
 * follow theme changes. The rate limiter list takes its panel and item templates from two helper
 * methods of the same class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Services;
using CaldaDex.ViewModels;
using Avalonia.Threading;
using System.Net.WebSockets;

namespace CaldaDex.Views
{
    public partial class ServicesView : UserControl
    {
        /// <summary>
        /// Each call builds a new control tree and keeps no reference to it, so cards are never
        /// shared, and all later updates arrive only through bindings and resource changes.
        /// </summary>
        private Control BuildSubscriptionCard()
        {
            // The `as` cast gives null for a missing key or a non-FontFamily value, and the
            // fallback keeps every icon TextBlock's family non-null. This lookup runs once at
            // build time, so unlike the dynamic brushes it does not follow later resource changes.
            var iconFont = this.FindResource("IconFontFamily") as FontFamily ?? FontFamily.Default;

            // Padding is zero so the header's own background can fill out to the card's border;
            // the header and body supply their own padding instead.
            var card = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 24, 12),
                BorderThickness = new Thickness(1),
                Width = 250,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Dynamic resource bindings re-resolve when the resource changes, which a one-time
            // lookup like the font above does not do.
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
            card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush"));

            var layout = new Grid();
            // Two Auto rows put the header in row 0 and the body in row 1, so the card's height is
            // the sum of their content heights.
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            card.Child = layout;

            // Header
            var header = new Border
            {
                CornerRadius = new CornerRadius(18, 18, 0, 0),
                Padding = new Thickness(16, 10, 16, 10)
            };
            // The header's top corners use the card's radius of 18 and its bottom corners are
            // square, so its fill follows the card outline and meets the body flat.
            Grid.SetRow(header, 0);
            header.Bind(Border.BackgroundProperty, new DynamicResourceExtension("NeutralBackgroundBrush"));
            layout.Children.Add(header);

            var headerStack = new StackPanel();
            header.Child = headerStack;

            var serviceName = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap
            };
            // Binding paths are relative to the card's DataContext, which is expected to expose
            // ServiceName and the other properties bound below.
            serviceName.Bind(TextBlock.TextProperty, new Binding("ServiceName"));
            serviceName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
            headerStack.Children.Add(serviceName);

            var pricingTier = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            pricingTier.Bind(TextBlock.TextProperty, new Binding("PricingTier"));
            pricingTier.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
            headerStack.Children.Add(pricingTier);

            var serverUrl = new TextBlock
            {
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The URL is trimmed with an ellipsis rather than wrapped, so a long address stays on
            // one line inside the 250-wide card.
            serverUrl.Bind(TextBlock.TextProperty, new Binding("ServerUrl"));
            serverUrl.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
            headerStack.Children.Add(serverUrl);

            var routeId = new TextBlock
            {
                FontSize = 10,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // StringFormat adds the label around the bound value; a RouteId of 7 shows as "Route:
            // 7".
            routeId.Bind(TextBlock.TextProperty, new Binding("RouteId") { StringFormat = "Route: {0}" });
            routeId.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
            headerStack.Children.Add(routeId);

            // Body
            var body = new Border
            {
                Padding = new Thickness(16, 12, 16, 12)
            };
            Grid.SetRow(body, 1);
            layout.Children.Add(body);

            var bodyStack = new StackPanel { Spacing = 12 };
            body.Child = bodyStack;

            // Expiry notice
            var expiryBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8, 12, 8)
            };
            // The expiry notice has no visibility binding, so it appears on every card in warning
            // colours, expired or not.
            expiryBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WarningBackgroundBrush"));
            bodyStack.Children.Add(expiryBorder);

            var expiryStack = new StackPanel { Spacing = 4 };
            expiryBorder.Child = expiryStack;

            var expiresInRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            expiryStack.Children.Add(expiresInRow);

            // The glyph renders only through iconFont; with the FontFamily.Default fallback it may
            // show as a plain character.
            var clockIcon = new TextBlock
            {
                Text = "\uF017",
                FontFamily = iconFont,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            clockIcon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningBrush"));
            expiresInRow.Children.Add(clockIcon);

            var expiresIn = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center
            };
            expiresIn.Bind(TextBlock.TextProperty, new Binding("ExpiresInText") { StringFormat = "Expires in: {0}" });
            expiresIn.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningBrush"));
            expiresInRow.Children.Add(expiresIn);

            // The left margin of 22 matches the clock icon's font size of 14 plus the row spacing
            // of 8, which lines this text up under the "Expires in" text.
            var expiresAt = new TextBlock
            {
                FontSize = 10,
                Opacity = 0.8,
                Margin = new Thickness(22, 0, 0, 0)
            };
            expiresAt.Bind(TextBlock.TextProperty, new Binding("ExpiresAtText"));
            expiresAt.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningBrush"));
            expiryStack.Children.Add(expiresAt);

            // Rate limiters
            var rateLimiters = new ItemsControl
            {
                ItemsPanel = CreateWrapItemsPanelTemplate(),
                ItemTemplate = CreateDisplayTextItemTemplate()
            };
            // The wrap panel lets rate limiter entries flow onto new lines within the card width
            // instead of widening it.
            rateLimiters.Bind(ItemsControl.ItemsSourceProperty, new Binding("RateLimiters"));
            bodyStack.Children.Add(rateLimiters);

            // Use / renew button
            var useButton = new Button
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0, 10, 0, 10),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            useButton.Bind(Button.CommandProperty, new Binding("UseCommand"));
            // Tag carries IsExpired so the two local styles below can pick the fill. "False" gives
            // SuccessBrush and "True" gives AccentBrush. A value matching neither, such as before
            // a DataContext arrives, leaves the theme's default background.
            useButton.Bind(Control.TagProperty, new Binding("IsExpired"));
            // The card background brush is used as the text colour so the label contrasts with the
            // coloured button fill.
            useButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
            useButton.Styles.Add(new Style(x => x.OfType<Button>().PropertyEquals(Control.TagProperty, "False"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SuccessBrush"))
                }
            });
            useButton.Styles.Add(new Style(x => x.OfType<Button>().PropertyEquals(Control.TagProperty, "True"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentBrush"))
                }
            });
            bodyStack.Children.Add(useButton);

            var useContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            useButton.Content = useContent;

            var actionIcon = new TextBlock
            {
                FontFamily = iconFont,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The view model supplies both the glyph and the label, so the same button reads as
            // use or renew without any logic here.
            actionIcon.Bind(TextBlock.TextProperty, new Binding("ActionButtonIcon"));
            useContent.Children.Add(actionIcon);

            var actionText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            actionText.Bind(TextBlock.TextProperty, new Binding("ActionButtonText"));
            useContent.Children.Add(actionText);

            // Access details button
            var accessButton = new Button
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0, 8, 0, 8),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            accessButton.Bind(Button.CommandProperty, new Binding("ShowAccessDetailsCommand"));
            // When ShowAccessDetailsButton is false the button is hidden and takes no space in the
            // body stack.
            accessButton.Bind(Visual.IsVisibleProperty, new Binding("ShowAccessDetailsButton"));
            accessButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("NeutralBackgroundBrush"));
            accessButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
            bodyStack.Children.Add(accessButton);

            var accessContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            accessButton.Content = accessContent;

            // These TextBlocks set no Foreground, so they inherit the button's SecondaryTextBrush.
            accessContent.Children.Add(new TextBlock
            {
                Text = "\uF05A",
                FontFamily = iconFont,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            accessContent.Children.Add(new TextBlock
            {
                Text = "Access Details",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            return card;
        }
    }
}
