/*
 * Builds in code the visual tree for one navigation entry: a button showing an icon, a name, a
 * description and an expand arrow, followed by an indented list of child entries. Every part binds
 * by property name to the entry it is templated against, so one builder serves any entry. The
 * button's classes follow IsSelected, IsParent and IsEnabled, and button-local styles turn those
 * classes into background, foreground and opacity changes. Child rows come from
 * BuildChildNavigationItem and are shown only while IsExpanded is true.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class MainWindow : Window
{
    private Control BuildNavigationItem()
    {
        var root = new StackPanel();

        var button = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(15, 12),
            Margin = new Thickness(0, 2),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // The command is bound through the enclosing Window because this control's data context is
        // the entry itself, not the object that owns NavigateToPageCommand.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToPageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // A path-less binding hands the whole entry to the command as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.BindClass("selected", new Binding("IsSelected"), null);
        button.BindClass("parent", new Binding("IsParent"), null);
        // Only styling follows this class; the button's own IsEnabled is not bound, so a
        // "disabled" entry still receives clicks and runs the command.
        button.BindClass("disabled", new Binding("!IsEnabled"), null);

        // These styles live on the button, so they affect only this entry; where several match,
        // the one added later wins, which is why their order matters.
        button.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Descendant().OfType<TextBlock>().Class("name"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush")) }
        });
        // Added after the hover style, so a selected entry keeps the accent background while
        // hovered.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.5) }
        });
        // Added last so that hovering a disabled entry keeps it transparent and dimmed instead of
        // showing the hover or selected background.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("disabled").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(Visual.OpacityProperty, 0.5)
            }
        });

        var content = new StackPanel { Orientation = Orientation.Horizontal };

        var icon = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        // The font is looked up once while the tree is built; if the resource is missing or is not
        // a FontFamily, the default font stays.
        if (this.FindResource("IconFontFamily") is FontFamily iconFont)
        {
            icon.FontFamily = iconFont;
        }
        content.Children.Add(icon);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var name = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            FontSize = 14
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("name");
        texts.Children.Add(name);

        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
        texts.Children.Add(description);

        content.Children.Add(texts);

        var arrow = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 0, 0)
        };
        arrow.Bind(Visual.IsVisibleProperty, new Binding("IsParent"));
        // If the converter resource is missing or is not an IValueConverter, the cast gives null
        // and the binding runs without a converter.
        arrow.Bind(TextBlock.TextProperty, new Binding("IsExpanded")
        {
            Converter = this.FindResource("BoolToArrowConverter") as IValueConverter
        });
        if (this.FindResource("IconFontFamily") is FontFamily arrowFont)
        {
            arrow.FontFamily = arrowFont;
        }
        content.Children.Add(arrow);

        button.Content = content;
        root.Children.Add(button);

        // The template ignores its arguments; each built child row takes its entry from the data
        // context that the ItemsControl assigns, and the left margin of 20 indents it under its
        // parent.
        var children = new ItemsControl
        {
            Margin = new Thickness(20, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildChildNavigationItem())
        };
        children.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        // Children stay in the tree while collapsed and are only hidden, so expanding does not
        // rebuild them.
        children.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        root.Children.Add(children);

        return root;
    }
}
