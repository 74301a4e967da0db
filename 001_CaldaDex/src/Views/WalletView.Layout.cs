/*
 * Builds the wallet screen entirely in code as a vertical stack inside a scroll viewer: a
 * view-mode toggle, four summary cards, three action buttons, and collapsible account and
 * transaction lists. Every value shown comes from string-path bindings on the inherited
 * DataContext, and every color, corner radius and padding comes from a dynamic resource via
 * BindResource. The constructor runs InitializeComponent once, which calls the Create* helpers top
 * to bottom. A NameScope travels down to the sync icon, which registers itself by name before the
 * scope is attached to the view and completed.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace CaldaDex.Views;

public partial class WalletView : UserControl
{
    public WalletView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Sections appear on screen in the order they are added to root. The name scope must still be
    /// open when CreateTransactionsExpander registers "SyncIconBorder", so attaching and completing
    /// it come last.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new StackPanel { Margin = new Thickness(30, 20, 30, 20), Spacing = 20 };
        Content = new ScrollViewer { Content = root };

        root.Children.Add(CreateViewModeToggle());
        root.Children.Add(CreateSummaryCards());
        root.Children.Add(CreateActionButtons());
        root.Children.Add(CreateAccountsExpander());
        root.Children.Add(CreateTransactionsExpander(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The switch shows the same text in both states, so only its position signals the mode.
    /// </summary>
    private static Control CreateViewModeToggle()
    {
        var toggle = new ToggleSwitch { OnContent = "Simple View", OffContent = "Simple View" };
        // IsChecked and Command are both bound, so flipping the switch updates IsSimplifiedView
        // and also runs ToggleWalletViewModeCommand.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSimplifiedView"));
        toggle.Bind(Button.CommandProperty, new Binding("ToggleWalletViewModeCommand"));

        var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        panel.Children.Add(toggle);
        return panel;
    }

    private static Control CreateSummaryCards()
    {
        // Four equal star columns split the width evenly; each card says which column it takes.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

        // The outer cards have no outside margin and each inner edge gets 5, so neighbors sit 10
        // apart (5 right plus 5 left) and the row lines up with the sections below.
        grid.Children.Add(CreateSummaryCard(0, new Thickness(0, 0, 5, 0), "\uF155", "Total USD",
            "TotalUsdcBalance", "{0:F2} USD", "USDC (trustline-enabled accounts only)"));
        grid.Children.Add(CreateSummaryCard(1, new Thickness(5, 0, 5, 0), "\uF153", "Total EUR",
            "TotalEurcBalance", "{0:F2} EUR", "EURC (trustline-enabled accounts only)"));
        // Passing a null caption leaves this card with only a header and a value.
        grid.Children.Add(CreateSummaryCard(2, new Thickness(5, 0, 5, 0), "\uF51E", "Total XLM",
            "TotalBalance", "{0:F2} XLM", null));
        // With a null format the count is shown through the binding's default text conversion,
        // with no unit appended.
        grid.Children.Add(CreateSummaryCard(3, new Thickness(5, 0, 0, 0), "\uF080", "Recent Activity",
            "RecentTransactionsCount", null, "recent transactions"));

        return grid;
    }

    /// <summary>
    /// Builds one card as a header row (icon and label), a large bound value and an optional
    /// caption, all inside a rounded Border placed in the given grid column.
    /// </summary>
    private static Border CreateSummaryCard(int column, Thickness margin, string glyph, string label,
        string valuePath, string? valueFormat, string? caption)
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 5)
        };
        header.Children.Add(CreateIcon(glyph, "TertiaryTextBrush"));

        var labelText = new TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        BindResource(labelText, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        header.Children.Add(labelText);

        var valueText = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold };
        // A format such as "{0:F2} USD" turns a bound 12.5 into "12.50 USD". When the format is
        // null, StringFormat stays unset.
        var valueBinding = new Binding(valuePath);
        if (valueFormat != null)
            valueBinding.StringFormat = valueFormat;
        valueText.Bind(TextBlock.TextProperty, valueBinding);
        BindResource(valueText, TextBlock.ForegroundProperty, "PrimaryTextBrush");

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(valueText);

        // The caption line is added only when a caption is given, so a card without one is shorter
        // by a line.
        if (caption != null)
        {
            var captionText = new TextBlock { Text = caption, FontSize = 12 };
            BindResource(captionText, TextBlock.ForegroundProperty, "SecondaryTextBrush");
            content.Children.Add(captionText);
        }

        var card = new Border { Margin = margin, Child = content };
        // The column is an attached property, so it only takes effect once the card is a child of
        // the summary grid.
        Grid.SetColumn(card, column);
        BindResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
        BindResource(card, Border.CornerRadiusProperty, "LargeCornerRadius");
        BindResource(card, Decorator.PaddingProperty, "LargePadding");
        return card;
    }

    /// <summary>
    /// Each button gets its own style in its own Styles collection. The OfType&lt;Button&gt;
    /// selector then matches only that button, and the style's setters supply its command binding
    /// and colors.
    /// </summary>
    private static Control CreateActionButtons()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 15 };

        var createStyle = new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Button.CommandProperty, new Binding("CreateAccountCommand")),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 10, 15, 10)),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("MediumCornerRadius"))
            }
        };
        panel.Children.Add(CreateActionButton("\uF067", "CardBackgroundBrush", "Create Account", createStyle));

        // The import and external-account buttons use the outlined look: transparent fill with a
        // 1-pixel border in the same brush as the text.
        var importStyle = new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Button.CommandProperty, new Binding("ImportAccountCommand")),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 10, 15, 10)),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("MediumCornerRadius"))
            }
        };
        panel.Children.Add(CreateActionButton("\uF019", "ActionIconBrush", "Import Account", importStyle));

        var externalStyle = new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Button.CommandProperty, new Binding("AddExternalAccountCommand")),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentLightBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentLightBrush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 10, 15, 10)),
                new Setter(TemplatedControl.CornerRadiusProperty, new DynamicResourceExtension("MediumCornerRadius"))
            }
        };
        panel.Children.Add(CreateActionButton("\uF06E", "TertiaryTextBrush", "Add External Account", externalStyle));

        return panel;
    }

    /// <summary>
    /// The icon color is set directly on the icon TextBlock, so it can differ from the text, which
    /// takes the Foreground from the style.
    /// </summary>
    private static Button CreateActionButton(string glyph, string iconBrushKey, string text, Style style)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(CreateIcon(glyph, iconBrushKey));
        content.Children.Add(new TextBlock { Text = text, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });

        var button = new Button { Content = content };
        button.Styles.Add(style);
        return button;
    }

    /// <summary>
    /// The header is wrapped in a padded Border so the title lines up with the padding used inside
    /// the cards.
    /// </summary>
    private Expander CreateAccountsExpander()
    {
        var header = new Border { Child = CreateSectionTitle("Your Accounts") };
        BindResource(header, Decorator.PaddingProperty, "LargePadding");

        var accountsList = new ItemsControl
        {
            Padding = new Thickness(0, 0, 0, 20),
            ItemTemplate = CreateAccountItemTemplate()
        };
        // Each item in Accounts is rendered with the account row template.
        accountsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Accounts"));

        var expander = new Expander { Header = header, Content = accountsList };
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsAccountsExpanded"));
        // The "card-expander" class lets a class-based style selector target both section
        // expanders at once.
        expander.Classes.Add("card-expander");
        return expander;
    }

    /// <summary>
    /// Builds a header with the title and a right-aligned "View All" button in the same grid cell.
    /// The content places the sync status bar above the list bound to RecentTransactions.
    /// </summary>
    private Expander CreateTransactionsExpander(NameScope nameScope)
    {
        var headerGrid = new Grid();
        headerGrid.Children.Add(CreateSectionTitle("Recent Transactions"));

        var viewAllButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Content = "View All",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        BindResource(viewAllButton, TemplatedControl.ForegroundProperty, "AccentBrush");
        headerGrid.Children.Add(viewAllButton);

        var header = new Border { Child = headerGrid };
        BindResource(header, Decorator.PaddingProperty, "LargePadding");

        var transactionsList = new ItemsControl
        {
            Padding = new Thickness(0, 0, 0, 20),
            ItemTemplate = CreateTransactionItemTemplate()
        };
        transactionsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("RecentTransactions"));

        var content = new StackPanel();
        content.Children.Add(CreateSyncStatusBar(nameScope));
        content.Children.Add(transactionsList);

        var expander = new Expander { Header = header, Content = content };
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsTransactionsExpanded"));
        expander.Classes.Add("card-expander");
        return expander;
    }

    /// <summary>
    /// Lays out three columns, Auto | Star | Auto: the icon on the left, the status text filling
    /// the middle, and the percentage sized to its text on the right.
    /// </summary>
    private static Border CreateSyncStatusBar(NameScope nameScope)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        grid.Children.Add(CreateSyncIcon(nameScope));

        var statusPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(statusPanel, 1);

        var statusText = new TextBlock { FontSize = 14, FontWeight = FontWeight.Medium };
        statusText.Bind(TextBlock.TextProperty, new Binding("SyncStatusText"));
        BindResource(statusText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        statusPanel.Children.Add(statusText);

        var progressText = new TextBlock { FontSize = 12 };
        progressText.Bind(TextBlock.TextProperty, new Binding("CatchUpProgressText"));
        BindResource(progressText, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        // The progress line and the percentage both bind visibility to IsCatchingUpTransactions,
        // so outside catch-up only SyncStatusText is shown.
        progressText.Bind(Visual.IsVisibleProperty, new Binding("IsCatchingUpTransactions"));
        statusPanel.Children.Add(progressText);

        grid.Children.Add(statusPanel);

        var percentText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(percentText, 2);
        // F0 rounds to whole numbers, so a bound 42.6 shows as "43%".
        percentText.Bind(TextBlock.TextProperty, new Binding("CatchUpProgressPercent") { StringFormat = "{0:F0}%" });
        BindResource(percentText, TextBlock.ForegroundProperty, "AccentBrush");
        percentText.Bind(Visual.IsVisibleProperty, new Binding("IsCatchingUpTransactions"));
        grid.Children.Add(percentText);

        // A bottom-only border of 1 draws a divider between the status bar and the transaction
        // list.
        var bar = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
        BindResource(bar, Border.BackgroundProperty, "CardBackgroundBrush");
        BindResource(bar, Border.BorderBrushProperty, "BorderBrush");
        BindResource(bar, Decorator.PaddingProperty, "LargePadding");
        return bar;
    }

    /// <summary>
    /// Stacks two backgrounds and a glyph in one Panel. Which background shows depends on
    /// IsCatchingUpTransactions and IsSyncIdle. If both are false, both backgrounds are hidden and
    /// the outer border's accent fill shows through.
    /// </summary>
    private static Border CreateSyncIcon(NameScope nameScope)
    {
        var catchingUpBackground = new Border { CornerRadius = new CornerRadius(20) };
        catchingUpBackground.Bind(Visual.IsVisibleProperty, new Binding("IsCatchingUpTransactions"));
        BindResource(catchingUpBackground, Border.BackgroundProperty, "AccentBrush");

        // The style sits in the catching-up background's own Styles, so it animates only that
        // border. Its opacity runs 1 to 0.5 and back to 1 each second, repeating forever.
        var pulseStyle = new Style(x => x.OfType<Border>());
        pulseStyle.Animations.Add(new Animation
        {
            Duration = TimeSpan.FromSeconds(1),
            IterationCount = IterationCount.Infinite,
            Children =
            {
                new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new KeyFrame { Cue = new Cue(0.5d), Setters = { new Setter(Visual.OpacityProperty, 0.5d) } },
                new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
            }
        });
        catchingUpBackground.Styles.Add(pulseStyle);

        // The idle background is drawn at 0.8 opacity, so it looks slightly softer than the solid
        // accent behind it.
        var idleBackground = new Border { CornerRadius = new CornerRadius(20), Opacity = 0.8 };
        idleBackground.Bind(Visual.IsVisibleProperty, new Binding("IsSyncIdle"));
        BindResource(idleBackground, Border.BackgroundProperty, "SuccessBrush");

        var iconText = new TextBlock
        {
            FontSize = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White
        };
        iconText.Bind(TextBlock.TextProperty, new Binding("SyncStatusIcon"));
        // The glyph comes from the SyncStatusIcon binding and needs the icon font to render as an
        // icon.
        SetIconFont(iconText);

        var iconPanel = new Panel();
        iconPanel.Children.Add(catchingUpBackground);
        iconPanel.Children.Add(idleBackground);
        iconPanel.Children.Add(iconText);

        // A 40 by 40 box with a corner radius of 20 (half its size) renders as a circle.
        var syncIconBorder = new Border
        {
            Name = "SyncIconBorder",
            CornerRadius = new CornerRadius(20),
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 15, 0),
            Child = iconPanel
        };
        Grid.SetColumn(syncIconBorder, 0);
        // Registering the name lets this border be looked up by "SyncIconBorder" through the
        // view's name scope after InitializeComponent completes it.
        nameScope.Register("SyncIconBorder", syncIconBorder);

        // This style's selector needs both the Border type and the name "SyncIconBorder", so it
        // matches only this border and sets its accent background.
        syncIconBorder.Styles.Add(new Style(x => x.OfType<Border>().Name("SyncIconBorder"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"))
            }
        });

        return syncIconBorder;
    }

    /// <summary>
    /// The template ignores both of its arguments and builds a fresh row for each account. The
    /// row's bindings then resolve against that item, which becomes its DataContext.
    /// </summary>
    private FuncDataTemplate<object> CreateAccountItemTemplate() => new((_, _) => BuildAccountRow());

    /// <summary>
    /// Works the same way as the account template, building a fresh row for each recent
    /// transaction.
    /// </summary>
    private FuncDataTemplate<object> CreateTransactionItemTemplate() => new((_, _) => BuildTransactionRow());

    private static TextBlock CreateSectionTitle(string text)
    {
        var title = new TextBlock { Text = text, FontSize = 18, FontWeight = FontWeight.SemiBold };
        BindResource(title, TextBlock.ForegroundProperty, "HeaderForegroundBrush");
        return title;
    }

    /// <summary>
    /// Shared by the summary card headers and the action buttons, so their icons all have the same
    /// size and vertical centering.
    /// </summary>
    private static TextBlock CreateIcon(string glyph, string foregroundKey)
    {
        var icon = new TextBlock { Text = glyph, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        SetIconFont(icon);
        BindResource(icon, TextBlock.ForegroundProperty, foregroundKey);
        return icon;
    }

    /// <summary>
    /// The icon font is looked up once, when the control is built. Unlike BindResource, a later
    /// change to IconFontFamily does not update text that already exists.
    /// </summary>
    private static void SetIconFont(TextBlock textBlock)
    {
        // If there is no application, the key is missing, or the resource is not a FontFamily, the
        // TextBlock keeps its inherited font.
        if (Application.Current?.TryFindResource("IconFontFamily", out var resource) == true && resource is FontFamily fontFamily)
            textBlock.FontFamily = fontFamily;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        // The dynamic resource follows theme or resource changes after construction instead of
        // capturing one value.
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }
}
