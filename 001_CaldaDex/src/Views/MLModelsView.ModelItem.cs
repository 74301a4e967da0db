/*
 * Builds in code the template for each entry of the model library list. Every item becomes a card
 * button holding a three-column grid: a category icon, a stack of text and badges, and round
 * action buttons. Text binds to properties of the item's DataContext. Brushes and the icon font
 * come from dynamic resources, so they follow the current resource dictionaries. Every command
 * binding walks up to the nearest ancestor UserControl and reads the command from its DataContext,
 * passing the item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CaldaDex.Views;

/// <summary>
/// View for displaying and managing ML Models
/// </summary>
public partial class MLModelsView : UserControl
{
    /// <summary>
    /// Template for a single model entry in the library list
    /// </summary>
    public static readonly FuncDataTemplate<object> ModelItemTemplate =
        new((_, _) => BuildModelItem());

    /// <summary>
    /// The property tracks the resource key rather than a looked-up value, so the card is
    /// recoloured if the resource changes after the card is built.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// The page (the nearest UserControl), whose DataContext holds the library commands. A code
    /// binding cannot name the type in its path ("$parent[UserControl]"), so it is given here.
    /// </summary>
    private static RelativeSource PageSource => new(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) };

    /// <summary>
    /// Runs once for each control the template builds and returns a fresh tree each time. It never
    /// sees the data object; all content reaches the controls through bindings against the
    /// DataContext the list assigns.
    /// </summary>
    private static Button BuildModelItem()
    {
        // Clicking anywhere on the card runs the page's DeployModelCommand, the same one the
        // Deploy action button runs. An empty Binding targets the DataContext itself, so the item
        // is the parameter. Only the bottom edge has a border, which draws a separator between
        // stacked rows.
        var item = new Button
        {
            [!TemplatedControl.BackgroundProperty] = Resource("CardBackgroundBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0),
            Padding = new Thickness(20, 15, 20, 15),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!Button.CommandProperty] = new Binding("DataContext.DeployModelCommand") { RelativeSource = PageSource },
            [!Button.CommandParameterProperty] = new Binding(),
            Margin = new Thickness(0)
        };

        // Styles in the card's own collection apply to the card and its descendants, so these
        // Button selectors also match the three action buttons inside it.
        item.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("CardBackgroundBrush"))
            }
        });
        // Avalonia sets the :pointerover pseudo-class while the pointer is over the control,
        // switching this setter to AppBackgroundBrush.
        item.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("AppBackgroundBrush"))
            }
        });
        // Template() reaches into each matched button's control template and targets its
        // ContentPresenter rather than the button.
        item.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF))
            }
        });

        // The icon and action columns size to their content. The details column takes the
        // remaining width, so long descriptions wrap instead of pushing the actions out.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        item.Content = layout;

        // Category icon
        var iconBorder = new Border
        {
            [!Border.BackgroundProperty] = Resource("AppBackgroundBrush"),
            CornerRadius = new CornerRadius(20),
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 15, 0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CategoryIcon"),
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Without the attached column index, every child would land in column 0 and overlap.
        Grid.SetColumn(iconBorder, 0);
        layout.Children.Add(iconBorder);

        // Model details
        var details = new StackPanel();
        Grid.SetColumn(details, 1);
        layout.Children.Add(details);

        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayName"),
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            [!TextBlock.ForegroundProperty] = Resource("PrimaryTextBrush")
        });

        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Description"),
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        });

        var badges = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 5, 0, 0)
        };
        details.Children.Add(badges);

        // Both the badge colour and its text come from the item: FrameworkColor and
        // FrameworkDisplay.
        badges.Children.Add(CreateBadge(new Binding("FrameworkColor"), "FrameworkDisplay", "CardBackgroundBrush"));

        var kindBadge = CreateBadge(new Binding("KindBadgeColor"), "KindDisplay", "CardBackgroundBrush");
        // Hides the kind badge whenever the item's HasKind is false.
        kindBadge[!Visual.IsVisibleProperty] = new Binding("HasKind");
        badges.Children.Add(kindBadge);

        // This badge's background is a theme resource rather than an item property; the IBinding
        // parameter accepts either.
        badges.Children.Add(CreateBadge(Resource("HeaderBackgroundBrush"), "CategoryDisplay", "SecondaryTextBrush"));

        badges.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("RatingDisplay"),
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = Resource("WarningBrush")
        });

        badges.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DownloadsDisplay"),
            FontSize = 10,
            [!TextBlock.ForegroundProperty] = Resource("LocationBrush")
        });

        details.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Specifications"),
            FontSize = 11,
            [!TextBlock.ForegroundProperty] = Resource("LocationBrush"),
            Margin = new Thickness(0, 2, 0, 0)
        });

        // Actions
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Margin = new Thickness(15, 0, 15, 0)
        };
        Grid.SetColumn(actions, 2);
        layout.Children.Add(actions);

        // Edit gives no button foreground and colours its glyph directly. Remove and Deploy set
        // the button foreground and leave the glyph without its own foreground.
        actions.Children.Add(CreateActionButton("HeaderBackgroundBrush", null, "Edit", "EditModelCommand", "\uF044", "PrimaryTextBrush"));
        actions.Children.Add(CreateActionButton("ErrorBrush", "CardBackgroundBrush", "Remove from Library", "RemoveModelCommand", "\uF1F8", null));
        actions.Children.Add(CreateActionButton("AccentBrush", "CardBackgroundBrush", "Deploy", "DeployModelCommand", "\uF135", null));

        return item;
    }

    /// <summary>
    /// Builds one small rounded label whose text path and foreground key are fixed per call, while
    /// the background may be any binding.
    /// </summary>
    private static Border CreateBadge(IBinding background, string textPath, string foregroundKey)
    {
        return new Border
        {
            [!Border.BackgroundProperty] = background,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 2, 4, 2),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(textPath),
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = Resource(foregroundKey)
            }
        };
    }

    private static Button CreateActionButton(string backgroundKey, string? foregroundKey, string toolTip, string commandName, string glyph, string? glyphForegroundKey)
    {
        // The command path is assembled from commandName; for example, "RemoveModelCommand"
        // becomes "DataContext.RemoveModelCommand" on the ancestor UserControl. The parameter is
        // the item, as on the card.
        var button = new Button
        {
            [!TemplatedControl.BackgroundProperty] = Resource(backgroundKey),
            BorderThickness = new Thickness(0),
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            [!Button.CommandProperty] = new Binding("DataContext." + commandName) { RelativeSource = PageSource },
            [!Button.CommandParameterProperty] = new Binding()
        };
        // A null key skips the binding, leaving the button's foreground to its style.
        if (foregroundKey != null)
        {
            button[!TemplatedControl.ForegroundProperty] = Resource(foregroundKey);
        }
        // The tooltip carries the button's plain-text label, since the face shows only a glyph.
        ToolTip.SetTip(button, toolTip);

        // The glyph string is drawn in the IconFontFamily resource, so what it shows depends on
        // that font.
        var icon = new TextBlock
        {
            Text = glyph,
            [!TextBlock.FontFamilyProperty] = Resource("IconFontFamily"),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A null key leaves the glyph's foreground unset here.
        if (glyphForegroundKey != null)
        {
            icon[!TextBlock.ForegroundProperty] = Resource(glyphForegroundKey);
        }
        button.Content = icon;

        return button;
    }
}
