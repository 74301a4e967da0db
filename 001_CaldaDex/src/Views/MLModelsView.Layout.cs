/*
 * Builds the whole view in code rather than markup: a row of three equal-width summary cards, then
 * two collapsible sections, all stacked in one scrolling panel that becomes the view's content.
 * Data bindings use string paths that resolve against the inherited DataContext, so the view model
 * has to expose those property and command names. Colors, corner radii and paddings come from
 * named resources through BindResource, which keeps them live when resources change. The helpers
 * near the end of the file are shared by every card, header and filter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CaldaDex.Views;

public partial class MLModelsView : UserControl
{
    /// <summary>
    /// Cards get their column from CreateCard, so they can be added in any order. The grid's three
    /// star columns split the width equally.
    /// </summary>
    private static void InitializeComponent(MLModelsView rootView)
    {
        var summaryGrid = new Grid();
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryGrid.Children.Add(CreateDeployedModelsCard());
        summaryGrid.Children.Add(CreateLibraryModelsCard());
        summaryGrid.Children.Add(CreateDeploymentCostCard());

        var mainPanel = new StackPanel
        {
            Margin = new Thickness(30, 20, 30, 20),
            Spacing = 20
        };
        mainPanel.Children.Add(summaryGrid);
        mainPanel.Children.Add(CreateLibraryModelsExpander());
        mainPanel.Children.Add(CreateActiveDeploymentsExpander());

        rootView.Content = new ScrollViewer { Content = mainPanel };
    }

    private static Border CreateDeployedModelsCard()
    {
        // Header, count and detail line stack vertically. The count and detail update through
        // bindings, while the header text stays fixed.
        var content = new StackPanel();
        content.Children.Add(CreateCardHeader("\uf135", "Deployed Models"));
        content.Children.Add(CreateBoundText("DeployedModelsCount", 24, "PrimaryTextBrush", FontWeight.Bold));
        content.Children.Add(CreateBoundText("DeploymentSummaryDetail", 12, "SuccessBrush"));
        // Outer margins are 0/8, 4/4 and 8/0, so neighbouring cards end up 12 units apart on both
        // sides of the middle card.
        return CreateCard(0, new Thickness(0, 0, 8, 0), content);
    }

    private static Border CreateLibraryModelsCard()
    {
        // This card uses a plain label instead of CreateCardHeader, and its bottom margin adds the
        // space below the title.
        var title = CreateLabel("📚 Library Models", 14, "TertiaryTextBrush");
        title.Margin = new Thickness(0, 0, 0, 5);

        var content = new StackPanel();
        content.Children.Add(title);
        content.Children.Add(CreateBoundText("LibraryModelsCount", 24, "PrimaryTextBrush", FontWeight.Bold));
        content.Children.Add(CreateLabel("available to deploy", 12, "SecondaryTextBrush"));
        return CreateCard(1, new Thickness(4, 0, 4, 0), content);
    }

    private static Border CreateDeploymentCostCard()
    {
        var content = new StackPanel();
        content.Children.Add(CreateCardHeader("\uf51e", "Deployment Cost"));
        // With the format string, a cost of 1.5 displays as "$1.50/hour", since F2 always keeps
        // two decimal places.
        content.Children.Add(CreateBoundText("ActiveDeploymentCost", 24, "PrimaryTextBrush", FontWeight.Bold, "${0:F2}/hour"));
        content.Children.Add(CreateLabel("active deployments", 12, "SecondaryTextBrush"));
        return CreateCard(2, new Thickness(8, 0, 0, 0), content);
    }

    private static Border CreateCard(int column, Thickness margin, Control child)
    {
        var card = new Border
        {
            Margin = margin,
            Child = child
        };
        // The column is an attached property, so it only matters because the card is placed inside
        // the summary grid.
        Grid.SetColumn(card, column);
        BindResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
        // These keys resolve to a CornerRadius and a Thickness rather than brushes, so
        // BindResource is not limited to colors.
        BindResource(card, Border.CornerRadiusProperty, "LargeCornerRadius");
        BindResource(card, Decorator.PaddingProperty, "LargePadding");
        return card;
    }

    private static StackPanel CreateCardHeader(string glyph, string title)
    {
        var icon = CreateIcon(glyph, 14);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The icon uses the same brush key as the title so both parts of the header always match.
        BindResource(icon, TextBlock.ForegroundProperty, "TertiaryTextBrush");

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                icon,
                CreateLabel(title, 14, "TertiaryTextBrush")
            }
        };
    }

    private static Expander CreateLibraryModelsExpander()
    {
        var expander = new Expander();
        // The open or closed state follows the view model flag, and the view model can open or
        // close the section itself.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsAvailableModelsExpanded"));
        expander.Classes.Add("card-expander");

        var title = new TextBlock
        {
            Text = "Library Models",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(title, TextBlock.ForegroundProperty, "HeaderForegroundBrush");

        var addIcon = CreateIcon("\uf067", 12);
        addIcon.VerticalAlignment = VerticalAlignment.Center;

        var addButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 10, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    addIcon,
                    new TextBlock
                    {
                        Text = "Add Model",
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
        addButton.Bind(Button.CommandProperty, new Binding("ImportModelCommand"));
        BindResource(addButton, Button.BackgroundProperty, "AccentBrush");
        BindResource(addButton, Button.ForegroundProperty, "CardBackgroundBrush");

        // Title and button share the grid's single cell. The button's right alignment pushes it to
        // the far edge while the title stays on the left.
        var header = new Border
        {
            Child = new Grid { Children = { title, addButton } }
        };
        BindResource(header, Decorator.PaddingProperty, "LargePadding");
        expander.Header = header;

        var searchButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(5),
            Content = CreateIcon("\uf002", 14)
        };
        searchButton.Bind(Button.CommandProperty, new Binding("SearchModelsCommand"));

        // The search button sits inside the text box's right edge and runs the search command.
        // Typing alone only updates SearchQuery, because Text binds two-way by default.
        var searchBox = new TextBox
        {
            Watermark = "Search models by name, description, or tags...",
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 15),
            InnerRightContent = searchButton
        };
        // This explicit row index is needed; without it the search box and the filters would
        // overlap in row 0.
        Grid.SetRow(searchBox, 0);
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchQuery"));

        var filters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 15,
            Children =
            {
                CreateFilter("Category", "Categories", "SelectedCategory"),
                CreateFilter("Framework", "Frameworks", "SelectedFramework")
            }
        };
        Grid.SetRow(filters, 1);

        var searchGrid = new Grid();
        searchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        searchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        searchGrid.Children.Add(searchBox);
        searchGrid.Children.Add(filters);

        // The template ignores both of its arguments and builds a new control for each item. The
        // ItemsControl sets that control's DataContext to the item, so bindings inside it resolve
        // per model.
        var modelsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildModelItem())
        };
        modelsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableModels"));

        // MaxHeight 600 keeps a long list from growing the section past that height; the inner
        // ScrollViewer scrolls anything beyond it.
        expander.Content = new ScrollViewer
        {
            MaxHeight = 600,
            Content = new StackPanel
            {
                Spacing = 20,
                Margin = new Thickness(20),
                Children = { searchGrid, modelsList }
            }
        };
        return expander;
    }

    private static Expander CreateActiveDeploymentsExpander()
    {
        var expander = new Expander();
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsDeployedModelsExpanded"));
        expander.Classes.Add("card-expander");

        var title = new TextBlock
        {
            Text = "Active Deployments",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(title, TextBlock.ForegroundProperty, "HeaderForegroundBrush");

        var header = new Border { Child = title };
        BindResource(header, Decorator.PaddingProperty, "LargePadding");
        expander.Header = header;

        // The cast is needed because the template delegate has to return a Control.
        var groupsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)DeploymentGroupTemplates.BuildDeploymentGroupCard())
        };
        // Each group in DeploymentGroups becomes one card, in the collection's order.
        groupsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DeploymentGroups"));

        expander.Content = new ScrollViewer
        {
            MaxHeight = 600,
            Content = new StackPanel
            {
                Spacing = 15,
                Margin = new Thickness(20),
                Children = { groupsList }
            }
        };
        return expander;
    }

    /// <summary>
    /// itemsPath names the collection the ComboBox shows, and selectedPath names the view model
    /// property that receives the chosen entry.
    /// </summary>
    private static StackPanel CreateFilter(string label, string itemsPath, string selectedPath)
    {
        var caption = CreateLabel(label, 12, "TertiaryTextBrush");
        caption.Margin = new Thickness(0, 0, 0, 5);

        var comboBox = new ComboBox { MinWidth = 130 };
        comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        comboBox.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath));

        return new StackPanel { Children = { caption, comboBox } };
    }

    /// <summary>
    /// The glyph only shows as an icon once the IconFontFamily resource supplies the font. Without
    /// it the raw characters render in the default font.
    /// </summary>
    private static TextBlock CreateIcon(string glyph, double fontSize)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontSize = fontSize
        };
        BindResource(icon, TextBlock.FontFamilyProperty, "IconFontFamily");
        return icon;
    }

    private static TextBlock CreateLabel(string text, double fontSize, string foregroundKey)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = fontSize
        };
        BindResource(label, TextBlock.ForegroundProperty, foregroundKey);
        return label;
    }

    /// <summary>
    /// Weight and format are applied only when given, so omitted arguments keep the TextBlock and
    /// binding defaults.
    /// </summary>
    private static TextBlock CreateBoundText(string path, double fontSize, string foregroundKey, FontWeight? fontWeight = null, string? stringFormat = null)
    {
        var text = new TextBlock { FontSize = fontSize };
        if (fontWeight.HasValue)
        {
            text.FontWeight = fontWeight.Value;
        }
        var binding = new Binding(path);
        if (stringFormat != null)
        {
            binding.StringFormat = stringFormat;
        }
        text.Bind(TextBlock.TextProperty, binding);
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // The observable yields the value for the key from the control's resource lookup and
        // pushes a new one when it changes. Restyling therefore needs no rebuild of the tree.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
