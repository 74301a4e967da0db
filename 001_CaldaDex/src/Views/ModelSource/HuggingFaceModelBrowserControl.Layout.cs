/*
 * Builds the model browser's whole visual tree in code and sets it as the control's Content.
 * BuildLayout registers the card and badge styles, resolves the icon font once and passes it to
 * every builder, then layers two sibling views in one Panel: a prompt shown while
 * IsApiKeyConfigured is false and the search browser shown while it is true. Most colours are
 * bound through BindResource as dynamic resources, while text, lists, flags and commands are bound
 * by path to the DataContext. The results area stacks a searching overlay, an error banner and a
 * scrollable list in one grid cell, ordered by ZIndex.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CaldaDex.Models.Library;

namespace CaldaDex.Views.ModelSource;

public partial class HuggingFaceModelBrowserControl : UserControl
{
    /// <summary>
    /// Must run before the control is shown, because it replaces Content with a freshly built tree
    /// each time it is called.
    /// </summary>
    private void BuildLayout()
    {
        // Registers the styles on this control, so they reach every Border, StackPanel and
        // TextBlock built below without being set on each element.
        AddStyles();

        // The font is looked up once and passed by value, so later changes to the IconFontFamily
        // resource do not reach icons that are already built. This differs from the brushes, which
        // are bound dynamically.
        var iconFont = FindStaticResource("IconFontFamily");

        // A plain Panel places both children in the same space. Their IsVisible bindings are exact
        // opposites, so only one of them shows for any value of IsApiKeyConfigured.
        var root = new Panel();
        root.Children.Add(BuildApiKeyRequiredPanel(iconFont));
        root.Children.Add(BuildBrowserPanel(iconFont));
        Content = root;
    }

    /// <summary>
    /// Each Style is keyed by a type plus style classes, so a builder opts in by adding a class
    /// name such as "model-card" to an element.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("model-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Decorator.PaddingProperty, new Thickness(12)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });

        // The ":pointerover" pseudo-class matches while the pointer is over the card. It swaps the
        // border and background to the accent and hover brushes without any event handlers.
        Styles.Add(new Style(x => x.OfType<Border>().Class("model-card").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HoverBrush")),
            }
        });

        // Matches a model-card that also carries the "selected" class. Because it is added after
        // the hover style, it takes precedence on any property both styles set. Its thicker
        // 2-pixel border keeps a selected card distinct even while it is hovered.
        Styles.Add(new Style(x => x.OfType<Border>().Class("model-card").Class("selected"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("tag-badge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AppBackgroundBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 2)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("pipeline-badge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 4)),
            }
        });

        // Targets any TextBlock inside a pipeline badge. The card background brush is used as text
        // colour so the text contrasts with the badge's accent background.
        Styles.Add(new Style(x => x.OfType<Border>().Class("pipeline-badge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
            }
        });

        // A StackPanel marked "stat-item" lays out its children in a row with 4 pixels between
        // them, with no need to set these values on each panel.
        Styles.Add(new Style(x => x.OfType<StackPanel>().Class("stat-item"))
        {
            Setters =
            {
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(StackPanel.SpacingProperty, 4.0),
            }
        });
    }

    /// <summary>
    /// Builds the prompt shown when no API token is configured. It holds an icon circle, a title, a
    /// description, a benefits box, a button and a hint, stacked with 20 pixels of spacing and
    /// capped at 400 pixels wide.
    /// </summary>
    private Border BuildApiKeyRequiredPanel(object? iconFont)
    {
        var panel = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(40),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The "!" prefix negates the bound value, which makes this panel the exact complement of
        // the browser grid's visibility.
        panel.Bind(IsVisibleProperty, new Binding("!IsApiKeyConfigured"));
        BindResource(panel, Border.BackgroundProperty, "CardBackgroundBrush");

        var content = new StackPanel { Spacing = 20, MaxWidth = 400 };

        // A corner radius of 50 on an 80 by 80 border, which is more than half of each side,
        // rounds it into a full circle.
        var iconCircle = new Border
        {
            CornerRadius = new CornerRadius(50),
            Width = 80,
            Height = 80,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(iconCircle, Border.BackgroundProperty, "WarningBackgroundBrush");
        var keyIcon = CreateIcon("\uF084", iconFont);
        keyIcon.FontSize = 32;
        BindResource(keyIcon, TextBlock.ForegroundProperty, "WarningBrush");
        keyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        keyIcon.VerticalAlignment = VerticalAlignment.Center;
        iconCircle.Child = keyIcon;
        content.Children.Add(iconCircle);

        var title = new TextBlock
        {
            Text = "HuggingFace API Token Required",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        BindResource(title, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        content.Children.Add(title);

        var description = new TextBlock
        {
            Text = "To browse and download models from HuggingFace Hub, you need to configure your API token in Settings.",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            LineHeight = 22,
        };
        BindResource(description, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        content.Children.Add(description);

        var benefitsBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
        };
        BindResource(benefitsBorder, Border.BackgroundProperty, "SuccessBackgroundBrush");
        var benefits = new StackPanel { Spacing = 8 };
        benefits.Children.Add(CreateBenefitRow("Access to all public models", iconFont));
        benefits.Children.Add(CreateBenefitRow("High-speed downloads to your instances", iconFont));
        benefits.Children.Add(CreateBenefitRow("Access to gated and private models", iconFont));
        benefitsBorder.Child = benefits;
        content.Children.Add(benefitsBorder);

        var settingsButton = new Button
        {
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(settingsButton, TemplatedControl.BackgroundProperty, "AccentBrush");
        BindResource(settingsButton, TemplatedControl.ForegroundProperty, "CardBackgroundBrush");
        // The button uses a Click handler rather than a bound command, so navigation is handled by
        // this control and not by the DataContext.
        settingsButton.Click += GoToSettings_Click;
        var settingsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var settingsIcon = CreateIcon("\uF013", iconFont);
        settingsIcon.FontSize = 14;
        settingsIcon.VerticalAlignment = VerticalAlignment.Center;
        settingsContent.Children.Add(settingsIcon);
        settingsContent.Children.Add(new TextBlock
        {
            Text = "Open Settings",
            FontSize = 14,
            FontWeight = FontWeight.Medium,
        });
        settingsButton.Content = settingsContent;
        content.Children.Add(settingsButton);

        var tokenHint = new TextBlock
        {
            Text = "Get your token at huggingface.co/settings/tokens",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(tokenHint, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        content.Children.Add(tokenHint);

        panel.Child = content;
        return panel;
    }

    /// <summary>
    /// Returns one row with a check glyph in the success brush followed by the label text. It is
    /// static because it uses only its arguments and the shared helpers.
    /// </summary>
    private static StackPanel CreateBenefitRow(string text, object? iconFont)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var check = CreateIcon("\uF00C", iconFont);
        check.FontSize = 12;
        BindResource(check, TextBlock.ForegroundProperty, "SuccessBrush");
        check.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(check);

        var label = new TextBlock { Text = text, FontSize = 13 };
        BindResource(label, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        row.Children.Add(label);

        return row;
    }

    /// <summary>
    /// Builds the main browser grid. Row 0 holds the search toolbar, row 1 the filters, and row 2,
    /// sized "*", gives all remaining height to the results.
    /// </summary>
    private Grid BuildBrowserPanel(object? iconFont)
    {
        var browser = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        browser.Bind(IsVisibleProperty, new Binding("IsApiKeyConfigured"));

        var searchBorder = CreateToolbarBorder();
        Grid.SetRow(searchBorder, 0);
        var searchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var searchBox = new TextBox
        {
            Watermark = "Search models by name, author, or description...",
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            FontSize = 14,
        };
        Grid.SetColumn(searchBox, 0);
        // The TextBox's default binding mode for Text is two-way, so typing updates SearchQuery,
        // and clearing SearchQuery from the DataContext empties the box.
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchQuery"));
        BindResource(searchBox, TemplatedControl.BackgroundProperty, "AppBackgroundBrush");
        BindResource(searchBox, TemplatedControl.BorderBrushProperty, "BorderBrush");
        var searchIcon = CreateIcon("\uF002", iconFont);
        searchIcon.FontSize = 14;
        BindResource(searchIcon, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        searchIcon.VerticalAlignment = VerticalAlignment.Center;
        searchIcon.Margin = new Thickness(8, 0, 0, 0);
        // Placing the icon inside the box as InnerLeftContent keeps it left of the text area, so
        // typed text never overlaps it.
        searchBox.InnerLeftContent = searchIcon;
        searchGrid.Children.Add(searchBox);

        var clearButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(clearButton, 1);
        clearButton.Bind(Button.CommandProperty, new Binding("ClearSearchCommand"));
        // The clear button shows only when SearchQuery has text. For example, a null or "" query
        // hides it and "llama" shows it, so there is nothing to clear while the box is empty.
        clearButton.Bind(IsVisibleProperty, new Binding("SearchQuery") { Converter = StringConverters.IsNotNullOrEmpty });
        ToolTip.SetTip(clearButton, "Clear search");
        var clearIcon = CreateIcon("\uF00D", iconFont);
        clearIcon.FontSize = 14;
        BindResource(clearIcon, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        clearButton.Content = clearIcon;
        searchGrid.Children.Add(clearButton);

        searchBorder.Child = searchGrid;
        browser.Children.Add(searchBorder);

        var filterBorder = CreateToolbarBorder();
        Grid.SetRow(filterBorder, 1);
        // The three "*" columns share the free width equally among the filter drop-downs, and the
        // last "Auto" column is only as wide as the result count.
        var filterGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,Auto") };
        filterGrid.Children.Add(CreateFilter("Task", "TaskFilters", "SelectedTaskFilter", 0));
        filterGrid.Children.Add(CreateFilter("Library", "LibraryFilters", "SelectedLibraryFilter", 1));
        filterGrid.Children.Add(CreateFilter("Sort by", "SortOrders", "SelectedSortOrder", 2));

        // Bottom alignment with a 6-pixel bottom margin lines the count text up with the
        // drop-downs and not with their captions above.
        var countPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 0, 6),
        };
        Grid.SetColumn(countPanel, 3);
        var countText = new TextBlock { FontSize = 12, FontWeight = FontWeight.Medium };
        // StringFormat turns the number into display text. For example, a TotalResults of 42
        // renders as "42 models".
        countText.Bind(TextBlock.TextProperty, new Binding("TotalResults") { StringFormat = "{0} models" });
        BindResource(countText, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        countPanel.Children.Add(countText);
        filterGrid.Children.Add(countPanel);

        filterBorder.Child = filterGrid;
        browser.Children.Add(filterBorder);

        // All three children share one cell. The ZIndex values (overlay 10, banner 5, list 0)
        // decide stacking, so the searching overlay covers both the banner and the list.
        var results = new Grid();
        Grid.SetRow(results, 2);
        results.Children.Add(BuildSearchingOverlay(iconFont));
        results.Children.Add(BuildErrorBanner(iconFont));
        results.Children.Add(BuildResultList(iconFont));
        browser.Children.Add(results);

        return browser;
    }

    /// <summary>
    /// Shared card-style container for the two toolbar rows. The 12-pixel bottom margin spaces each
    /// toolbar from the row below it.
    /// </summary>
    private static Border CreateToolbarBorder()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
        };
        BindResource(border, Border.BackgroundProperty, "CardBackgroundBrush");
        return border;
    }

    /// <summary>
    /// Builds one labelled drop-down. itemsPath names the option collection and selectedPath names
    /// the selected value on the DataContext, and column places it in the filter grid.
    /// </summary>
    private static StackPanel CreateFilter(string label, string itemsPath, string selectedPath, int column)
    {
        var filter = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(filter, column);

        var caption = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Medium };
        BindResource(caption, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        filter.Children.Add(caption);

        var comboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(4),
            FontSize = 12,
        };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // SelectedItem on a ComboBox binds two-way by default, so picking an option writes
        // straight back to the property named by selectedPath.
        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
        filter.Children.Add(comboBox);

        return filter;
    }

    /// <summary>
    /// The overlay is shown only while IsSearching is true. At 0.9 opacity the results behind it
    /// show through faintly, and ZIndex 10 keeps it above every sibling in the results cell.
    /// </summary>
    private static Border BuildSearchingOverlay(object? iconFont)
    {
        var overlay = new Border { Opacity = 0.9, ZIndex = 10 };
        overlay.Bind(IsVisibleProperty, new Binding("IsSearching"));
        BindResource(overlay, Border.BackgroundProperty, "AppBackgroundBrush");

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
        };

        var spinner = CreateIcon("\uF110", iconFont);
        spinner.FontSize = 32;
        BindResource(spinner, TextBlock.ForegroundProperty, "AccentBrush");
        spinner.HorizontalAlignment = HorizontalAlignment.Center;
        // Adds the "spinning" class so that any style keyed on that class applies to this glyph.
        spinner.Classes.Add("spinning");
        content.Children.Add(spinner);

        var message = new TextBlock { Text = "Searching HuggingFace Hub...", FontSize = 14 };
        BindResource(message, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        content.Children.Add(message);

        overlay.Child = content;
        return overlay;
    }

    /// <summary>
    /// The banner appears whenever ErrorMessage has text and hides for null or "". Top alignment
    /// keeps it at the top of the results cell instead of stretching over the whole list, and
    /// ZIndex 5 draws it above the list and below the searching overlay.
    /// </summary>
    private static Border BuildErrorBanner(object? iconFont)
    {
        var banner = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 12),
            VerticalAlignment = VerticalAlignment.Top,
            ZIndex = 5,
        };
        banner.Bind(IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        BindResource(banner, Border.BackgroundProperty, "ErrorBackgroundBrush");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var warningIcon = CreateIcon("\uF071", iconFont);
        warningIcon.FontSize = 14;
        BindResource(warningIcon, TextBlock.ForegroundProperty, "ErrorBrush");
        warningIcon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(warningIcon);

        var message = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        message.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        BindResource(message, TextBlock.ForegroundProperty, "ErrorBrush");
        content.Children.Add(message);

        banner.Child = content;
        return banner;
    }

    /// <summary>
    /// Builds the scrollable results: the model items, then the load-more button, then the
    /// empty-state card, all in one StackPanel, so they scroll together inside one ScrollViewer.
    /// </summary>
    private ScrollViewer BuildResultList(object? iconFont)
    {
        var content = new StackPanel { Spacing = 8 };

        var modelList = new ItemsControl();
        modelList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Models"));
        // The item panel and the card for each item come from BuildModelListPanel and
        // BuildModelCard. The data template is typed, so it builds cards only for
        // HuggingFaceModelItem entries.
        modelList.ItemsPanel = new FuncTemplate<Panel?>(BuildModelListPanel);
        modelList.ItemTemplate = new FuncDataTemplate<HuggingFaceModelItem>((item, _) => BuildModelCard(item));
        content.Children.Add(modelList);

        var loadMoreButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 12),
            Padding = new Thickness(24, 10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
        };
        loadMoreButton.Bind(Button.CommandProperty, new Binding("LoadMoreCommand"));
        // The button is visible only while HasMoreResults is true. Its command is bound
        // separately, through LoadMoreCommand.
        loadMoreButton.Bind(IsVisibleProperty, new Binding("HasMoreResults"));
        BindResource(loadMoreButton, TemplatedControl.BackgroundProperty, "CardBackgroundBrush");
        BindResource(loadMoreButton, TemplatedControl.BorderBrushProperty, "BorderBrush");

        // A Panel overlays the idle and loading contents inside the button. Their bindings to
        // IsLoadingMore are opposites, so only one label shows at a time and the switch needs no
        // code.
        var buttonContent = new Panel();

        var idleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        idleContent.Bind(IsVisibleProperty, new Binding("!IsLoadingMore"));
        var loadMoreText = new TextBlock { Text = "Load More" };
        BindResource(loadMoreText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        idleContent.Children.Add(loadMoreText);
        buttonContent.Children.Add(idleContent);

        var loadingContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        loadingContent.Bind(IsVisibleProperty, new Binding("IsLoadingMore"));
        var loadingSpinner = CreateIcon("\uF110", iconFont);
        loadingSpinner.Classes.Add("spinning");
        loadingContent.Children.Add(loadingSpinner);
        var loadingText = new TextBlock { Text = "Loading..." };
        BindResource(loadingText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        loadingContent.Children.Add(loadingText);
        buttonContent.Children.Add(loadingContent);

        loadMoreButton.Content = buttonContent;
        content.Children.Add(loadMoreButton);

        var emptyState = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(40),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The "!" operator converts the count to a boolean and negates it. A Count of 0 makes the
        // card visible, while a Count of 3 hides it.
        emptyState.Bind(IsVisibleProperty, new Binding("!Models.Count"));
        BindResource(emptyState, Border.BackgroundProperty, "CardBackgroundBrush");

        var emptyContent = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };

        var emptyIcon = CreateIcon("\uF1B3", iconFont);
        emptyIcon.FontSize = 48;
        BindResource(emptyIcon, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        emptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        emptyContent.Children.Add(emptyIcon);

        var emptyTitle = new TextBlock
        {
            Text = "No models found",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(emptyTitle, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        emptyContent.Children.Add(emptyTitle);

        var emptyHint = new TextBlock
        {
            Text = "Try adjusting your search or filters",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        BindResource(emptyHint, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        emptyContent.Children.Add(emptyHint);

        emptyState.Child = emptyContent;
        content.Children.Add(emptyState);

        return new ScrollViewer { Content = content };
    }

    /// <summary>
    /// Looks in this control's resource scope first and falls back to the application's resources.
    /// The fallback matters when this runs before the control is attached to a tree that can reach
    /// them. It returns null when neither scope has the key.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (this.TryFindResource(key, out var value))
        {
            return value;
        }

        return Application.Current != null && Application.Current.TryFindResource(key, out value) ? value : null;
    }

    /// <summary>
    /// Creates a TextBlock showing one glyph. The font may arrive as a FontFamily or as a family
    /// name string. Any other value, null included, leaves the default font in place.
    /// </summary>
    private static TextBlock CreateIcon(string glyph, object? iconFont)
    {
        var icon = new TextBlock { Text = glyph };
        if (iconFont is FontFamily family)
        {
            icon.FontFamily = family;
        }
        else if (iconFont is string familyName)
        {
            icon.FontFamily = new FontFamily(familyName);
        }
        return icon;
    }

    /// <summary>
    /// Binding through DynamicResourceExtension makes the property follow the resource, so
    /// replacing the brush under resourceKey re-colours every element bound to it.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }
}
