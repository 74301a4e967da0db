/*
 * Builds, entirely in code, the visual tree for one model card in the browser. The card is a
 * rounded, clickable Border holding a 150-unit preview area and a text body, with every
 * data-driven value bound by property name to whatever data context the card receives.
 * BuildModelCard walks the tree top-down through a shared context object: each element is created,
 * attached to its parent, pushed onto the context, configured, then popped and finished. Every
 * pointer press on the card is routed to ModelCard_PointerPressed on the root object, so the card
 * itself holds no selection logic. Theme colours come from resources looked up through the
 * context.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

#pragma warning disable

namespace CaldaDex.Views.ModelSource;

public partial class CivitaiModelBrowserControl : UserControl
{
    private partial class ModelCardTemplates
    {
        /// <summary>
        /// Returns the finished root Border typed as object, so callers cast it. The service
        /// provider is only passed to CreateContext, and every resource lookup and binding below
        /// goes through the context built from it. Each call builds a fresh, independent tree, so
        /// one call is made per card shown.
        /// </summary>
        public static object BuildModelCard(IServiceProvider serviceProvider)
        {
            // The context is shared state for the whole build: it holds the root object, the
            // intermediate root and the parent stack, and every ProvideValue call below receives
            // it. It has to exist before any element is created.
            var ctx = CreateContext(serviceProvider);
            // The outer Border is stored on the context as the intermediate root before any
            // children are added, so later lookups through ctx can see the tree's top element
            // while it is still being built.
            ctx.IntermediateRoot = new Border();
            // o is the same Border that the method returns at the end, after its EndInit call.
            var o = ctx.IntermediateRoot;
            {
                ((global::System.ComponentModel.ISupportInitialize)(o)).BeginInit();
                {
                    // The cast is an identity cast on an object that was just created as a Border;
                    // it only gives the block a typed name for setting properties.
                    Border b
                        = (Border)(o);
                    {
                        // Each PushParent in this method is matched by exactly one PopParent, and
                        // the pairs nest in the same order the elements nest. Because of this,
                        // every ProvideValue(ctx) call runs while its own element is on top of the
                        // stack. If a pop is removed or moved, later lookups run against the wrong
                        // parent.
                        ctx.PushParent(b);
                        // A dynamic resource is looked up by key when bound and looked up again
                        // when the resource changes, so the card background follows theme switches
                        // at run time. It does not stay fixed at the value present at build time.
                        b.Bind(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("CardBackgroundBrush").ProvideValue(ctx));
                        // The 8-unit radius on all four corners is matched by the 8,8,0,0 radius
                        // on the preview Border below, so the top edge of the preview lines up
                        // with the card's rounded top.
                        b.CornerRadius = new global::Avalonia.CornerRadius(8d, 8d, 8d, 8d);
                        // A fixed 200-unit width gives every card the same column width however
                        // long its name is. The name line further down is trimmed to fit within
                        // this width.
                        b.Width = 200d;
                        // Margin only on the right and bottom (12 each) spaces neighbouring cards
                        // apart. The left and top edges stay flush with the container.
                        b.Margin = new global::Avalonia.Thickness(0d, 0d, 12d, 12d);
                        // The hand cursor shows the whole card as clickable, matching the pointer
                        // handler attached to the same Border.
                        b.Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
                        // The handler is registered for both bubbling and direct routing, so a
                        // press on any inner text or icon bubbles up and still reaches the card.
                        // The last argument, handledEventsToo, is false, so presses that a child
                        // has already marked as handled do not reach ModelCard_PointerPressed.
                        b.AddHandler(
                            global::Avalonia.Input.InputElement.PointerPressedEvent,
                            ctx.RootObject.ModelCard_PointerPressed,
                            global::Avalonia.Interactivity.RoutingStrategies.Bubble | global::Avalonia.Interactivity.RoutingStrategies.Direct,
                            false);
                        // Clipping keeps the preview overlays and the long text from drawing
                        // outside the card's 200-unit bounds.
                        b.ClipToBounds = true;
                        {
                            // The vertical StackPanel is the card's single child and arranges
                            // exactly two sections in order: the fixed-height preview Border, then
                            // the text body.
                            var v = new global::Avalonia.Controls.StackPanel();
                            ((global::System.ComponentModel.ISupportInitialize)(v)).BeginInit();
                            // Every element is attached to its parent right after BeginInit and
                            // before its own properties are set. Its properties and bindings are
                            // therefore applied while it is already in the tree under its parent.
                            b.Child = v;
                            {
                                StackPanel s
                                    = (StackPanel)(v);
                                {
                                    // Pushing the StackPanel makes it the current parent for the
                                    // two section blocks that follow. It is popped only after both
                                    // have been built.
                                    ctx.PushParent(s);
                                    {
                                        // The preview section is a Border rather than a bare Panel
                                        // because it needs its own height, corner radius, clip and
                                        // background.
                                        global::Avalonia.Controls.Border i14 = new global::Avalonia.Controls.Border();
                                        ((global::System.ComponentModel.ISupportInitialize)(i14)).BeginInit();
                                        // Added first, so it sits at the top of the vertical
                                        // stack, above the text body.
                                        s.Children.Add(i14);
                                        {
                                            Border b0
                                                = (Border)(i14);
                                            {
                                                ctx.PushParent(b0);
                                                // The fixed 150-unit height keeps every preview area
                                                // the same size whatever it shows.
                                                b0.Height = 150d;
                                                // Rounding only the top two corners (8, 8, 0, 0)
                                                // fits the preview under the card's rounded top
                                                // while keeping a straight edge where it meets the
                                                // text body.
                                                b0.CornerRadius = new global::Avalonia.CornerRadius(8d, 8d, 0d, 0d);
                                                // Clipping here keeps the full-size overlay from
                                                // drawing outside the preview area.
                                                b0.ClipToBounds = true;
                                                // The preview background uses a different dynamic
                                                // resource key from the card itself, so the preview
                                                // area stands out from the body, and it still
                                                // follows theme changes.
                                                b0.Bind(global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppBackgroundBrush").ProvideValue(ctx));
                                                {
                                                    // A plain Panel places all its children in the same
                                                    // space, and later children draw on top of earlier
                                                    // ones. That add order sets the layering below:
                                                    // placeholder first, then the full-size overlay,
                                                    // then the badge on top.
                                                    var previewPanel = new global::Avalonia.Controls.Panel();
                                                    ((global::System.ComponentModel.ISupportInitialize)(previewPanel)).BeginInit();
                                                    // The Panel is the preview Border's only child, so
                                                    // all three layers share the 150-unit area.
                                                    b0.Child = previewPanel;
                                                    {
                                                        Panel p
                                                            = (Panel)(previewPanel);
                                                        {
                                                            // The Panel stays pushed while all three layers are
                                                            // built and is popped once after the badge block.
                                                            ctx.PushParent(p);
                                                            {
                                                                // The bottom layer is a small centred placeholder
                                                                // made of an icon glyph above a caption. It is
                                                                // always visible because it has no visibility
                                                                // binding.
                                                                global::Avalonia.Controls.StackPanel s0 = new global::Avalonia.Controls.StackPanel();
                                                                ((global::System.ComponentModel.ISupportInitialize)(s0)).BeginInit();
                                                                // Being the first child of the Panel, the
                                                                // placeholder is drawn underneath the overlay and
                                                                // badge added after it.
                                                                p.Children.Add(s0);
                                                                {
                                                                    StackPanel s1
                                                                        = (StackPanel)(s0);
                                                                    {
                                                                        // Pushed so the icon's static and dynamic resource
                                                                        // lookups, and the caption's binding, are made with
                                                                        // this StackPanel as their parent.
                                                                        ctx.PushParent(s1);
                                                                        // Centring on both axes places the placeholder in
                                                                        // the middle of the 150-unit preview however wide
                                                                        // the card is.
                                                                        s1.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
                                                                        s1.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                                                                        {
                                                                            // The first placeholder line is an icon glyph drawn
                                                                            // with the icon font, not ordinary text.
                                                                            global::Avalonia.Controls.TextBlock t5 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t5)).BeginInit();
                                                                            // Added before the caption, so the icon appears
                                                                            // above it in the vertical stack.
                                                                            s1.Children.Add(t5);
                                                                            {
                                                                                TextBlock t6
                                                                                    = (TextBlock)(t5);
                                                                                {
                                                                                    ctx.PushParent(t6);
                                                                                    // The escaped character is shown as is; what it
                                                                                    // draws depends entirely on the font set on the next
                                                                                    // line.
                                                                                    t6.Text = "\uF03E";
                                                                                    // StaticResource is resolved once, here, and the
                                                                                    // result is cast straight to FontFamily. A missing
                                                                                    // key or a resource of another type fails at build
                                                                                    // time instead of showing up later.
                                                                                    t6.FontFamily = (global::Avalonia.Media.FontFamily)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconFontFamily").ProvideValue(ctx);
                                                                                    // At 32 units the glyph is the largest element on
                                                                                    // the card, so it fills the empty preview.
                                                                                    t6.FontSize = 32d;
                                                                                    // The same dynamic text brush is used for every
                                                                                    // secondary line on the card, so all of them change
                                                                                    // together when the theme resource changes.
                                                                                    t6.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TertiaryTextBrush").ProvideValue(ctx));
                                                                                    // Centring the glyph inside the vertical StackPanel
                                                                                    // lines it up with the centred caption below.
                                                                                    t6.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
                                                                                }
                                                                                // Pops the icon TextBlock so the caption's lookups
                                                                                // below see the placeholder StackPanel as their
                                                                                // parent again.
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t5)).EndInit();
                                                                        }
                                                                        {
                                                                            // The placeholder caption shows the model's Type
                                                                            // under the icon. The same value appears again in
                                                                            // the top-left badge.
                                                                            global::Avalonia.Controls.TextBlock t7 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t7)).BeginInit();
                                                                            s1.Children.Add(t7);
                                                                            {
                                                                                TextBlock t8
                                                                                    = (TextBlock)(t7);
                                                                                {
                                                                                    ctx.PushParent(t8);
                                                                                    // A reflection binding looks up a property named
                                                                                    // Type on the current data context at run time. If
                                                                                    // the data context has no such property, nothing
                                                                                    // fails at build time; the text just stays empty.
                                                                                    t8.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Type").ProvideValue(ctx));
                                                                                    // At 11 units the caption is smaller than the
                                                                                    // 32-unit icon, and the 4-unit top margin on the
                                                                                    // next line separates the two.
                                                                                    t8.FontSize = 11d;
                                                                                    t8.Margin = new global::Avalonia.Thickness(0d, 4d, 0d, 0d);
                                                                                    t8.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TertiaryTextBrush").ProvideValue(ctx));
                                                                                    t8.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t7)).EndInit();
                                                                        }
                                                                        // Closes the placeholder StackPanel. After this pop
                                                                        // the Panel is again the current parent for the
                                                                        // overlay layer.
                                                                        ctx.PopParent();
                                                                    }
                                                                    ((global::System.ComponentModel.ISupportInitialize)(s0)).EndInit();
                                                                }
                                                            }
                                                            {
                                                                // The second layer is a full-size overlay shown only
                                                                // for items the data marks as NSFW. Because it is
                                                                // added after the placeholder, it covers it.
                                                                global::Avalonia.Controls.Border i = new global::Avalonia.Controls.Border();
                                                                ((global::System.ComponentModel.ISupportInitialize)(i)).BeginInit();
                                                                // Its position in the Panel's child list puts it
                                                                // above the placeholder and below the type badge
                                                                // added next.
                                                                p.Children.Add(i);
                                                                {
                                                                    Border b1
                                                                        = (Border)(i);
                                                                    {
                                                                        ctx.PushParent(b1);
                                                                        // IsVisible is bound straight to IsNsfw, so the data
                                                                        // property must be a bool. When it is false the
                                                                        // overlay takes no space and draws nothing, and the
                                                                        // placeholder shows through.
                                                                        b1.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("IsNsfw").ProvideValue(ctx));
                                                                        // The brush is a fixed ARGB value, not a theme
                                                                        // resource, so it ignores theme changes. Its alpha
                                                                        // byte of 0x80 makes it partly transparent, letting
                                                                        // the layer below show faintly.
                                                                        b1.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x80000000);
                                                                        // Stretching on both axes makes the overlay fill the
                                                                        // whole 150-unit preview instead of shrinking to its
                                                                        // label.
                                                                        b1.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                                                                        b1.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch;
                                                                        {
                                                                            // The overlay's only content is a centred fixed
                                                                            // label.
                                                                            global::Avalonia.Controls.TextBlock t = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t)).BeginInit();
                                                                            // Assigned as the Border's Child, so the label sits
                                                                            // inside the overlay and is hidden together with it.
                                                                            b1.Child = t;
                                                                            {
                                                                                TextBlock t0
                                                                                    = (TextBlock)(t);
                                                                                {
                                                                                    ctx.PushParent(t0);
                                                                                    // The label is literal text, not bound to data, so
                                                                                    // it reads the same for every flagged item.
                                                                                    t0.Text = "NSFW";
                                                                                    t0.FontWeight = global::Avalonia.Media.FontWeight.Bold;
                                                                                    t0.FontSize = 12d;
                                                                                    // A fixed fully opaque brush (alpha 0xFF) keeps the
                                                                                    // label readable on the dark overlay whatever the
                                                                                    // theme.
                                                                                    t0.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFF);
                                                                                    t0.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
                                                                                    t0.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t)).EndInit();
                                                                        }
                                                                        // Closes the overlay. The Panel becomes the current
                                                                        // parent again for the badge, which is its last
                                                                        // layer.
                                                                        ctx.PopParent();
                                                                    }
                                                                    ((global::System.ComponentModel.ISupportInitialize)(i)).EndInit();
                                                                }
                                                            }
                                                            {
                                                                // The third layer is a small badge showing the model
                                                                // type in the top-left corner. It is added last, so
                                                                // it draws above the NSFW overlay and stays visible
                                                                // even when the overlay is shown.
                                                                global::Avalonia.Controls.Border i0 = new global::Avalonia.Controls.Border();
                                                                ((global::System.ComponentModel.ISupportInitialize)(i0)).BeginInit();
                                                                // As the final child of the Panel it is drawn on top
                                                                // of both earlier layers.
                                                                p.Children.Add(i0);
                                                                {
                                                                    Border b2
                                                                        = (Border)(i0);
                                                                    {
                                                                        ctx.PushParent(b2);
                                                                        // It uses the same partly transparent fixed brush as
                                                                        // the overlay, so where the two overlap the badge
                                                                        // area comes out darker.
                                                                        b2.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x80000000);
                                                                        // The 4-unit radius is smaller than the card's 8,
                                                                        // which keeps the badge visibly a separate chip.
                                                                        b2.CornerRadius = new global::Avalonia.CornerRadius(4d, 4d, 4d, 4d);
                                                                        // Padding of 6 horizontally and 3 vertically sets
                                                                        // the space between the badge edge and its 10-unit
                                                                        // text.
                                                                        b2.Padding = new global::Avalonia.Thickness(6d, 3d, 6d, 3d);
                                                                        // Left and top alignment shrink the badge to its
                                                                        // content and pin it to the corner instead of
                                                                        // stretching it across the preview.
                                                                        b2.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                                                                        b2.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
                                                                        // The 8-unit margin keeps the badge clear of the
                                                                        // preview's rounded top-left corner.
                                                                        b2.Margin = new global::Avalonia.Thickness(8d, 8d, 8d, 8d);
                                                                        {
                                                                            global::Avalonia.Controls.TextBlock t1 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t1)).BeginInit();
                                                                            b2.Child = t1;
                                                                            {
                                                                                TextBlock t2
                                                                                    = (TextBlock)(t1);
                                                                                {
                                                                                    ctx.PushParent(t2);
                                                                                    // The same reflection binding to Type as the
                                                                                    // placeholder caption, so both show one value from
                                                                                    // the data context.
                                                                                    t2.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Type").ProvideValue(ctx));
                                                                                    t2.FontSize = 10d;
                                                                                    t2.FontWeight = global::Avalonia.Media.FontWeight.Medium;
                                                                                    // White text over the dark badge brush. The colour
                                                                                    // is fixed and does not follow the theme.
                                                                                    t2.Foreground = (global::Avalonia.Media.IBrush)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFF);
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t1)).EndInit();
                                                                        }
                                                                        ctx.PopParent();
                                                                    }
                                                                    ((global::System.ComponentModel.ISupportInitialize)(i0)).EndInit();
                                                                }
                                                            }
                                                            // Closes the preview Panel once all three layers are
                                                            // built.
                                                            ctx.PopParent();
                                                        }
                                                        ((global::System.ComponentModel.ISupportInitialize)(previewPanel)).EndInit();
                                                    }
                                                }
                                                // Closes the preview Border. After this pop the
                                                // card's vertical StackPanel is again the current
                                                // parent, ready for the text body.
                                                ctx.PopParent();
                                            }
                                            ((global::System.ComponentModel.ISupportInitialize)(i14)).EndInit();
                                        }
                                    }
                                    {
                                        // The text body is a second vertical StackPanel holding,
                                        // in order: name, creator line, stats row, tags line.
                                        global::Avalonia.Controls.StackPanel s2 = new global::Avalonia.Controls.StackPanel();
                                        ((global::System.ComponentModel.ISupportInitialize)(s2)).BeginInit();
                                        s.Children.Add(s2);
                                        {
                                            StackPanel s3
                                                = (StackPanel)(s2);
                                            {
                                                // Pushed so all four body rows resolve their
                                                // resources and bindings with this StackPanel as
                                                // parent.
                                                ctx.PushParent(s3);
                                                // A 12-unit margin on every side sets the text in
                                                // from the card edge. The usable text width is 200 −
                                                // 12 − 12 = 176 units.
                                                s3.Margin = new global::Avalonia.Thickness(12d, 12d, 12d, 12d);
                                                // Spacing adds 6 units between the four rows. A row
                                                // hidden through IsVisible (the tags line) adds no
                                                // gap.
                                                s3.Spacing = 6d;
                                                {
                                                    // The first body row is the model name.
                                                    global::Avalonia.Controls.TextBlock t10 = new global::Avalonia.Controls.TextBlock();
                                                    ((global::System.ComponentModel.ISupportInitialize)(t10)).BeginInit();
                                                    s3.Children.Add(t10);
                                                    {
                                                        TextBlock t9
                                                            = (TextBlock)(t10);
                                                        {
                                                            ctx.PushParent(t9);
                                                            // Name is bound by reflection from the data context,
                                                            // like every other data value on the card.
                                                            t9.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Name").ProvideValue(ctx));
                                                            t9.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                                                            t9.FontSize = 13d;
                                                            t9.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PrimaryTextBrush").ProvideValue(ctx));
                                                            // CharacterEllipsis cuts an over-long name at a
                                                            // character boundary and ends it with an ellipsis,
                                                            // so the name never widens the card past 200.
                                                            t9.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                                                            // MaxLines 1 stops the name from wrapping. Together
                                                            // with the trimming above, a long name stays on a
                                                            // single line.
                                                            t9.MaxLines = 1;
                                                            // The tooltip is bound to the same Name, so the full
                                                            // text can still be read when the visible line is
                                                            // cut short.
                                                            t9.Bind(global::Avalonia.Controls.ToolTip.TipProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Name").ProvideValue(ctx));
                                                        }
                                                        ctx.PopParent();
                                                    }
                                                    ((global::System.ComponentModel.ISupportInitialize)(t10)).EndInit();
                                                }
                                                {
                                                    // The second row reads "by" followed by the
                                                    // creator's name, built from inline runs inside one
                                                    // TextBlock.
                                                    global::Avalonia.Controls.TextBlock t11 = new global::Avalonia.Controls.TextBlock();
                                                    ((global::System.ComponentModel.ISupportInitialize)(t11)).BeginInit();
                                                    s3.Children.Add(t11);
                                                    {
                                                        TextBlock t12
                                                            = (TextBlock)(t11);
                                                        {
                                                            ctx.PushParent(t12);
                                                            // Font size and foreground set on the TextBlock are
                                                            // inherited by all three inlines added below; only
                                                            // the last run changes its weight.
                                                            t12.FontSize = 11d;
                                                            t12.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TertiaryTextBrush").ProvideValue(ctx));
                                                            // The first inline is a fixed Run holding "by". It
                                                            // is created and added directly because it needs no
                                                            // binding or parent context.
                                                            t12.Inlines.Add(new global::Avalonia.Controls.Documents.Run
                                                            {
                                                                Text = "by"
                                                            });
                                                            // A plain string inline supplies the single space
                                                            // between "by" and the name, since neither run adds
                                                            // spacing on its own.
                                                            t12.Inlines.Add(" ");
                                                            // The name is a separate Run so it can have its own
                                                            // binding and weight within the same line.
                                                            var run = new global::Avalonia.Controls.Documents.Run();
                                                            // The Run is pushed even though it is not yet in the
                                                            // Inlines collection, so its binding below is made
                                                            // with the run itself as the current parent.
                                                            ctx.PushParent(run);
                                                            // Only this run is bound, to CreatorName. For a
                                                            // creator named X the line reads "by X"; if the
                                                            // value is null the line reads "by " with nothing
                                                            // after it.
                                                            run.Bind(global::Avalonia.Controls.Documents.Run.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("CreatorName").ProvideValue(ctx));
                                                            run.FontWeight = global::Avalonia.Media.FontWeight.Medium;
                                                            // Popped before the run is added to the TextBlock,
                                                            // so the parent stack is back to the creator
                                                            // TextBlock when the outer block pops.
                                                            ctx.PopParent();
                                                            // Added last, after "by" and the space, which fixes
                                                            // the left-to-right reading order of the line.
                                                            t12.Inlines.Add(run);
                                                        }
                                                        ctx.PopParent();
                                                    }
                                                    ((global::System.ComponentModel.ISupportInitialize)(t11)).EndInit();
                                                }
                                                {
                                                    // The third row is a horizontal strip of three
                                                    // counters: downloads, rating and favourites. Each
                                                    // is an icon glyph followed by a value.
                                                    global::Avalonia.Controls.StackPanel s4 = new global::Avalonia.Controls.StackPanel();
                                                    ((global::System.ComponentModel.ISupportInitialize)(s4)).BeginInit();
                                                    s3.Children.Add(s4);
                                                    {
                                                        StackPanel s5
                                                            = (StackPanel)(s4);
                                                        {
                                                            ctx.PushParent(s5);
                                                            // Horizontal orientation places the three counter
                                                            // groups side by side on one line.
                                                            s5.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                                                            // 12 units separate the groups, compared with 4
                                                            // inside each group, so each icon stays visually
                                                            // attached to its own number.
                                                            s5.Spacing = 12d;
                                                            s5.Margin = new global::Avalonia.Thickness(0d, 4d, 0d, 0d);
                                                            {
                                                                // The downloads group: an icon glyph followed by a
                                                                // display string taken from the data.
                                                                global::Avalonia.Controls.StackPanel s6 = new global::Avalonia.Controls.StackPanel();
                                                                ((global::System.ComponentModel.ISupportInitialize)(s6)).BeginInit();
                                                                s5.Children.Add(s6);
                                                                {
                                                                    StackPanel s7
                                                                        = (StackPanel)(s6);
                                                                    {
                                                                        ctx.PushParent(s7);
                                                                        s7.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                                                                        s7.Spacing = 4d;
                                                                        {
                                                                            // Each counter's icon is a 10-unit glyph from the
                                                                            // same icon font as the placeholder, centred
                                                                            // vertically against the 11-unit number beside it.
                                                                            global::Avalonia.Controls.TextBlock t13 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t13)).BeginInit();
                                                                            s7.Children.Add(t13);
                                                                            {
                                                                                TextBlock t14
                                                                                    = (TextBlock)(t13);
                                                                                {
                                                                                    ctx.PushParent(t14);
                                                                                    // Shown as is; which glyph appears depends on the
                                                                                    // icon font resource set just after.
                                                                                    t14.Text = "\uF019";
                                                                                    t14.FontFamily = (global::Avalonia.Media.FontFamily)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconFontFamily").ProvideValue(ctx);
                                                                                    t14.FontSize = 10d;
                                                                                    t14.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TertiaryTextBrush").ProvideValue(ctx));
                                                                                    t14.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t13)).EndInit();
                                                                        }
                                                                        {
                                                                            global::Avalonia.Controls.TextBlock t15 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t15)).BeginInit();
                                                                            s7.Children.Add(t15);
                                                                            {
                                                                                TextBlock t16
                                                                                    = (TextBlock)(t15);
                                                                                {
                                                                                    ctx.PushParent(t16);
                                                                                    // DownloadCountDisplay is bound as it is, with no
                                                                                    // format or converter, so any rounding or
                                                                                    // abbreviation of the number has to be done by that
                                                                                    // property.
                                                                                    t16.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("DownloadCountDisplay").ProvideValue(ctx));
                                                                                    t16.FontSize = 11d;
                                                                                    t16.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TertiaryTextBrush").ProvideValue(ctx));
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t15)).EndInit();
                                                                        }
                                                                        ctx.PopParent();
                                                                    }
                                                                    ((global::System.ComponentModel.ISupportInitialize)(s6)).EndInit();
                                                                }
                                                            }
                                                            {
                                                                // The rating group has the same icon-plus-value
                                                                // layout as the downloads group.
                                                                global::Avalonia.Controls.StackPanel s8 = new global::Avalonia.Controls.StackPanel();
                                                                ((global::System.ComponentModel.ISupportInitialize)(s8)).BeginInit();
                                                                s5.Children.Add(s8);
                                                                {
                                                                    StackPanel s9
                                                                        = (StackPanel)(s8);
                                                                    {
                                                                        ctx.PushParent(s9);
                                                                        s9.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                                                                        s9.Spacing = 4d;
                                                                        {
                                                                            global::Avalonia.Controls.TextBlock t17 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t17)).BeginInit();
                                                                            s9.Children.Add(t17);
                                                                            {
                                                                                TextBlock t18
                                                                                    = (TextBlock)(t17);
                                                                                {
                                                                                    ctx.PushParent(t18);
                                                                                    // Shown as is, with its own fixed brush instead of
                                                                                    // the shared tertiary resource.
                                                                                    t18.Text = "\uF005";
                                                                                    t18.FontFamily = (global::Avalonia.Media.FontFamily)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconFontFamily").ProvideValue(ctx);
                                                                                    t18.FontSize = 10d;
                                                                                    // A fixed ARGB colour with a fully opaque alpha
                                                                                    // (0xFF). Unlike the download icon, it does not
                                                                                    // change with the theme.
                                                                                    t18.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFF59E0B);
                                                                                    t18.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t17)).EndInit();
                                                                        }
                                                                        {
                                                                            // The rating text is bound to a ready-made display
                                                                            // string, like the download count.
                                                                            global::Avalonia.Controls.TextBlock t19 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t19)).BeginInit();
                                                                            s9.Children.Add(t19);
                                                                            {
                                                                                TextBlock t20
                                                                                    = (TextBlock)(t19);
                                                                                {
                                                                                    ctx.PushParent(t20);
                                                                                    // RatingDisplay is shown exactly as provided; this
                                                                                    // card does no numeric formatting of its own for it.
                                                                                    t20.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("RatingDisplay").ProvideValue(ctx));
                                                                                    t20.FontSize = 11d;
                                                                                    t20.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TertiaryTextBrush").ProvideValue(ctx));
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t19)).EndInit();
                                                                        }
                                                                        ctx.PopParent();
                                                                    }
                                                                    ((global::System.ComponentModel.ISupportInitialize)(s8)).EndInit();
                                                                }
                                                            }
                                                            {
                                                                // The favourites group has the same layout, but its
                                                                // value is formatted by the binding rather than by
                                                                // the data.
                                                                global::Avalonia.Controls.StackPanel s10 = new global::Avalonia.Controls.StackPanel();
                                                                ((global::System.ComponentModel.ISupportInitialize)(s10)).BeginInit();
                                                                s5.Children.Add(s10);
                                                                {
                                                                    StackPanel s11
                                                                        = (StackPanel)(s10);
                                                                    {
                                                                        ctx.PushParent(s11);
                                                                        s11.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
                                                                        s11.Spacing = 4d;
                                                                        {
                                                                            global::Avalonia.Controls.TextBlock t21 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t21)).BeginInit();
                                                                            s11.Children.Add(t21);
                                                                            {
                                                                                TextBlock t22
                                                                                    = (TextBlock)(t21);
                                                                                {
                                                                                    ctx.PushParent(t22);
                                                                                    // Shown as is, coloured by the fixed brush below.
                                                                                    t22.Text = "\uF004";
                                                                                    t22.FontFamily = (global::Avalonia.Media.FontFamily)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("IconFontFamily").ProvideValue(ctx);
                                                                                    t22.FontSize = 10d;
                                                                                    // Another fixed, fully opaque ARGB colour, so all
                                                                                    // three stat icons are told apart by hue and not by
                                                                                    // theme resources.
                                                                                    t22.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFEC4899);
                                                                                    t22.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t21)).EndInit();
                                                                        }
                                                                        {
                                                                            global::Avalonia.Controls.TextBlock t23 = new global::Avalonia.Controls.TextBlock();
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t23)).BeginInit();
                                                                            s11.Children.Add(t23);
                                                                            {
                                                                                TextBlock t24
                                                                                    = (TextBlock)(t23);
                                                                                {
                                                                                    ctx.PushParent(t24);
                                                                                    t24.FontSize = 11d;
                                                                                    t24.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TertiaryTextBrush").ProvideValue(ctx));
                                                                                    // Unlike the other two counters, the favourites
                                                                                    // value is a raw number formatted here, so this
                                                                                    // binding sets both a path and a format.
                                                                                    t24.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension
                                                                                    {
                                                                                        // The N0 format adds group separators and no
                                                                                        // decimals, using the current culture. For example
                                                                                        // 12345 shows as "12,345" under an English culture,
                                                                                        // and 0 shows as "0".
                                                                                        Path = "FavoriteCount",
                                                                                        StringFormat = "{0:N0}"
                                                                                    }.ProvideValue(ctx));
                                                                                }
                                                                                ctx.PopParent();
                                                                            }
                                                                            ((global::System.ComponentModel.ISupportInitialize)(t23)).EndInit();
                                                                        }
                                                                        ctx.PopParent();
                                                                    }
                                                                    ((global::System.ComponentModel.ISupportInitialize)(s10)).EndInit();
                                                                }
                                                            }
                                                            // Closes the stats row. The body StackPanel becomes
                                                            // the current parent again for the final tags line.
                                                            ctx.PopParent();
                                                        }
                                                        ((global::System.ComponentModel.ISupportInitialize)(s4)).EndInit();
                                                    }
                                                }
                                                {
                                                    // The fourth row lists tags on one trimmed line and
                                                    // is shown only when there is tag text.
                                                    global::Avalonia.Controls.TextBlock t25 = new global::Avalonia.Controls.TextBlock();
                                                    ((global::System.ComponentModel.ISupportInitialize)(t25)).BeginInit();
                                                    s3.Children.Add(t25);
                                                    {
                                                        TextBlock t26
                                                            = (TextBlock)(t25);
                                                        {
                                                            ctx.PushParent(t26);
                                                            // TagsDisplay arrives as a single ready-made string.
                                                            // This TextBlock does not join or limit tags.
                                                            t26.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("TagsDisplay").ProvideValue(ctx));
                                                            t26.FontSize = 10d;
                                                            // This line uses its own dynamic brush key, not the
                                                            // shared tertiary one, so it is coloured apart from
                                                            // the other secondary text.
                                                            t26.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LocationBrush").ProvideValue(ctx));
                                                            // Trimming with an ellipsis, combined with MaxLines
                                                            // 1 below, keeps a long tag list to one line inside
                                                            // the 176-unit text width.
                                                            t26.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                                                            t26.MaxLines = 1;
                                                            // A second binding on the same TagsDisplay property
                                                            // drives IsVisible, so the row disappears for null
                                                            // or empty text instead of leaving a blank line.
                                                            t26.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("TagsDisplay")
                                                            {
                                                                // IsNotNullOrEmpty returns true only for a non-empty
                                                                // string. An empty string or null hides the row,
                                                                // which also removes the 6-unit spacing before it.
                                                                Converter = global::Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty
                                                            }.ProvideValue(ctx));
                                                        }
                                                        ctx.PopParent();
                                                    }
                                                    ((global::System.ComponentModel.ISupportInitialize)(t25)).EndInit();
                                                }
                                                // Closes the text body after its four rows.
                                                ctx.PopParent();
                                            }
                                            ((global::System.ComponentModel.ISupportInitialize)(s2)).EndInit();
                                        }
                                    }
                                    // Closes the card's vertical StackPanel. Only the outer Border
                                    // remains on the parent stack.
                                    ctx.PopParent();
                                }
                                ((global::System.ComponentModel.ISupportInitialize)(v)).EndInit();
                            }
                        }
                        // The last pop balances the very first push of the outer Border, leaving
                        // the context's parent stack as it was before the build started.
                        ctx.PopParent();
                    }
                }
                ((global::System.ComponentModel.ISupportInitialize)(o)).EndInit();
                // Returned only after EndInit, so the caller receives the Border with its whole
                // tree built and every nested element's EndInit already called.
                return o;
            }
        }
    }
}
