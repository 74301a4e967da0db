/*
 * Builds, in code, three controls for the main window: a navigation entry button, a horizontal
 * panel with 8-pixel spacing, and the status mini window. The navigation button binds to an item
 * with Icon, Name, Description, IsSelected and IsEnabled properties. Clicking it runs the window
 * data context's NavigateToPageCommand, with the item itself as the parameter. Its look comes from
 * local styles keyed on the "selected" and "disabled" classes, which bindings switch on and off.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels;
using CaldaDex.Views.Controls;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CaldaDex.Views;

public partial class MainWindow : Window
{
    private Control BuildChildNavigationItem()
    {
        var button = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 1, 0, 1),
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };

        // The command lives on the window's data context, not on the item, so the binding climbs
        // to the nearest Window ancestor. The empty binding on the next line passes the whole item
        // as the parameter, which tells the command which page was picked.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToPageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        // The "!" negates the value, so the "disabled" class is set exactly when IsEnabled is
        // false; the styles below depend on both classes.
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.BindClass("disabled", new Binding("!IsEnabled"), null);

        var transparent = new ImmutableSolidColorBrush(Colors.Transparent);

        // Later styles in this list take precedence over earlier matching ones, so hover, selected
        // and disabled rules all override this transparent base.
        button.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, transparent) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush")) }
        });
        // A disabled item fades to 40% opacity and shows a tooltip, and its description is hidden
        // by the IsVisible binding further down.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.4),
                new Setter(ToolTip.TipProperty, "Feature coming soon")
            }
        });
        // This puts back the transparent background while hovering, so a disabled item gets no
        // hover highlight from the earlier rule.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("disabled").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(Visual.OpacityProperty, 0.4)
            }
        });

        var content = new StackPanel { Orientation = Orientation.Horizontal };
        button.Content = content;

        var iconText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        iconText.Bind(TextBlock.TextProperty, new Binding("Icon"));
        // If the IconFontFamily resource is missing or is not a FontFamily, the icon keeps the
        // default font.
        if (this.TryFindResource("IconFontFamily", out var iconFont) && iconFont is FontFamily iconFontFamily)
        {
            iconText.FontFamily = iconFontFamily;
        }
        content.Children.Add(iconText);

        var textPanel = new StackPanel();
        content.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            FontSize = 13
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The binding is set at Style priority rather than as a local value, so the hover and
        // selected TextBlock setters above can still recolor the name.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("PrimaryTextBrush"), BindingPriority.Style);
        textPanel.Children.Add(nameText);

        var descriptionText = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        // This is bound at the default priority, unlike the name text, so its tertiary brush is
        // not meant to be replaced by the hover and selected setters.
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TertiaryTextBrush"));
        descriptionText.Bind(Visual.IsVisibleProperty, new Binding("IsEnabled"));
        textPanel.Children.Add(descriptionText);

        return button;
    }

    private static Control BuildHorizontalItemsPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
    }

    private Control BuildStatusMiniWindow()
    {
        var miniWindow = new StatusMiniWindow();
        // The empty path passes along the whole current data context.
        miniWindow.Bind(StyledElement.DataContextProperty, new Binding());
        // Direct and Bubble are both registered so presses on child elements inside the mini
        // window expand it too. Presses that a child already marked handled do not reach this
        // handler.
        miniWindow.AddHandler(InputElement.PointerPressedEvent, OnMiniWindowClicked, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return miniWindow;
    }
}
