/*
 * Builds the services screen entirely in code. InitializeComponent registers value converters,
 * then stacks a summary grid and two collapsible card sections inside a scroll viewer. Every value
 * shown comes from bindings to DataContext properties by name: counts, balances, search text,
 * categories, commands and collections. Brushes, padding and corner radii come from resource keys
 * through SetDynamicResource, so they follow later resource changes. Each server group item is
 * built by CreateServerGroupExpander and each subscription item by BuildSubscriptionCard.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using CaldaDex.Converters;
using CaldaDex.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media;

namespace CaldaDex.Views;

public partial class ServicesView : UserControl
{
    /// <summary>
    /// The converters go into this control's own Resources before any child is built, so bindings
    /// in descendants can find them by key. Resources.Add behaves like a dictionary add, so running
    /// this twice on one instance would meet keys that already exist.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.Add("ExpirationToBorderConverter", new ExpirationToBorderConverter());
        Resources.Add("ExpirationToBackgroundConverter", new ExpirationToBackgroundConverter());
        Resources.Add("ExpirationToColorConverter", new ExpirationToColorConverter());
        Resources.Add("ExpirationToWarningBackgroundConverter", new ExpirationToWarningBackgroundConverter());
        Resources.Add("ExpirationToWarningTextConverter", new ExpirationToWarningTextConverter());
        Resources.Add("StringToVisibilityConverter", new StringToBoolConverter());
        Resources.Add("TupleConverter", new TupleConverter());

        var content = new StackPanel { Margin = new Thickness(30, 20, 30, 20), Spacing = 20 };
        content.Children.Add(CreateSummaryGrid());
        content.Children.Add(CreateAvailableServicesExpander());
        content.Children.Add(CreateActiveSubscriptionsExpander());

        Content = new ScrollViewer { Content = content };
    }

    /// <summary>
    /// Two equal star columns each hold one card. The 8-pixel inner margins on the two cards add up
    /// to a 16-pixel gap between them.
    /// </summary>
    private Grid CreateSummaryGrid()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };

        var subscriptionsPanel = new StackPanel();
        subscriptionsPanel.Children.Add(CreateCardHeader("\uF525", "Active Services"));

        var countText = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold };
        // The path is resolved against the DataContext that the text block inherits from this
        // view, so the number updates whenever the view model raises a change for that property.
        countText.Bind(TextBlock.TextProperty, new Binding("ActiveSubscriptionsCount"));
        SetDynamicResource(countText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        subscriptionsPanel.Children.Add(countText);

        var countLabel = new TextBlock { Text = "subscriptions", FontSize = 12 };
        SetDynamicResource(countLabel, TextBlock.ForegroundProperty, "SuccessBrush");
        subscriptionsPanel.Children.Add(countLabel);

        var subscriptionsCard = CreateCard(new Thickness(0, 0, 8, 0), subscriptionsPanel);
        Grid.SetColumn(subscriptionsCard, 0);
        grid.Children.Add(subscriptionsCard);

        var creditsPanel = new StackPanel();
        creditsPanel.Children.Add(CreateCardHeader("\uF09D", "Available Credits"));

        var balancesPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // The F2 format fixes two decimals, so a balance of 12.5 shows as "12.50 USD" and 0 shows
        // as "0.00 USD".
        balancesPanel.Children.Add(CreateBalanceText("ManagedUsdcBalance", "{0:F2} USD"));
        balancesPanel.Children.Add(CreateBalanceText("ManagedEurcBalance", "{0:F2} EUR"));
        balancesPanel.Children.Add(CreateBalanceText("ManagedXlmBalance", "{0:F2} XLM"));
        creditsPanel.Children.Add(balancesPanel);

        var accountsText = new TextBlock { FontSize = 12 };
        // For a count of 3 the text reads "3 managed account(s)". The "(s)" keeps the same wording
        // for one account or many.
        accountsText.Bind(TextBlock.TextProperty, new Binding("ManagedAccountCount") { StringFormat = "{0} managed account(s)" });
        SetDynamicResource(accountsText, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        creditsPanel.Children.Add(accountsText);

        var creditsCard = CreateCard(new Thickness(8, 0, 0, 0), creditsPanel);
        Grid.SetColumn(creditsCard, 1);
        grid.Children.Add(creditsCard);

        return grid;
    }

    /// <summary>
    /// The section is laid out top to bottom as a search box, then a row with the category filter
    /// and the import button, then the list of server groups.
    /// </summary>
    private Expander CreateAvailableServicesExpander()
    {
        var panel = new StackPanel { Spacing = 20, Margin = new Thickness(20) };

        var searchGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };

        var searchButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(5),
            Content = CreateIcon("\uF002", 14)
        };
        // The search button sits inside the text box through InnerRightContent. Clicking it runs
        // SearchServicesCommand against whatever SearchQuery currently holds.
        searchButton.Bind(Button.CommandProperty, new Binding("SearchServicesCommand"));

        var searchBox = new TextBox
        {
            Watermark = "Search services by name, category, or provider...",
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 15),
            InnerRightContent = searchButton
        };
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchQuery"));
        Grid.SetRow(searchBox, 0);
        searchGrid.Children.Add(searchBox);

        // The star column takes the filters and the Auto column sizes to the import button, which
        // pushes the button to the right edge.
        var filterGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetRow(filterGrid, 1);

        var categoryLabel = new TextBlock { Text = "Category", FontSize = 12, Margin = new Thickness(0, 0, 0, 5) };
        SetDynamicResource(categoryLabel, TextBlock.ForegroundProperty, "TertiaryTextBrush");

        var categoryBox = new ComboBox { MinWidth = 130 };
        categoryBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categories"));
        categoryBox.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedCategory"));

        var categoryPanel = new StackPanel();
        categoryPanel.Children.Add(categoryLabel);
        categoryPanel.Children.Add(categoryBox);

        var filtersPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 15 };
        Grid.SetColumn(filtersPanel, 0);
        filtersPanel.Children.Add(categoryPanel);
        filterGrid.Children.Add(filtersPanel);

        var importContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var importIcon = CreateIcon("\uF019", 14);
        importIcon.VerticalAlignment = VerticalAlignment.Center;
        importContent.Children.Add(importIcon);
        importContent.Children.Add(new TextBlock { Text = "Import Services", VerticalAlignment = VerticalAlignment.Center });

        var importButton = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(15, 8),
            CornerRadius = new CornerRadius(6),
            Content = importContent
        };
        importButton.Bind(Button.CommandProperty, new Binding("ImportServicesCommand"));
        SetDynamicResource(importButton, Button.BackgroundProperty, "AccentBrush");
        SetDynamicResource(importButton, Button.ForegroundProperty, "CardBackgroundBrush");

        // Bottom alignment lines the button up with the combo box rather than with the "Category"
        // label above it.
        var importPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(importPanel, 1);
        importPanel.Children.Add(importButton);
        filterGrid.Children.Add(importPanel);

        searchGrid.Children.Add(filterGrid);
        panel.Children.Add(searchGrid);

        // The template ignores both lambda arguments and builds a fresh expander for each item.
        // The expander picks up that ServerGroupViewModel as its DataContext, and the generic type
        // limits the template to items of that type.
        var serverGroupsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ServerGroupViewModel>((_, _) => CreateServerGroupExpander())
        };
        serverGroupsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ServerGroups"));
        panel.Children.Add(serverGroupsList);

        return CreateCardExpander("IsAvailableServicesExpanded", "Available Services", panel);
    }

    private Expander CreateActiveSubscriptionsExpander()
    {
        var panel = new StackPanel { Spacing = 20, Margin = new Thickness(20) };

        // The items flow in a wrap panel, so cards fill each row and then continue on the next.
        // The template accepts any item type.
        var subscriptionsList = new ItemsControl
        {
            ItemsPanel = CreateWrapItemsPanelTemplate(),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSubscriptionCard())
        };
        subscriptionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("PurchasedSubscriptions"));
        panel.Children.Add(subscriptionsList);

        var emptyContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 10 };

        var emptyIcon = CreateIcon("\uF075", 48);
        emptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        emptyIcon.Opacity = 0.3;
        emptyContent.Children.Add(emptyIcon);

        var emptyTitle = new TextBlock
        {
            Text = "No purchased subscriptions yet",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        SetDynamicResource(emptyTitle, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        emptyContent.Children.Add(emptyTitle);

        var emptyHint = new TextBlock
        {
            Text = "Purchased subscriptions and access will appear here after choosing from the Available Services",
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        SetDynamicResource(emptyHint, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        emptyContent.Children.Add(emptyHint);

        var emptyState = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(40, 20),
            Child = emptyContent
        };
        SetDynamicResource(emptyState, Border.BackgroundProperty, "AppBackgroundBrush");
        // The "!" operator turns Count into a boolean and negates it. A Count of 0 becomes true,
        // so the empty-state panel shows; a Count of 2 becomes false, so it hides. The list above
        // stays in place either way.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("!PurchasedSubscriptions.Count"));
        panel.Children.Add(emptyState);

        return CreateCardExpander("IsActiveSubscriptionsExpanded", "Active Subscriptions", panel);
    }

    /// <summary>
    /// The content is wrapped in a ScrollViewer capped at 600 pixels high, so a long list scrolls
    /// inside the expander instead of stretching the page. The "card-expander" class lets styles
    /// target these expanders. The open or closed state is bound to the property named by
    /// isExpandedPath.
    /// </summary>
    private static Expander CreateCardExpander(string isExpandedPath, string title, Control content)
    {
        var expander = new Expander
        {
            Header = CreateExpanderHeader(title),
            Content = new ScrollViewer { MaxHeight = 600, Content = content }
        };
        expander.Bind(Expander.IsExpandedProperty, new Binding(isExpandedPath));
        expander.Classes.Add("card-expander");
        return expander;
    }

    private static Border CreateExpanderHeader(string title)
    {
        var titleText = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold };
        SetDynamicResource(titleText, TextBlock.ForegroundProperty, "HeaderForegroundBrush");

        var header = new Border { Child = titleText };
        // The padding comes from the "LargePadding" resource rather than a fixed Thickness, so a
        // theme can change it.
        SetDynamicResource(header, Border.PaddingProperty, "LargePadding");
        return header;
    }

    private static Border CreateCard(Thickness margin, Control child)
    {
        var card = new Border { Margin = margin, Child = child };
        SetDynamicResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
        SetDynamicResource(card, Border.CornerRadiusProperty, "LargeCornerRadius");
        SetDynamicResource(card, Border.PaddingProperty, "LargePadding");
        return card;
    }

    /// <summary>
    /// This method is not static because CreateIcon reads resources through this instance.
    /// </summary>
    private StackPanel CreateCardHeader(string glyph, string title)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 5) };

        var icon = CreateIcon(glyph, 14);
        icon.VerticalAlignment = VerticalAlignment.Center;
        SetDynamicResource(icon, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        header.Children.Add(icon);

        var titleText = new TextBlock { Text = title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        SetDynamicResource(titleText, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        header.Children.Add(titleText);

        return header;
    }

    /// <summary>
    /// Both the binding path and the format are passed in, so every balance shares the same size,
    /// weight and brush.
    /// </summary>
    private static TextBlock CreateBalanceText(string path, string format)
    {
        var balanceText = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        balanceText.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        SetDynamicResource(balanceText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        return balanceText;
    }

    /// <summary>
    /// If "IconFontFamily" is missing or is not a FontFamily, the glyph keeps the inherited font
    /// and may not show as an icon.
    /// </summary>
    private TextBlock CreateIcon(string glyph, double fontSize)
    {
        var icon = new TextBlock { Text = glyph, FontSize = fontSize };
        // This lookup happens once, when the icon is built. Unlike SetDynamicResource, a later
        // change to the resource does not reach icons that already exist.
        if (FindStaticResource("IconFontFamily") is FontFamily fontFamily)
        {
            icon.FontFamily = fontFamily;
        }
        return icon;
    }

    /// <summary>
    /// The search starts in this control's resource scope and falls back to the application
    /// resources. It returns null when neither has the key or when there is no current application.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (this.TryFindResource(key, out var value))
        {
            return value;
        }
        return Application.Current?.FindResource(key);
    }

    private static void SetDynamicResource(Control control, AvaloniaProperty property, string key)
    {
        // GetResourceObservable produces the value found for the key and produces it again
        // whenever that resource changes, for example after a theme switch. Binding it to the
        // property keeps the control current without re-running this method.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
