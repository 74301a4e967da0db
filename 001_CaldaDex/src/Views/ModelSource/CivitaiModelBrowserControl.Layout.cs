/*
 * Builds the whole Civitai browser view in C# object initialisers, and wires its visuals to a view
 * model through string binding paths on the control's DataContext. InitializeComponent puts two
 * layers in one Panel: a full-page API-key card and the main browser grid. Each layer is bound to
 * opposite values of IsApiKeyConfigured, so for a given flag only one is visible. The browser grid
 * holds the search bar, the results list of model cards and a side panel of details bound to
 * ModelDetail. Named elements are registered in one NameScope, which is attached and completed
 * only after every builder has run.
 */
using CaldaDex.ViewModels.ModelSource;
using CaldaDex.Services;
using CaldaDex.Models.Library;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace CaldaDex.Views.ModelSource;

public partial class CivitaiModelBrowserControl : UserControl
{
    /// <summary>
    /// Builds the tree in one pass. The icon font is resolved once and passed to every builder that
    /// needs it. The name scope is created first so BuildDetailPanel can register into it. The root
    /// Panel stacks the API-key card and the browser grid in the same cell. The card is bound to
    /// !IsApiKeyConfigured and the grid to IsApiKeyConfigured, so a true or false value shows
    /// exactly one of them. The grid's "*,Auto" columns let the browser take the remaining width,
    /// while the detail panel takes its own width (350 when open).
    /// </summary>
    private void InitializeComponent()
    {
        var iconFont = Application.Current?.FindResource("IconFontFamily") as FontFamily ?? FontFamily.Default;
        var nameScope = new NameScope();

        Content = new Panel
        {
            Children =
            {
                BuildApiKeyRequiredCard(iconFont),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    [!Visual.IsVisibleProperty] = new Binding("IsApiKeyConfigured"),
                    Children =
                    {
                        BuildBrowserArea(iconFont),
                        BuildDetailPanel(iconFont, nameScope)
                    }
                }
            }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Assigning the returned extension through the [!Property] indexer binds the property to the
    /// resource key. The value is looked up from the element's position in the tree and follows
    /// later changes to that resource, for example a theme swap, instead of being copied once. Each
    /// call creates a new extension, so every property gets its own binding.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Full-page card shown instead of the browser while IsApiKeyConfigured is false. It has an
    /// icon badge, a title, an explanation, three feature rows, a settings button and a hint line,
    /// stacked in a column at most 400 wide.
    /// </summary>
    private Control BuildApiKeyRequiredCard(FontFamily iconFont)
    {
        // The button is built before the card tree because an object initialiser cannot subscribe
        // to events. Its Click is attached below, and only then is the button placed in the tree.
        var openSettingsButton = new Button
        {
            [!Button.BackgroundProperty] = Resource("AccentBrush"),
            [!Button.ForegroundProperty] = Resource("CardBackgroundBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // Rendered with the icon font passed in from InitializeComponent, while
                        // the "Open Settings" label beside it keeps the default font. Both use the
                        // same size, and the glyph is centred vertically against the label.
                        Text = "\uF013",
                        FontFamily = iconFont,
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "Open Settings",
                        FontSize = 14,
                        FontWeight = FontWeight.Medium
                    }
                }
            }
        };
        // This card navigates through the Click handler GoToSettings_Click. The in-browser warning
        // banner instead binds OpenSettingsCommand on the view model, so the two settings buttons
        // take different paths.
        openSettingsButton.Click += GoToSettings_Click;

