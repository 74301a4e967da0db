/*
 * Builds, in code, one card for a pricing option: a rounded Border whose child Grid stacks a
 * full-size edit button, a pulsing accent overlay, a header with the name and a remove button, a
 * body of price and rate-limit chips, and a proposed-state overlay with an add-tier button on top.
 * Bindings read the card's own data context and the data context of the nearest ancestor
 * ItemsControl or UserControl. The order in which children are added to the Grid sets their draw
 * order and click order, and layers above the edit button turn hit testing off so clicks reach it.
 * Two helpers build the transparent brush and the "ghost" styles that keep the edit and add-tier
 * buttons from being painted.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CaldaDex.Views;

public partial class ServiceConfigurationView : UserControl
{
    private partial class PricingOptionCardTemplates
    {
        /// <summary>
        /// Returns the card's root Border; every other element is reached only through its Child
        /// chain. Width, visibility and the active look come from the item's CardWidth,
        /// IsCardVisible and ShowAnimatedOverlay properties.
        /// </summary>
        public static object BuildPricingOptionCard(IServiceProvider serviceProvider)
        {
            // The right margin of 24 spaces cards apart when they sit side by side, and MinWidth
            // 120 keeps a card readable when CardWidth is smaller.
            var card = new Border
            {
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 24, 0),
                BorderThickness = new Thickness(1),
                MinWidth = 120,
                VerticalAlignment = VerticalAlignment.Top
            };
            card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
            // At style priority, so the active style's accent border below can replace it.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("CardBorderBrush"), BindingPriority.Style);
            card.Bind(Layoutable.WidthProperty, new Binding("CardWidth"));
            // ShowAnimatedOverlay is copied into Tag so the two styles below can pick the active
            // or inactive look by matching Tag.
            card.Bind(Control.TagProperty, new Binding("ShowAnimatedOverlay"));
            card.Bind(Visual.IsVisibleProperty, new Binding("IsCardVisible"));

            // Duration is 12,000,000 ticks, which is 1.2 seconds; Alternate with infinite
            // iterations runs 0 to 1 and back, so one full glow cycle takes 2.4 seconds.
            var activeStyle = new Style(x => x.OfType<Border>().PropertyEquals(Control.TagProperty, "True"));
            activeStyle.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromTicks(12000000),
                IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate,
                Easing = new SineEaseInOut(),
                Children =
                {
                    new KeyFrame
                    {
                        // The sine easing moves opacity from 0.6 to 1.0 while the shadow grows
                        // from blur 6 and offset 2 to blur 24 and offset 12.
                        Cue = new Cue(0d),
                        Setters =
                        {
                            new Setter(Visual.OpacityProperty, 0.6),
                            new Setter(Visual.EffectProperty, new DropShadowEffect
                            {
                                Color = Color.FromUInt32(0xFF000000),
                                BlurRadius = 6,
                                OffsetX = 0,
                                OffsetY = 2,
                                Opacity = 0.2
                            })
                        }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1d),
                        Setters =
                        {
                            new Setter(Visual.OpacityProperty, 1.0),
                            new Setter(Visual.EffectProperty, new DropShadowEffect
                            {
                                Color = Color.FromUInt32(0xFF000000),
                                BlurRadius = 24,
                                OffsetX = 0,
                                OffsetY = 12,
                                Opacity = 0.6
                            })
                        }
                    }
                }
            });
            // These setters replace the style-priority CardBorderBrush binding with the accent
            // brush and give the card a fixed shadow alongside the animated one.
            activeStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")));
            activeStyle.Setters.Add(new Setter(Visual.EffectProperty, new DropShadowEffect
            {
                Color = Color.FromUInt32(0xFF000000),
                BlurRadius = 12,
                OffsetX = 0,
                OffsetY = 4,
                Opacity = 0.25
            }));
            activeStyle.Setters.Add(new Setter(Visual.RenderTransformProperty, new TranslateTransform { Y = 0 }));
            card.Styles.Add(activeStyle);

            // Restores the plain border and drops any shadow when the item is not active, so no
            // glow remains once ShowAnimatedOverlay turns false.
            var inactiveStyle = new Style(x => x.OfType<Border>().PropertyEquals(Control.TagProperty, "False"));
            inactiveStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush")));
            inactiveStyle.Setters.Add(new Setter(Visual.EffectProperty, null));
            inactiveStyle.Setters.Add(new Setter(Visual.RenderTransformProperty, new TranslateTransform { Y = 0 }));
            card.Styles.Add(inactiveStyle);

            // Two Auto rows: row 0 holds the header and row 1 the body, while layers with a row
            // span of 2 cover the whole card.
            var layout = new Grid
            {
                VerticalAlignment = VerticalAlignment.Top,
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            card.Child = layout;

            // Added first, so it lies under every other layer; the layers above turn hit testing
            // off, which lets a click anywhere on the card open the edit dialog.
            var editButton = new Button
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                Background = Transparent(),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(18),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetRowSpan(editButton, 2);
            editButton.Classes.Add("ghost");
            // The command comes from the enclosing UserControl's data context, and the empty
            // Binding passes the card's own item as the parameter, so the dialog knows which
            // option to edit.
            editButton.Bind(Button.CommandProperty, new Binding("$parent[UserControl].DataContext.ShowPricingOptionEditDialogCommand") { TypeResolver = (_, _) => typeof(UserControl) });
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            // The "!" negates LockedForEditing, so the button vanishes and clicks do nothing while
            // the list is locked. The nearest ItemsControl ancestor is the one hosting the cards,
            // because the card is not inside the rateLimits ItemsControl further down.
            editButton.Bind(Visual.IsVisibleProperty, new Binding("!$parent[ItemsControl].DataContext.LockedForEditing") { TypeResolver = (_, _) => typeof(ItemsControl) });
            // Three styles cover the normal, hover and pressed states so the button stays
            // transparent in each of them.
            editButton.Styles.Add(TransparentStyle(x => x.OfType<Button>().Class("ghost")));
            editButton.Styles.Add(TransparentStyle(x => x.OfType<Button>().Class("ghost").Class(":pointerover")));
            editButton.Styles.Add(TransparentStyle(x => x.OfType<Button>().Class("ghost").Class(":pressed")));
            layout.Children.Add(editButton);

            // Hit testing is off so this tint never blocks the edit button underneath.
            var animatedOverlay = new Border
            {
                Opacity = 0.05,
                CornerRadius = new CornerRadius(18),
                IsHitTestVisible = false
            };
            Grid.SetRowSpan(animatedOverlay, 2);
            animatedOverlay.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
            animatedOverlay.Bind(Visual.IsVisibleProperty, new Binding("ShowAnimatedOverlay"));
            // The pulse runs only while the overlay is visible. The 30,000,000 ticks are 3 seconds
            // per direction, with linear opacity between 0.03 and 0.08.
            var pulseStyle = new Style(x => x.OfType<Border>().PropertyEquals(Visual.IsVisibleProperty, true));
            pulseStyle.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromTicks(30000000),
                IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate,
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0d),
                        Setters = { new Setter(Visual.OpacityProperty, 0.03) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1d),
                        Setters = { new Setter(Visual.OpacityProperty, 0.08) }
                    }
                }
            });
            animatedOverlay.Styles.Add(pulseStyle);
            layout.Children.Add(animatedOverlay);

            var header = new Border
            {
                CornerRadius = new CornerRadius(18, 18, 0, 0),
                Padding = new Thickness(16, 10, 16, 10)
            };
            Grid.SetRow(header, 0);
            // The header fill sits on its own layer with hit testing off, so clicks on the header
            // padding fall through to the edit button while the remove button still takes clicks.
            var headerBackground = new Border
            {
                CornerRadius = new CornerRadius(18, 18, 0, 0),
                IsHitTestVisible = false
            };
            Grid.SetRow(headerBackground, 0);
            headerBackground.Bind(Border.BackgroundProperty, new DynamicResourceExtension("NeutralBackgroundBrush"));

            // The star column gives the title all spare width and the Auto column fits the
            // 24-pixel remove button at the right edge.
            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*, Auto")
            };
            header.Child = headerGrid;

            // Hit testing is off so a click on the title goes through to the edit button.
            var titlePanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };
            Grid.SetColumn(titlePanel, 0);
            var title = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
            titlePanel.Children.Add(title);
            headerGrid.Children.Add(titlePanel);

            var removeButton = new Button
            {
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(removeButton, 1);
            removeButton.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
            removeButton.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            // BoolConverters.And shows the button only when the list is not locked and the item is
            // not proposed; if either input is false the button hides.
            removeButton.Bind(Visual.IsVisibleProperty, new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("!$parent[ItemsControl].DataContext.LockedForEditing") { TypeResolver = (_, _) => typeof(ItemsControl) },
                    new Binding("!IsProposed")
                }
            });
            var removeGlyph = new TextBlock
            {
                Text = "✕",
                FontSize = 14,
                FontWeight = FontWeight.Bold
            };
            removeGlyph.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
            removeButton.Content = removeGlyph;
            headerGrid.Children.Add(removeButton);
            // Added before the header so the fill draws behind the title and remove button.
            layout.Children.Add(headerBackground);
            layout.Children.Add(header);

            // The whole body ignores clicks, so the chips read as content and clicks fall through
            // to the edit button.
            var body = new StackPanel
            {
                Margin = new Thickness(15, 12, 15, 12),
                Spacing = 8,
                IsHitTestVisible = false
            };
            Grid.SetRow(body, 1);

            var chips = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            body.Children.Add(chips);

            // The right and bottom margins space the chips when the WrapPanel moves them onto a
            // new line.
            var priceChip = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 6, 4)
            };
            priceChip.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WarningBackgroundBrush"));
            var priceText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Normal
            };
            priceText.Bind(TextBlock.TextProperty, new Binding("PriceSummary"));
            priceText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
            priceChip.Child = priceText;
            chips.Children.Add(priceChip);

            // Each rate-limit strategy is a chip in the view's wrapping panel.
            var rateLimits = new ItemsControl
            {
                ItemsPanel = WrapItemsPanel,
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => CreateTagChip())
            };
            rateLimits.Bind(ItemsControl.ItemsSourceProperty, new Binding("RateLimitStrategies"));
            chips.Children.Add(rateLimits);
            layout.Children.Add(body);

            // At 0.8 opacity it fades the card's content while ShowProposedOverlay is true, and
            // with hit testing off it blocks no clicks.
            var proposedOverlay = new Border
            {
                Opacity = 0.8,
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false
            };
            Grid.SetRowSpan(proposedOverlay, 2);
            proposedOverlay.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
            proposedOverlay.Bind(Visual.IsVisibleProperty, new Binding("ShowProposedOverlay"));
            proposedOverlay.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush"));
            layout.Children.Add(proposedOverlay);

            // Added last, so it is drawn on top and takes clicks before the edit button; it shows
            // only with the proposed overlay, and clicking it asks the list's data context to open
            // the add-tier dialog.
            var addTierButton = new Button
            {
                CornerRadius = new CornerRadius(18),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetRowSpan(addTierButton, 2);
            addTierButton.Classes.Add("ghost");
            addTierButton.Bind(Button.CommandProperty, new Binding("$parent[ItemsControl].DataContext.ShowAddNewPricingTierDialogCommand") { TypeResolver = (_, _) => typeof(ItemsControl) });
            addTierButton.Bind(Visual.IsVisibleProperty, new Binding("ShowProposedOverlay"));
            var addTierStyle = TransparentStyle(x => x.OfType<Button>().Class("ghost"));
            // The ghost style is extended with zero border thickness, so no border outline shows
            // over the proposed overlay.
            addTierStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            addTierButton.Styles.Add(addTierStyle);
            layout.Children.Add(addTierButton);

            return card;
        }

        /// <summary>
        /// An ARGB value with alpha zero, so the brush paints nothing; each call returns a new
        /// brush.
        /// </summary>
        private static IBrush Transparent()
        {
            return new ImmutableSolidColorBrush(0x00FFFFFF);
        }

        /// <summary>
        /// Sets background, border and foreground to the transparent brush for whatever the
        /// selector matches; callers pass selectors for the "ghost" class and its :pointerover and
        /// :pressed states.
        /// </summary>
        private static Style TransparentStyle(Func<Selector?, Selector> selector)
        {
            var style = new Style(selector);
            style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Transparent()));
            style.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Transparent()));
            style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Transparent()));
            return style;
        }
    }
}
