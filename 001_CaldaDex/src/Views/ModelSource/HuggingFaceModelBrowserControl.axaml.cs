/*
 * Builds, in code and without markup, the visual pieces of the Hugging Face model browser: a
 * shared items-panel template for the result list and one card per model result. Each card is a
 * two-column grid with the model's identity, badges and tags on the left and a stats column on the
 * right. Text and visibility come from path-only bindings that resolve against the card's
 * inherited data context. Colours are attached by theme resource key through BindResource.
 * CreateCardStat builds the repeated icon-plus-value rows used for the downloads and likes
 * figures.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CaldaDex.Models.Library;
using CaldaDex.Services;
using Serilog;

namespace CaldaDex.Views.ModelSource;

public partial class HuggingFaceModelBrowserControl : UserControl
{
    /// <summary>
    /// A single static template shared by every instance; the FuncTemplate lambda runs on each
    /// Build call, so each call produces a new StackPanel with 8 units of vertical spacing.
    /// </summary>
    private static readonly ITemplate<Panel?> ListItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });

    /// <summary>
    /// The control has no markup; its tree is built in code (HuggingFaceModelBrowserControl.Layout.cs).
    /// </summary>
    private void InitializeComponent() => BuildLayout();

    /// <summary>
    /// Returns a fresh panel on every call rather than a cached one, because a control can have
    /// only one visual parent.
    /// </summary>
    private static Panel? BuildModelListPanel() => ListItemsPanel.Build();

    /// <summary>
    /// One result card: author / name (with a private badge), pipeline and library badges, the
    /// first tags, and downloads, likes and last update on the right. Styled by the "model-card",
    /// "pipeline-badge", "tag-badge" and "stat-item" classes from AddStyles; a press opens the
    /// detail dialog.
    /// </summary>
    private Border BuildModelCard(HuggingFaceModelItem item)
    {
        // Looked up once per card and passed to both stat rows, rather than resolved separately
        // inside each row.
        var iconFont = FindStaticResource("IconFontFamily");

        var card = new Border();
        card.Classes.Add("model-card");
        card.PointerPressed += ModelCard_PointerPressed;

        // The star column gives the info stack all the width the stats column does not need; the
        // Auto column is sized to fit its content.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var info = new StackPanel { Spacing = 6 };
        grid.Children.Add(info);

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var author = new TextBlock { FontSize = 11 };
        // None of these bindings sets a Source, so they all read from the DataContext that the
        // card passes down to its children.
        author.Bind(TextBlock.TextProperty, new Binding("Author"));
        BindResource(author, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        nameRow.Children.Add(author);
        var slash = new TextBlock { Text = "/", FontSize = 11 };
        BindResource(slash, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        nameRow.Children.Add(slash);
        var name = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        BindResource(name, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        nameRow.Children.Add(name);
        var privateBadge = new Border { CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 1) };
        // The badge is shown only while the bound IsPrivate value is true; otherwise it takes no
        // space in the name row.
        privateBadge.Bind(IsVisibleProperty, new Binding("IsPrivate"));
        BindResource(privateBadge, Border.BackgroundProperty, "ErrorBackgroundBrush");
        var privateText = new TextBlock { Text = "PRIVATE", FontSize = 9, FontWeight = FontWeight.Bold };
        BindResource(privateText, TextBlock.ForegroundProperty, "ErrorBrush");
        privateBadge.Child = privateText;
        nameRow.Children.Add(privateBadge);
        info.Children.Add(nameRow);

        var badgeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var pipelineBadge = new Border();
        pipelineBadge.Classes.Add("pipeline-badge");
        var pipelineText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium };
        pipelineText.Bind(TextBlock.TextProperty, new Binding("PipelineTag"));
        pipelineBadge.Child = pipelineText;
        badgeRow.Children.Add(pipelineBadge);
        var libraryBadge = new Border();
        libraryBadge.Classes.Add("tag-badge");
        // StringConverters.IsNotNullOrEmpty hides the library badge when LibraryName is null or
        // empty, so no empty pill is drawn.
        libraryBadge.Bind(IsVisibleProperty, new Binding("LibraryName") { Converter = StringConverters.IsNotNullOrEmpty });
        var libraryText = new TextBlock { FontSize = 10 };
        libraryText.Bind(TextBlock.TextProperty, new Binding("LibraryName"));
        BindResource(libraryText, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        libraryBadge.Child = libraryText;
        badgeRow.Children.Add(libraryBadge);
        info.Children.Add(badgeRow);

        var tagRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Hiding the whole row when TagsDisplay is empty also hides the extra-tags count, whatever
        // HasMoreTags says.
        tagRow.Bind(IsVisibleProperty, new Binding("TagsDisplay") { Converter = StringConverters.IsNotNullOrEmpty });
        var tags = new TextBlock { FontSize = 11 };
        tags.Bind(TextBlock.TextProperty, new Binding("TagsDisplay"));
        BindResource(tags, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        tagRow.Children.Add(tags);
        var moreTags = new TextBlock { FontSize = 11 };
        moreTags.Bind(TextBlock.TextProperty, new Binding("MoreTagsCount"));
        // The count has its own visibility binding, so it appears only when HasMoreTags is true,
        // even when TagsDisplay has text.
        moreTags.Bind(IsVisibleProperty, new Binding("HasMoreTags"));
        BindResource(moreTags, TextBlock.ForegroundProperty, "AccentBrush");
        tagRow.Children.Add(moreTags);
        info.Children.Add(tagRow);

        var stats = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Placing the stats in column 1 puts them in the Auto column on the right, next to the
        // info stack in column 0.
        Grid.SetColumn(stats, 1);
        // Each glyph is paired with the binding path of the figure it labels.
        stats.Children.Add(CreateCardStat("\uF019", "DownloadsDisplay", iconFont));
        stats.Children.Add(CreateCardStat("\uF004", "LikesDisplay", iconFont));
        var updated = new TextBlock { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right };
        updated.Bind(TextBlock.TextProperty, new Binding("LastModifiedDisplay"));
        BindResource(updated, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        stats.Children.Add(updated);
        grid.Children.Add(stats);

        return card;
    }

    /// <summary>
    /// Builds one icon-plus-value row. Its arrangement comes from the "stat-item" style class, and
    /// valuePath is bound against the row's inherited data context.
    /// </summary>
    private static StackPanel CreateCardStat(string glyph, string valuePath, object? iconFont)
    {
        var stat = new StackPanel();
        stat.Classes.Add("stat-item");
        var icon = CreateIcon(glyph, iconFont);
        // Sets the font size after CreateIcon returns, so this value replaces whatever size the
        // icon was given there.
        icon.FontSize = 12;
        BindResource(icon, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        stat.Children.Add(icon);
        var value = new TextBlock { FontSize = 12, FontWeight = FontWeight.Medium };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        BindResource(value, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        stat.Children.Add(value);
        return stat;
    }
}