        // Binding to the negation of IsApiKeyConfigured makes this card the complement of the
        // browser grid in InitializeComponent. The card is centred in the root Panel, and its 40
        // padding surrounds the column.
        return new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("!IsApiKeyConfigured"),
            [!Border.BackgroundProperty] = Resource("CardBackgroundBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(40),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 20,
                MaxWidth = 400,
                Children =
                {
                    new Border
                    {
                        // An 80 × 80 badge with a corner radius of 50 holds the key glyph at size
                        // 32. Its background and glyph colours are fixed literals, so unlike the
                        // card's text brushes they do not follow theme resources.
                        Background = new ImmutableSolidColorBrush(0xFFFEF3C7),
                        CornerRadius = new CornerRadius(50),
                        Width = 80,
                        Height = 80,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "\uF084",
                            FontFamily = iconFont,
                            FontSize = 32,
                            Foreground = new ImmutableSolidColorBrush(0xFFD97706),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    },
                    new TextBlock
                    {
                        Text = "Civitai API Key Required",
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = Resource("PrimaryTextBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "To browse and download AI art models from Civitai, you need to configure your API key in Settings.",
                        FontSize = 14,
                        [!TextBlock.ForegroundProperty] = Resource("SecondaryTextBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        LineHeight = 22
                    },
                    new Border
                    {
                        Background = new ImmutableSolidColorBrush(0xFFF0FDF4),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(16),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                CreateFeatureRow("Access to all Civitai models", iconFont),
                                CreateFeatureRow("LoRAs, Checkpoints, Embeddings, and more", iconFont),
                                CreateFeatureRow("High-speed downloads to your instances", iconFont)
                            }
                        }
                    },
                    openSettingsButton,
                    new TextBlock
                    {
                        Text = "Get your API key at civitai.com/user/account",
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };
    }

    /// <summary>
    /// Returns one row of the feature list: a fixed-colour glyph followed by the given text, shown
    /// as is. The card calls it three times with different strings. All rows share the glyph, sizes
    /// and colours set here.
    /// </summary>
    private static Control CreateFeatureRow(string text, FontFamily iconFont)
    {
        // An 8 spacing separates glyph and text. The glyph is size 12 and the text size 13, and
        // centring the glyph vertically lines it up with the slightly taller text line.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "\uF00C",
                    FontFamily = iconFont,
                    FontSize = 12,
                    Foreground = new ImmutableSolidColorBrush(0xFF16A34A),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = text,
                    FontSize = 13,
                    Foreground = new ImmutableSolidColorBrush(0xFF166534)
                }
            }
        };
    }

    /// <summary>
    /// Column 0 of the root grid. Row 0 (Auto) holds the search bar. Row 1 (star) is shared by the
    /// API-key warning and the results scroller, which are bound to ShowApiKeyWarning and its
    /// negation. For any flag value only one of them fills that row.
    /// </summary>
    private Control BuildBrowserArea(FontFamily iconFont)
    {
        return new Grid
        {
            [Grid.ColumnProperty] = 0,
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                BuildSearchBar(iconFont),
                BuildApiKeyWarning(iconFont),
                BuildResults(iconFont)
            }
        };
    }

    /// <summary>
    /// A card with two stacked lines: the query box with its search button, then the filter row
    /// with the result count. The TextBox's Text property binds two-way by default, so typing
    /// writes SearchQuery back to the view model. This layout attaches no key handling, and the
    /// button runs SearchModelsCommand.
    /// </summary>
    private Control BuildSearchBar(FontFamily iconFont)
    {
        // The 15 bottom margin keeps the search card apart from whatever occupies row 1 below it,
        // whether that is the warning or the results.
        return new Border
        {
            [Grid.RowProperty] = 0,
            [!Border.BackgroundProperty] = Resource("CardBackgroundBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(15),
            Margin = new Thickness(0, 0, 0, 15),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new Grid
                    {
                        // "*,Auto" lets the text box fill the line while the button keeps its
                        // natural width plus the 8 left margin set on it.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBox
                            {
                                // InnerLeftContent places the glyph inside the box's border on the
                                // left. The 8 left margin on that glyph keeps it off the edge.
                                [Grid.ColumnProperty] = 0,
                                [!TextBox.TextProperty] = new Binding("SearchQuery"),
                                Watermark = "Search models, tags, creators...",
                                Padding = new Thickness(12, 10),
                                CornerRadius = new CornerRadius(6),
                                [!TextBox.BackgroundProperty] = Resource("AppBackgroundBrush"),
                                BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0),
                                BorderThickness = new Thickness(1),
                                InnerLeftContent = new TextBlock
                                {
                                    Text = "\uF002",
                                    FontFamily = iconFont,
                                    FontSize = 14,
                                    Margin = new Thickness(8, 0, 0, 0),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                                }
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                [!Button.CommandProperty] = new Binding("SearchModelsCommand"),
                                Content = "\uF002",
                                FontFamily = iconFont,
                                [!Button.BackgroundProperty] = Resource("AccentBrush"),
                                [!Button.ForegroundProperty] = Resource("CardBackgroundBrush"),
                                Padding = new Thickness(15, 10),
                                CornerRadius = new CornerRadius(6),
                                Margin = new Thickness(8, 0, 0, 0)
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*,Auto,Auto"),
                        Children =
                        {
                            CreateFilter("Type", "TypeFilters", "SelectedTypeFilter", 0, new Thickness(0, 0, 8, 0)),
                            CreateFilter("Sort By", "SortOrders", "SelectedSortOrder", 1, new Thickness(8, 0, 8, 0)),
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 2,
                                Spacing = 4,
                                Margin = new Thickness(8, 0, 8, 0),
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Children =
                                {
                                    new CheckBox
                                    {
                                        // CheckBox.IsChecked binds two-way by default, so toggling
                                        // it writes IncludeNsfw back to the view model. This
                                        // layout does not start a new search when it changes.
                                        [!CheckBox.IsCheckedProperty] = new Binding("IncludeNsfw"),
                                        Content = "Include NSFW",
                                        FontSize = 12
                                    }
                                }
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 3,
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Margin = new Thickness(8, 0, 0, 0),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The format string is applied to the single inner
                                        // binding; for example a Models.Count of 24 shows "24
                                        // models". The text updates whenever a change notification
                                        // for Count is raised on the Models object.
                                        FontSize = 12,
                                        [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                                        [!TextBlock.TextProperty] = new MultiBinding
                                        {
                                            StringFormat = "{0} models",
                                            Bindings = { new Binding("Models.Count") }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds one labelled filter: a caption above a stretched ComboBox. itemsPath and selectedPath
    /// are binding paths on the view model, and SelectedItem binds two-way by default, so choosing
    /// an entry writes it back. For the two filters, margins of (0,0,8,0) and (8,0,8,0) leave an 8
    /// + 8 = 16 gap between them, and the same again before the checkbox column.
    /// </summary>
    private static Control CreateFilter(string label, string itemsPath, string selectedPath, int column, Thickness margin)
    {
        // Placed by the caller's column index. In the "*,*,Auto,Auto" filter grid, columns 0 and 1
        // share the leftover width equally after the checkbox and count take theirs.
        return new StackPanel
        {
            [Grid.ColumnProperty] = column,
            Spacing = 4,
            Margin = margin,
            Children =
            {
                new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    FontWeight = FontWeight.Medium,
                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                },
                new ComboBox
                {
                    [!ComboBox.ItemsSourceProperty] = new Binding(itemsPath),
                    [!ComboBox.SelectedItemProperty] = new Binding(selectedPath),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 8),
                    CornerRadius = new CornerRadius(4),
                    [!ComboBox.BackgroundProperty] = Resource("AppBackgroundBrush"),
                    BorderBrush = new ImmutableSolidColorBrush(0xFFE2E8F0),
                    BorderThickness = new Thickness(1)
                }
            }
        };
    }

    /// <summary>
    /// Static because it uses only bindings and literals. It sits in row 1 of the browser area on
    /// top of the same cell as the results, and shows only while ShowApiKeyWarning is true. Its
    /// button binds OpenSettingsCommand, so that command's CanExecute drives whether the button is
    /// enabled.
    /// </summary>
    private static Control BuildApiKeyWarning(FontFamily iconFont)
    {
        // Background, border and text colours are fixed literals rather than theme resources, so
        // this banner looks the same under any theme.
        return new Border
        {
            [Grid.RowProperty] = 1,
            [!Visual.IsVisibleProperty] = new Binding("ShowApiKeyWarning"),
            Background = new ImmutableSolidColorBrush(0xFFFEF3C7),
            BorderBrush = new ImmutableSolidColorBrush(0xFFF59E0B),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(15),
            Margin = new Thickness(0, 0, 0, 15),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new StackPanel
                    {
                        // Header line: the glyph at size 16, centred against the semibold title at
                        // size 14.
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock
                            {
                                // Drawn with the icon font passed in, in the same fixed colour as
                                // the badge glyph on the API-key card.
                                Text = "\uF071",
                                FontFamily = iconFont,
                                FontSize = 16,
                                Foreground = new ImmutableSolidColorBrush(0xFFD97706),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "API Key Required",
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 14,
                                Foreground = new ImmutableSolidColorBrush(0xFF92400E)
                            }
                        }
                    },
                    new TextBlock
                    {
                        Text = "A Civitai API key is required to browse models. Configure your key in Settings > Civitai.",
                        FontSize = 12,
                        Foreground = new ImmutableSolidColorBrush(0xFF92400E),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Button
                    {
                        Content = "Open Settings",
                        [!Button.CommandProperty] = new Binding("OpenSettingsCommand"),
                        Background = new ImmutableSolidColorBrush(0xFFD97706),
                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                        Padding = new Thickness(12, 6),
                        CornerRadius = new CornerRadius(4),
                        HorizontalAlignment = HorizontalAlignment.Left
                    }
                }
            }
        };
    }

    /// <summary>
    /// The results column. It is visible only while ShowApiKeyWarning is false, and stacks a
    /// searching indicator, an error box, the model list, a Load More button and an empty-state
    /// placeholder. The error box shows whenever ErrorMessage is not null, so an empty string still
    /// shows a box, and it can appear together with the list. The list is hidden while IsSearching
    /// is true and uses a FuncDataTemplate&lt;CivitaiModelItem&gt;. That template calls
    /// BuildModelCard once per item, so every card's bindings resolve against its own item.
    /// CreateModelItemsPanel supplies the panel that arranges the cards.
    /// </summary>
    private Control BuildResults(FontFamily iconFont)
    {
        // Each flag here binds on the view model independently. The scroller only decides vertical
        // scrolling of the whole stack, including the Load More button below the cards.
        return new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            [!Visual.IsVisibleProperty] = new Binding("!ShowApiKeyWarning"),
            Content = new StackPanel
            {
                Spacing = 15,
                Children =
                {
                    new Border
                    {
                        // Shown while IsSearching is true. The list below is bound to the negation
                        // of the same flag, so during a search this indicator replaces the cards
                        // instead of sitting above them.
                        [!Visual.IsVisibleProperty] = new Binding("IsSearching"),
                        Padding = new Thickness(40),
                        Child = new StackPanel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Tagged with the spinning class so any style keyed on that
                                    // class applies. Without such a style this is static glyph
                                    // text.
                                    Text = "\uF110",
                                    FontFamily = iconFont,
                                    FontSize = 24,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    Classes = { "spinning" },
                                    [!TextBlock.ForegroundProperty] = Resource("AccentBrush")
                                },
                                new TextBlock
                                {
                                    Text = "Searching Civitai...",
                                    FontSize = 14,
                                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                                }
                            }
                        }
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull },
                        Background = new ImmutableSolidColorBrush(0xFFFEE2E2),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(12),
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                            Foreground = new ImmutableSolidColorBrush(0xFFDC2626),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        }
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Models"),
                        [!Visual.IsVisibleProperty] = new Binding("!IsSearching"),
                        ItemsPanel = new FuncTemplate<Panel?>(CreateModelItemsPanel),
                        ItemTemplate = new FuncDataTemplate<CivitaiModelItem>((_, _) => BuildModelCard())
                    },
                    new Button
                    {
                        [!Button.CommandProperty] = new Binding("LoadMoreCommand"),
                        [!Visual.IsVisibleProperty] = new Binding("HasMoreResults"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!Button.BackgroundProperty] = Resource("AccentBrush"),
                        [!Button.ForegroundProperty] = Resource("CardBackgroundBrush"),
                        Padding = new Thickness(20, 10),
                        CornerRadius = new CornerRadius(6),
                        Margin = new Thickness(0, 10, 0, 20),
                        Content = new Panel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    // Both labels sit in one Panel and are bound to opposite
                                    // values of IsLoadingMore, so exactly one shows. The button
                                    // itself is visible while HasMoreResults is true. It stays
                                    // clickable during loading unless LoadMoreCommand reports that
                                    // it cannot execute.
                                    Text = "Load More",
                                    [!Visual.IsVisibleProperty] = new Binding("!IsLoadingMore")
                                },
                                new TextBlock
                                {
                                    Text = "Loading...",
                                    [!Visual.IsVisibleProperty] = new Binding("IsLoadingMore")
                                }
                            }
                        }
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("!Models.Count"),
                        Padding = new Thickness(40),
                        Child = new StackPanel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Spacing = 10,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The surrounding border is bound to the negation of
                                    // Models.Count. With a count of 0 that negation is true and
                                    // the placeholder shows, while any positive count hides it. It
                                    // does not depend on IsSearching or ErrorMessage.
                                    Text = "\uF03E",
                                    FontFamily = iconFont,
                                    FontSize = 48,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                                },
                                new TextBlock
                                {
                                    Text = "Search for AI Art Models",
                                    FontSize = 16,
                                    FontWeight = FontWeight.Medium,
                                    [!TextBlock.ForegroundProperty] = Resource("PrimaryTextBrush")
                                },
                                new TextBlock
                                {
                                    Text = "Find checkpoints, LoRAs, embeddings, and more from Civitai",
                                    FontSize = 12,
                                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Right-hand side panel in column 1, 350 wide while IsDetailPanelOpen is true. Inside a
    /// scroller it shows a close button, then either the details block or a loading placeholder.
    /// Those two depend on whether ModelDetail is null, so opening the panel before a detail object
    /// exists shows the placeholder until one is set. The add button is registered in the shared
    /// name scope under its Name.
    /// </summary>
    private Control BuildDetailPanel(FontFamily iconFont, NameScope nameScope)
    {
        // Built ahead of the tree so it can be registered by name and given a Click handler,
        // neither of which an object initialiser allows. It is then placed last in the details
        // stack.
        var addToLibraryButton = new Button
        {
            Name = "AddToLibraryButton",
            [!Button.BackgroundProperty] = Resource("AccentBrush"),
            [!Button.ForegroundProperty] = Resource("CardBackgroundBrush"),
            Padding = new Thickness(15, 12),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        // Glyph and label share the button's foreground, so both take
                        // CardBackgroundBrush against the accent background.
                        Text = "\uF067",
                        FontFamily = iconFont,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "Add to Library",
                        FontWeight = FontWeight.Medium
                    }
                }
            }
        };
        // The registered key matches the Name property set above. The scope is attached to the
        // control and completed in InitializeComponent only after this call, so a lookup of
        // "AddToLibraryButton" through the control finds this instance.
        nameScope.Register("AddToLibraryButton", addToLibraryButton);
        // SelectModel_Click runs on press. Because the button sits inside the details stack, its
        // DataContext is the ModelDetail object, not the view model.
        addToLibraryButton.Click += SelectModel_Click;

        // Binding DataContext to ModelDetail re-roots every binding below it: paths such as Type,
        // Name, BaseModel, CreatorName, Tags and the display properties all resolve on the detail
        // object. The close button and the loading placeholder live outside this stack and still
        // see the view model.
        var details = new StackPanel
        {
            Spacing = 15,
            Margin = new Thickness(20, 0, 20, 20),
            [!Visual.IsVisibleProperty] = new Binding("ModelDetail") { Converter = ObjectConverters.IsNotNull },
            [!DataContextProperty] = new Binding("ModelDetail"),
            Children =
            {
                new Border
                {
                    // A fixed 200 high preview area with a rounded, clipped background, showing a
                    // glyph and the model's Type text centred in it.
                    Height = 200,
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    [!Border.BackgroundProperty] = Resource("AppBackgroundBrush"),
                    Child = new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // A 48-size glyph in the tertiary brush sits above the Type text,
                                // which is pushed down 8 by its top margin.
                                Text = "\uF03E",
                                FontFamily = iconFont,
                                FontSize = 48,
                                [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                                HorizontalAlignment = HorizontalAlignment.Center
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("Type"),
                                FontSize = 14,
                                Margin = new Thickness(0, 8, 0, 0),
                                [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                                HorizontalAlignment = HorizontalAlignment.Center
                            }
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            // The name wraps instead of trimming. With the panel 350 wide and the
                            // details margin of 20 on each side, it wraps at about 310 wide.
                            [!TextBlock.TextProperty] = new Binding("Name"),
                            FontSize = 18,
                            FontWeight = FontWeight.SemiBold,
                            [!TextBlock.ForegroundProperty] = Resource("PrimaryTextBrush"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new Border
                                {
                                    // Two badges made by CreateBadgeText: Type on the themed
                                    // accent brush, and BaseModel on a fixed colour. Both badges
                                    // use white text.
                                    [!Border.BackgroundProperty] = Resource("AccentBrush"),
                                    CornerRadius = new CornerRadius(4),
                                    Padding = new Thickness(8, 4),
                                    Child = CreateBadgeText("Type")
                                },
                                new Border
                                {
                                    Background = new ImmutableSolidColorBrush(0xFF6366F1),
                                    CornerRadius = new CornerRadius(4),
                                    Padding = new Thickness(8, 4),
                                    Child = CreateBadgeText("BaseModel")
                                }
                            }
                        }
                    }
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new Border
                        {
                            // A 32 × 32 square with corner radius 16 (half its side) forms a
                            // circle. ClipToBounds keeps the centred glyph inside that shape.
                            Width = 32,
                            Height = 32,
                            CornerRadius = new CornerRadius(16),
                            ClipToBounds = true,
                            [!Border.BackgroundProperty] = Resource("AppBackgroundBrush"),
                            Child = new TextBlock
                            {
                                Text = "\uF007",
                                FontFamily = iconFont,
                                FontSize = 16,
                                [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        },
                        new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Bound CreatorName on top, and a fixed "Creator" caption
                                    // underneath in the smaller tertiary style.
                                    [!TextBlock.TextProperty] = new Binding("CreatorName"),
                                    FontWeight = FontWeight.Medium,
                                    FontSize = 13
                                },
                                new TextBlock
                                {
                                    Text = "Creator",
                                    FontSize = 11,
                                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                                }
                            }
                        }
                    }
                },
                new Border
                {
                    [!Border.BackgroundProperty] = Resource("AppBackgroundBrush"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(15),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                        RowDefinitions = new RowDefinitions("Auto,Auto"),
                        RowSpacing = 10,
                        Children =
                        {
                            CreateStat("Downloads", new Binding("DownloadCountDisplay"), 0, 0),
                            CreateStat("Rating", new Binding("RatingDisplay"), 0, 1),
                            CreateStat("Favorites", new Binding("FavoriteCount") { StringFormat = "{0:N0}" }, 1, 0),
                            CreateStat("File Size", new Binding("FileSizeDisplay"), 1, 1)
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSectionLabel("Version"),
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("VersionName"),
                            FontSize = 14
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 4,
                    [!Visual.IsVisibleProperty] = new Binding("HasTrainedWords"),
                    Children =
                    {
                        CreateSectionLabel("Trigger Words"),
                        new Border
                        {
                            [!Border.BackgroundProperty] = Resource("AppBackgroundBrush"),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(10),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("TrainedWordsDisplay"),
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap,
                                FontFamily = new FontFamily("Consolas,Monaco,Courier New")
                            }
                        }
                    }
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSectionLabel("Tags"),
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Tags"),
                            ItemsPanel = TagTemplates.TagPanel,
                            ItemTemplate = TagTemplates.TagChip
                        }
                    }
                },
                addToLibraryButton
            }
        };

        // Width is fixed at 350 and visibility follows IsDetailPanelOpen, so the root grid's Auto
        // column collapses when the panel is hidden. Padding 0 leaves spacing to the inner
        // elements' margins.
        return new Border
        {
            [Grid.ColumnProperty] = 1,
            Width = 350,
            [!Border.BackgroundProperty] = Resource("CardBackgroundBrush"),
            [!Visual.IsVisibleProperty] = new Binding("IsDetailPanelOpen"),
            Margin = new Thickness(15, 0, 0, 0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0),
            Child = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 0,
                    Children =
                    {
                        new Button
                        {
                            // Runs CloseDetailPanelCommand on the view model, because this button
                            // sits outside the ModelDetail-rooted stack. It is right-aligned with
                            // a borderless, flat look.
                            [!Button.CommandProperty] = new Binding("CloseDetailPanelCommand"),
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                            BorderThickness = new Thickness(0),
                            Margin = new Thickness(10, 10, 10, 0),
                            Padding = new Thickness(8),
                            CornerRadius = new CornerRadius(4),
                            Content = new TextBlock
                            {
                                Text = "\uF00D",
                                FontFamily = iconFont,
                                FontSize = 14,
                                [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                            }
                        },
                        details,
                        new Border
                        {
                            [!Visual.IsVisibleProperty] = new Binding("ModelDetail") { Converter = ObjectConverters.IsNull },
                            Padding = new Thickness(40),
                            Child = new StackPanel
                            {
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // Shown while ModelDetail is null, in the place where the
                                        // details stack would be, using the same spinning-class
                                        // glyph as the search indicator.
                                        Text = "\uF110",
                                        FontFamily = iconFont,
                                        FontSize = 24,
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        Classes = { "spinning" },
                                        [!TextBlock.ForegroundProperty] = Resource("AccentBrush")
                                    },
                                    new TextBlock
                                    {
                                        Text = "Loading details...",
                                        FontSize = 12,
                                        Margin = new Thickness(0, 10, 0, 0),
                                        [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Returns white, size-11 medium text bound to path. The path resolves against whatever
    /// DataContext the badge inherits, which in the detail panel is ModelDetail.
    /// </summary>
    private static TextBlock CreateBadgeText(string path)
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
    }

    /// <summary>
    /// A fixed caption in the shared section-label style used above Version, Trigger Words and
    /// Tags.
    /// </summary>
    private static TextBlock CreateSectionLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
        };
    }

    /// <summary>
    /// One cell of the stats grid: a small fixed label above a larger value driven by valueBinding.
    /// Row and column place it in the 2 × 2 grid, so the calls lay out Downloads (0,0), Rating
    /// (0,1), Favorites (1,0) and File Size (1,1). Favorites uses "{0:N0}", so 12345 shows with
    /// digit grouping in the current culture, e.g. "12,345".
    /// </summary>
    private static Control CreateStat(string label, Binding valueBinding, int row, int column)
    {
        return new StackPanel
        {
            [Grid.RowProperty] = row,
            [Grid.ColumnProperty] = column,
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    // The caption is the literal label text in the tertiary brush at size 11,
                    // above the 16-size value.
                    Text = label,
                    FontSize = 11,
                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush")
                },
                new TextBlock
                {
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.TextProperty] = valueBinding
                }
            }
        };
    }

    /// <summary>
    /// One result card (bound to a CivitaiModelItem): a preview area with the model type, an NSFW
    /// overlay and a type badge, then name, creator, downloads, rating, favourites and tags. A
    /// press anywhere on the card opens its details.
    /// </summary>
    private Control BuildModelCard()
    {
        // Each card is 200 wide with 12 margin on the right and bottom, so it takes 212
        // horizontally in the items panel. A corner radius of 8 with ClipToBounds clips the
        // preview and text to the rounded outline, and the hand cursor marks the whole card as
        // pressable.
        var card = new Border
        {
            [!Border.BackgroundProperty] = Resource("CardBackgroundBrush"),
            CornerRadius = new CornerRadius(8),
            Width = 200,
            Margin = new Thickness(0, 0, 12, 12),
            Cursor = new Cursor(StandardCursorType.Hand),
            ClipToBounds = true,
            Child = new StackPanel
            {
                Children =
                {
                    new Border
                    {
                        // Children of this Panel overlap in order. The glyph-and-type placeholder
                        // comes first, the full-size NSFW overlay shows only when IsNsfw is true,
                        // and the top-left Type badge is drawn last so it stays above the overlay.
                        // The (8,8,0,0) corners match the card's rounded top.
                        Height = 150,
                        CornerRadius = new CornerRadius(8, 8, 0, 0),
                        ClipToBounds = true,
                        [!Border.BackgroundProperty] = Resource("AppBackgroundBrush"),
                        Child = new Panel
                        {
                            Children =
                            {
                                new StackPanel
                                {
                                    // The placeholder is centred in the 150-high preview and shows
                                    // the item's Type below a 32-size glyph.
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The font comes from the dynamic IconFontFamily
                                            // resource because BuildModelCard receives no font
                                            // parameter. It resolves through the card's own
                                            // position in the tree, and no FontFamily.Default
                                            // fallback is written here.
                                            Text = "\uF03E",
                                            [!TextBlock.FontFamilyProperty] = Resource("IconFontFamily"),
                                            FontSize = 32,
                                            [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                                            HorizontalAlignment = HorizontalAlignment.Center
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("Type"),
                                            FontSize = 11,
                                            Margin = new Thickness(0, 4, 0, 0),
                                            [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                                            HorizontalAlignment = HorizontalAlignment.Center
                                        }
                                    }
                                },
                                new Border
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("IsNsfw"),
                                    Background = new ImmutableSolidColorBrush(0x80000000),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                    VerticalAlignment = VerticalAlignment.Stretch,
                                    Child = new TextBlock
                                    {
                                        Text = "NSFW",
                                        FontWeight = FontWeight.Bold,
                                        FontSize = 12,
                                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                },
                                new Border
                                {
                                    Background = new ImmutableSolidColorBrush(0x80000000),
                                    CornerRadius = new CornerRadius(4),
                                    Padding = new Thickness(6, 3),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(8),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("Type"),
                                        FontSize = 10,
                                        FontWeight = FontWeight.Medium,
                                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
                                    }
                                }
                            }
                        }
                    },
                    new StackPanel
                    {
                        Margin = new Thickness(12),
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                // The name is trimmed to a single line with an ellipsis inside the
                                // 176 content width (200 less 12 margin each side). The tooltip
                                // binds the same Name, so the full text is still available on
                                // hover.
                                [!TextBlock.TextProperty] = new Binding("Name"),
                                [!ToolTip.TipProperty] = new Binding("Name"),
                                FontWeight = FontWeight.SemiBold,
                                FontSize = 13,
                                [!TextBlock.ForegroundProperty] = Resource("PrimaryTextBrush"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                MaxLines = 1
                            },
                            new TextBlock
                            {
                                FontSize = 11,
                                [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                                Inlines = new InlineCollection
                                {
                                    new Run { Text = "by " },
                                    new Run { [!Run.TextProperty] = new Binding("CreatorName"), FontWeight = FontWeight.Medium }
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 12,
                                Margin = new Thickness(0, 4, 0, 0),
                                Children =
                                {
                                    CreateCardStat("\uF019", null, new Binding("DownloadCountDisplay")),
                                    CreateCardStat("\uF005", new ImmutableSolidColorBrush(0xFFF59E0B), new Binding("RatingDisplay")),
                                    CreateCardStat("\uF004", new ImmutableSolidColorBrush(0xFFEC4899), new Binding("FavoriteCount") { StringFormat = "{0:N0}" })
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("TagsDisplay"),
                                [!Visual.IsVisibleProperty] = new Binding("TagsDisplay") { Converter = StringConverters.IsNotNullOrEmpty },
                                FontSize = 10,
                                [!TextBlock.ForegroundProperty] = Resource("LocationBrush"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                MaxLines = 1
                            }
                        }
                    }
                }
            }
        };
        // Listening on both Bubble and Direct means a press on any child element bubbles up to
        // this one handler. Without handledEventsToo, presses already marked handled below are not
        // delivered. Each templated card gets its own subscription, and its DataContext is the
        // CivitaiModelItem it was built for.
        card.AddHandler(PointerPressedEvent, ModelCard_PointerPressed, RoutingStrategies.Bubble | RoutingStrategies.Direct);
        // Returned to the FuncDataTemplate, which calls BuildModelCard again for every item, so no
        // controls are shared between cards.
        return card;
    }

    /// <summary>
    /// An icon glyph (tertiary brush unless a fixed colour is given) beside a bound value.
    /// </summary>
    private static Control CreateCardStat(string glyph, IBrush? iconBrush, Binding valueBinding)
    {
        // The glyph uses the dynamic IconFontFamily resource at size 10, centred vertically
        // against the size-11 value beside it.
        var icon = new TextBlock
        {
            Text = glyph,
            [!TextBlock.FontFamilyProperty] = Resource("IconFontFamily"),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The download stat passes null and the rating and favourite stats pass fixed brushes, so
        // only the download glyph follows the theme.
        if (iconBrush != null)
        {
            // A fixed brush set directly as a local value, which does not change with the theme.
            icon.Foreground = iconBrush;
        }
        else
        {
            // With no brush supplied, the glyph binds to TertiaryTextBrush, matching the value
            // text next to it.
            icon[!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush");
        }

        // Glyph and value side by side with 4 spacing. The value binding is applied as given,
        // including any StringFormat the caller set, such as N0 for favourites.
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                icon,
                new TextBlock
                {
                    FontSize = 11,
                    [!TextBlock.ForegroundProperty] = Resource("TertiaryTextBrush"),
                    [!TextBlock.TextProperty] = valueBinding
                }
            }
        };
    }
}
