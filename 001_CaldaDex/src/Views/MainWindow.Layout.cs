/*
 * Builds the main window's whole visual tree in code: window sizing and custom chrome first, then
 * a three-row root grid holding a title bar, a body and a status bar. InitializeComponent calls
 * the Create* builders in order. Each builder returns a detached element already placed in its
 * grid row or column, and the small static helpers give buttons, glyph icons and resource colours
 * a shared shape. Colours mostly come from dynamic resource keys, while content, visibility and
 * commands come from bindings resolved against the window's DataContext, so the layout keeps no
 * fields of its own. Named title-bar controls go into one NameScope, which is attached to the
 * window and completed only after every builder has run.
 */
using CaldaDex.Services;
using CaldaDex.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Logging;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System;

namespace CaldaDex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// NoChrome together with BorderOnly leaves the window with just a border, so the first
    /// 32-pixel grid row serves as the title bar. The name scope is created first and passed to
    /// CreateTitleBar, which registers named controls in it. Only after all three rows exist is the
    /// scope attached to the window and completed, so lookups by name see the full set.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CaldaDex/Assets/brilevo-logo.png")));
        this.Bind(TitleProperty, new Binding("Title"));
        Width = 1200;
        Height = 800;
        MinWidth = 800;
        MinHeight = 600;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        ExtendClientAreaTitleBarHeightHint = -1;
        SystemDecorations = SystemDecorations.BorderOnly;

        var rootGrid = new Grid { RowDefinitions = new RowDefinitions("32,*,Auto") };
        Content = rootGrid;

        rootGrid.Children.Add(CreateTitleBar(nameScope));
        rootGrid.Children.Add(CreateBody());
        rootGrid.Children.Add(CreateStatusBar());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// With columns Auto,*,Auto, the logo/title panel and the button panel take only the width they
    /// need, and the middle drag area absorbs the rest.
    /// </summary>
    private Border CreateTitleBar(NameScope nameScope)
    {
        var titleBar = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(titleBar, 0);
        BindResource(titleBar, Border.BackgroundProperty, "HeaderBackgroundBrush");
        BindResource(titleBar, Border.BorderBrushProperty, "BorderBrush");

        var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        titleBar.Child = titleGrid;

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 0);
        var logoIcon = CreateIcon("\uF0E7", 14);
        logoIcon.Margin = new Thickness(0, 0, 8, 0);
        BindResource(logoIcon, TextBlock.ForegroundProperty, "WarningIconBrush");
        titlePanel.Children.Add(logoIcon);
        var titleText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(titleText, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        titlePanel.Children.Add(titleText);
        titleGrid.Children.Add(titlePanel);

        // A Transparent background, unlike a null one, makes the border hit-testable, so pointer
        // input over the empty middle region lands on it. It is named and registered so it can be
        // found by name through the window's scope.
        var dragArea = new Border { Name = "TitleBarDragArea", Background = Brushes.Transparent };
        Grid.SetColumn(dragArea, 1);
        nameScope.Register("TitleBarDragArea", dragArea);
        titleGrid.Children.Add(dragArea);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(buttonPanel, 2);

        var homeButton = CreateTitleBarButton("Home");
        homeButton.Bind(Button.CommandProperty, new Binding("NavigateHomeCommand"));
        // The "!" prefix negates the bound bool, so Home and Settings appear only while the
        // navigation sidebar is hidden. The sidebar binds the same property without negation, so
        // exactly one of the two navigation routes is on screen at a time.
        homeButton.Bind(IsVisibleProperty, new Binding("!IsNavSidebarVisible"));
        AddHoverStyle(homeButton);
        homeButton.Content = CenterGlyph(CreateIcon("\uF015", 14), "AccentBrush");
        buttonPanel.Children.Add(homeButton);

        var settingsButton = CreateTitleBarButton("Settings");
        settingsButton.Bind(Button.CommandProperty, new Binding("NavigateToSettingsCommand"));
        settingsButton.Bind(IsVisibleProperty, new Binding("!IsNavSidebarVisible"));
        AddHoverStyle(settingsButton);
        settingsButton.Content = CenterGlyph(CreateIcon("\uF013", 14), "SecondaryTextBrush");
        buttonPanel.Children.Add(settingsButton);

        // No visibility binding is set here, so the agent-chat toggle stays visible whether or not
        // the sidebar is shown.
        var agentChatButton = CreateTitleBarButton("Toggle AI Agent Chat");
        agentChatButton.Bind(Button.CommandProperty, new Binding("ToggleAgentChatCommand"));
        AddHoverStyle(agentChatButton);
        agentChatButton.Content = CenterGlyph(CreateIcon("\uF544", 14), "AccentBrush");
        buttonPanel.Children.Add(agentChatButton);

        // No Command is bound to minimize, maximize or close here; they are registered by name so
        // they can be reached through the name scope.
        var minimizeButton = CreateTitleBarButton("Minimize");
        minimizeButton.Name = "MinimizeButton";
        nameScope.Register("MinimizeButton", minimizeButton);
        AddHoverStyle(minimizeButton);
        minimizeButton.Content = CenterGlyph(new TextBlock { Text = "−", FontSize = 16 }, "SecondaryTextBrush");
        buttonPanel.Children.Add(minimizeButton);

        var maximizeButton = CreateTitleBarButton("Maximize");
        maximizeButton.Name = "MaximizeButton";
        nameScope.Register("MaximizeButton", maximizeButton);
        AddHoverStyle(maximizeButton);
        // The glyph is registered separately from its button, so it can be reached by name without
        // walking the button's content.
        var maximizeIcon = new TextBlock { Name = "MaximizeIcon", Text = "□", FontSize = 16 };
        nameScope.Register("MaximizeIcon", maximizeIcon);
        maximizeButton.Content = CenterGlyph(maximizeIcon, "SecondaryTextBrush");
        buttonPanel.Children.Add(maximizeButton);

        var closeButton = CreateTitleBarButton("Close");
        closeButton.Name = "CloseButton";
        nameScope.Register("CloseButton", closeButton);
        // Instead of AddHoverStyle, the close button gets its own pointer-over styles with fixed
        // colours rather than a resource key. The second style targets descendant TextBlocks,
        // which reaches the glyph set as its content.
        closeButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.FromUInt32(0xFFE81123))) }
        });
        closeButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, Brushes.White) }
        });
        closeButton.Content = CenterGlyph(new TextBlock { Text = "×", FontSize = 18 }, "SecondaryTextBrush");
        buttonPanel.Children.Add(closeButton);

        titleGrid.Children.Add(buttonPanel);
        return titleBar;
    }

    /// <summary>
    /// The sidebar sits in an Auto column and the page area in a star column. When the sidebar is
    /// hidden, the Auto column collapses to zero and the page area fills the full width.
    /// </summary>
    private Grid CreateBody()
    {
        var bodyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetRow(bodyGrid, 1);
        bodyGrid.Children.Add(CreateNavigationSidebar());
        bodyGrid.Children.Add(CreatePageArea());
        return bodyGrid;
    }

    private Border CreateNavigationSidebar()
    {
        // MinWidth keeps the Auto column at least 280 pixels wide whenever the sidebar is visible.
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0), MinWidth = 280 };
        Grid.SetColumn(sidebar, 0);
        BindResource(sidebar, Border.BackgroundProperty, "CardBackgroundBrush");
        BindResource(sidebar, Border.BorderBrushProperty, "BorderBrush");
        sidebar.Bind(IsVisibleProperty, new Binding("IsNavSidebarVisible"));

        // Only the middle star row scrolls; the header and footer rows keep their natural height
        // at the top and bottom.
        var sidebarGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        sidebar.Child = sidebarGrid;

        var header = new StackPanel { Margin = new Thickness(20, 20, 20, 10) };
        Grid.SetRow(header, 0);
        var appName = new TextBlock
        {
            Text = "BrileVo",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(appName, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        header.Children.Add(appName);
        var appSubtitle = new TextBlock
        {
            Text = "Desktop Manager",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        };
        BindResource(appSubtitle, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        header.Children.Add(appSubtitle);
        var separator = new Separator();
        BindResource(separator, TemplatedControl.BackgroundProperty, "BorderBrush");
        header.Children.Add(separator);
        sidebarGrid.Children.Add(header);

        var navigationScroller = new ScrollViewer { Margin = new Thickness(10) };
        Grid.SetRow(navigationScroller, 1);
        // The template ignores its item argument and builds a fresh control per entry through
        // BuildNavigationItem. The generated container sets each entry as that control's
        // DataContext, so bindings inside it resolve against the entry.
        var navigationList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildNavigationItem())
        };
        navigationList.Bind(ItemsControl.ItemsSourceProperty, new Binding("NavigationItems"));
        navigationScroller.Content = navigationList;
        sidebarGrid.Children.Add(navigationScroller);

        var footer = new StackPanel { Margin = new Thickness(10, 10, 10, 20), Spacing = 8 };
        Grid.SetRow(footer, 2);

        var networkIndicator = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8)
        };
        // Unlike most of the sidebar, the indicator's background and border brushes are bound to
        // view-model values, so its colours change with those values rather than with the theme
        // resources.
        networkIndicator.Bind(Border.BackgroundProperty, new Binding("NetworkIndicatorBackground"));
        networkIndicator.Bind(Border.BorderBrushProperty, new Binding("NetworkIndicatorBorderBrush"));
        var networkPanel = new StackPanel { Spacing = 4 };
        var networkRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var networkIcon = new TextBlock { FontSize = 12 };
        networkIcon.Bind(TextBlock.TextProperty, new Binding("NetworkIndicatorIcon"));
        networkRow.Children.Add(networkIcon);
        var networkName = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 };
        networkName.Bind(TextBlock.TextProperty, new Binding("CurrentNetworkName"));
        networkName.Bind(TextBlock.ForegroundProperty, new Binding("NetworkIndicatorForeground"));
        networkRow.Children.Add(networkName);
        networkPanel.Children.Add(networkRow);
        // Wrapping keeps long warning text within the sidebar width, and the reduced opacity sets
        // it below the network name.
        var networkWarning = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        networkWarning.Bind(TextBlock.TextProperty, new Binding("NetworkWarningText"));
        networkWarning.Bind(TextBlock.ForegroundProperty, new Binding("NetworkIndicatorForeground"));
        networkPanel.Children.Add(networkWarning);
        networkIndicator.Child = networkPanel;
        footer.Children.Add(networkIndicator);

        var helpButton = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
        var helpContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var helpIcon = CreateIcon("\uF059", 12);
        BindResource(helpIcon, TextBlock.ForegroundProperty, "InfoIconBrush");
        helpContent.Children.Add(helpIcon);
        helpContent.Children.Add(new TextBlock
        {
            Text = "Public Preview Help",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });
        helpButton.Content = helpContent;
        // The help button's command and appearance are applied through a style on the button
        // itself. The DynamicResourceExtension setters keep its foreground and border tracking
        // resource changes.
        helpButton.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Button.CommandProperty, new Binding("OpenPublicPreviewHelpCommand")),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6))
            }
        });
        footer.Children.Add(helpButton);

        sidebarGrid.Children.Add(footer);
        return sidebar;
    }

    /// <summary>
    /// The page area has two rows: a header on top and the current page below. The loading overlay
    /// is added first but spans both rows.
    /// </summary>
    private Grid CreatePageArea()
    {
        var pageGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(pageGrid, 1);
        BindResource(pageGrid, Panel.BackgroundProperty, "SectionBackgroundBrush");

        // ZIndex 100 draws the overlay above the header and content even though it is added to the
        // grid before them. Opacity 0.8 applies to the whole subtree, the card and its text
        // included, whenever IsLoading is true.
        var loadingOverlay = new Border { Opacity = 0.8, ZIndex = 100 };
        Grid.SetRow(loadingOverlay, 0);
        Grid.SetRowSpan(loadingOverlay, 2);
        BindResource(loadingOverlay, Border.BackgroundProperty, "AppBackgroundBrush");
        loadingOverlay.Bind(IsVisibleProperty, new Binding("IsLoading"));
        var loadingCard = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(30, 20),
            CornerRadius = new CornerRadius(8)
        };
        BindResource(loadingCard, Border.BackgroundProperty, "CardBackgroundBrush");
        var loadingPanel = new StackPanel();
        loadingPanel.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 200,
            Height = 4,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var statusText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 14 };
        // FallbackValue is shown when the binding cannot produce a value, so the card still reads
        // "Loading..." if StatusMessage does not resolve.
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage") { FallbackValue = "Loading..." });
        BindResource(statusText, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        loadingPanel.Children.Add(statusText);
        loadingCard.Child = loadingPanel;
        loadingOverlay.Child = loadingCard;
        pageGrid.Children.Add(loadingOverlay);

        var pageHeader = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(30, 20) };
        Grid.SetRow(pageHeader, 0);
        BindResource(pageHeader, Border.BackgroundProperty, "CardBackgroundBrush");
        BindResource(pageHeader, Border.BorderBrushProperty, "BorderBrush");
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        pageHeader.Child = headerGrid;

        // Spacing separates the title block from the refresh button, and bottom alignment sets the
        // button level with the description line.
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 35 };
        Grid.SetColumn(titleRow, 0);
        var titleStack = new StackPanel();
        var pageName = new TextBlock { FontSize = 28, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        // When CurrentPage is null the path cannot resolve and the fallback name appears. The
        // description binding below has no fallback, so it stays empty in that case.
        pageName.Bind(TextBlock.TextProperty, new Binding("CurrentPage.PageName") { FallbackValue = "BrileVo" });
        BindResource(pageName, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        titleStack.Children.Add(pageName);
        var pageDescription = new TextBlock { FontSize = 14, Margin = new Thickness(0, 5, 0, 0) };
        pageDescription.Bind(TextBlock.TextProperty, new Binding("CurrentPage.PageDescription"));
        BindResource(pageDescription, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        titleStack.Children.Add(pageDescription);
        titleRow.Children.Add(titleStack);

        var refreshButton = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(15, 8),
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCurrentPageCommand"));
        ToolTip.SetTip(refreshButton, "Refresh");
        BindResource(refreshButton, TemplatedControl.BackgroundProperty, "AccentBrush");
        // Using the card background key for the foreground gives the label contrast against the
        // accent-coloured button.
        BindResource(refreshButton, TemplatedControl.ForegroundProperty, "CardBackgroundBrush");
        refreshButton.Bind(IsVisibleProperty, new Binding("!HideRefreshButton"));
        var refreshContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        refreshContent.Children.Add(CreateIcon("\uF021", 14));
        refreshContent.Children.Add(new TextBlock { Text = "Refresh", VerticalAlignment = VerticalAlignment.Center });
        refreshButton.Content = refreshContent;
        titleRow.Children.Add(refreshButton);
        headerGrid.Children.Add(titleRow);

        var navigationButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(navigationButtons, 1);
        var backButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(6),
            FontSize = 14
        };
        backButton.Bind(Button.CommandProperty, new Binding("BackCommand"));
        ToolTip.SetTip(backButton, "Go Back");
        BindResource(backButton, TemplatedControl.ForegroundProperty, "AccentBrush");
        // When ShowBackButton is false, the header's right Auto column shrinks to nothing and the
        // title row keeps the full width.
        backButton.Bind(IsVisibleProperty, new Binding("ShowBackButton"));
        var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        backContent.Children.Add(CreateIcon("\uF060", 14));
        backContent.Children.Add(new TextBlock { Text = "Back", VerticalAlignment = VerticalAlignment.Center });
        backButton.Content = backContent;
        navigationButtons.Children.Add(backButton);
        headerGrid.Children.Add(navigationButtons);
        pageGrid.Children.Add(pageHeader);

        var pageContent = new ContentControl { Margin = new Thickness(0) };
        Grid.SetRow(pageContent, 1);
        // The bound CurrentPage object becomes Content, and the control displays it through
        // whichever data template matches its type; a control instance would be shown as is.
        pageContent.Bind(ContentControl.ContentProperty, new Binding("CurrentPage"));
        pageGrid.Children.Add(pageContent);

        return pageGrid;
    }

    /// <summary>
    /// The left Auto column holds the AI sequence banner, which only takes space while visible. The
    /// star column holds the minimized-task strip.
    /// </summary>
    private Border CreateStatusBar()
    {
        var statusBar = new Border { Padding = new Thickness(12, 8) };
        Grid.SetRow(statusBar, 2);
        BindResource(statusBar, Border.BackgroundProperty, "HeaderBackgroundBrush");
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        statusBar.Child = statusGrid;

        var sequenceBanner = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(sequenceBanner, 0);
        sequenceBanner.Bind(IsVisibleProperty, new Binding("IsAiSequenceActive"));
        BindResource(sequenceBanner, Border.BackgroundProperty, "InfoBackgroundBrush");
        BindResource(sequenceBanner, Border.BorderBrushProperty, "InfoBrush");

        var sequencePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var sequenceIcon = CreateIcon("\uF544", 14);
        BindResource(sequenceIcon, TextBlock.ForegroundProperty, "InfoBrush");
        sequencePanel.Children.Add(sequenceIcon);
        var stepInfo = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        stepInfo.Bind(TextBlock.TextProperty, new Binding("AiSequenceStepInfo"));
        BindResource(stepInfo, TextBlock.ForegroundProperty, "InfoBrush");
        sequencePanel.Children.Add(stepInfo);
        // MaxWidth with character ellipsis cuts long descriptions at 400 pixels, so the banner
        // cannot push the task strip out of the row.
        var sequenceDescription = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 400,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        sequenceDescription.Bind(TextBlock.TextProperty, new Binding("AiSequenceDescription"));
        BindResource(sequenceDescription, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        sequencePanel.Children.Add(sequenceDescription);

        var pauseButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(4)
        };
        pauseButton.Bind(Button.CommandProperty, new Binding("ToggleAiSequencePauseCommand"));
        BindResource(pauseButton, TemplatedControl.BorderBrushProperty, "InfoBrush");
        var pauseContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        // The local function captures pauseContent. Each added item gets the info foreground and
        // its own visibility binding, so the four items differ only in content and condition.
        void AddToggleItem(TextBlock item, string visibleWhen)
        {
            item.VerticalAlignment = VerticalAlignment.Center;
            BindResource(item, TextBlock.ForegroundProperty, "InfoBrush");
            item.Bind(IsVisibleProperty, new Binding(visibleWhen));
            pauseContent.Children.Add(item);
        }

        // The pairs bind to opposite conditions. With IsAiSequencePaused false, the first icon and
        // "Pause" show while the Resume pair is hidden; with it true, the reverse holds. The
        // button's command is the same in both states.
        AddToggleItem(CreateIcon("\uF04C", 10), "!IsAiSequencePaused");
        AddToggleItem(new TextBlock { Text = "Pause", FontSize = 11 }, "!IsAiSequencePaused");
        AddToggleItem(CreateIcon("\uF04B", 10), "IsAiSequencePaused");
        AddToggleItem(new TextBlock { Text = "Resume", FontSize = 11 }, "IsAiSequencePaused");
        pauseButton.Content = pauseContent;
        sequencePanel.Children.Add(pauseButton);

        sequenceBanner.Child = sequencePanel;
        statusGrid.Children.Add(sequenceBanner);

        // The ItemsPanel factory casts what BuildHorizontalItemsPanel returns to Panel, so that
        // call must yield a Panel or the cast throws. As in the sidebar, the item template ignores
        // its argument and builds a fresh control per minimized task.
        var minimizedTasks = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildHorizontalItemsPanel()),
            ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildStatusMiniWindow())
        };
        Grid.SetColumn(minimizedTasks, 1);
        minimizedTasks.Bind(ItemsControl.ItemsSourceProperty, new Binding("MinimizedTasks"));
        statusGrid.Children.Add(minimizedTasks);

        return statusBar;
    }

    /// <summary>
    /// A 46×32 size fills the 32-pixel title row exactly. Square corners, a zero border and a
    /// transparent background make adjacent buttons read as one strip; the tooltip text is passed
    /// in.
    /// </summary>
    private static Button CreateTitleBarButton(string toolTip)
    {
        var button = new Button
        {
            Width = 46,
            Height = 32,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0)
        };
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// The style is added to this button's own Styles collection, so it applies only to that
    /// button. The HoverBrush key is resolved dynamically and follows resource changes.
    /// </summary>
    private static void AddHoverStyle(Button button)
    {
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) }
        });
    }

    /// <summary>
    /// The same TextBlock is changed and returned, so a call can be assigned inline as a button's
    /// Content.
    /// </summary>
    private static TextBlock CenterGlyph(TextBlock glyph, string foregroundKey)
    {
        BindResource(glyph, TextBlock.ForegroundProperty, foregroundKey);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        return glyph;
    }

    /// <summary>
    /// This is an instance method because TryFindResource searches from this window. The font is
    /// read once at creation, not bound, so a later change to IconFontFamily does not reach icons
    /// already built. If the key is missing or is not a FontFamily, the default font stays.
    /// </summary>
    private TextBlock CreateIcon(string glyph, double fontSize)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontSize = fontSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (this.TryFindResource("IconFontFamily", out var iconFont) && iconFont is FontFamily fontFamily)
        {
            icon.FontFamily = fontFamily;
        }
        return icon;
    }

    /// <summary>
    /// A DynamicResourceExtension binding keeps the property following its resource key, so
    /// swapping a brush under that key updates every bound element without rebuilding the tree.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }
}
