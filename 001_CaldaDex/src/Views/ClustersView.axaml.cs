using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class ClustersView : UserControl
{
    public ClustersView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The layout is built in code rather than loaded from markup. Passing false leaves Content
    /// unset.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Content = BuildLayout();
        }
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Activation depends on the DataContext being set before the view joins the visual tree. A
        // view model assigned later gets no activation call from here.
        if (DataContext is ClustersViewModel vm) vm.OnViewActivated();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // The view model is told before the base detach runs, which mirrors the attach order,
        // where the base call runs first. Nothing is sent if the DataContext is not a
        // ClustersViewModel.
        if (DataContext is ClustersViewModel vm) vm.OnViewDeactivated();
        base.OnDetachedFromVisualTree(e);
    }

    private Control BuildLayout()
    {
        // Header
        var title = new TextBlock
        {
            Text = "Clusters",
            FontSize = 24,
            FontWeight = FontWeight.Bold
        };
        BindResource(title, TextBlock.ForegroundProperty, "PrimaryTextBrush");

        var subtitle = new TextBlock
        {
            Text = "Manage instance clusters via the Control Plane",
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 0)
        };
        BindResource(subtitle, TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var headerText = new StackPanel();
        Grid.SetColumn(headerText, 0);
        headerText.Children.Add(title);
        headerText.Children.Add(subtitle);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };
        header.Children.Add(headerText);

        // Loading indicator
        var loadingText = new TextBlock
        {
            Text = "Loading clusters...",
            FontSize = 14
        };
        BindResource(loadingText, TextBlock.ForegroundProperty, "TertiaryTextBrush");

        var loadingPanel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 20)
        };
        loadingPanel.Children.Add(loadingText);

        // Status message
        var statusText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusMessage"),
            [!Visual.IsVisibleProperty] = new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            FontSize = 12,
            Margin = new Thickness(0, 5, 0, 0)
        };
        BindResource(statusText, TextBlock.ForegroundProperty, "WarningBrush");

        // Empty state
        var emptyIcon = new TextBlock
        {
            Text = "\uF0C0",
            FontSize = 48,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The icon font is read once at build time. If the resource is missing or is not a
        // FontFamily, the glyph falls back to the default font.
        if (Application.Current?.TryFindResource("IconFontFamily", out var iconFont) == true && iconFont is FontFamily iconFontFamily)
        {
            emptyIcon.FontFamily = iconFontFamily;
        }
        BindResource(emptyIcon, TextBlock.ForegroundProperty, "TertiaryTextBrush");

        var emptyTitle = new TextBlock
        {
            Text = "No clusters configured",
            FontSize = 16,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(emptyTitle, TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var emptyHint = new TextBlock
        {
            Text = "Create a cluster from the Instances page to get started with managed scaling on hosting.example",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 500
        };
        BindResource(emptyHint, TextBlock.ForegroundProperty, "TertiaryTextBrush");

        var emptyContent = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 12
        };
        emptyContent.Children.Add(emptyIcon);
        emptyContent.Children.Add(emptyTitle);
        emptyContent.Children.Add(emptyHint);

        var emptyState = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("!HasClusters"),
            Padding = new Thickness(30),
            Margin = new Thickness(0, 10, 0, 0),
            Child = emptyContent
        };
        BindResource(emptyState, Border.BackgroundProperty, "CardBackgroundBrush");
        BindResource(emptyState, Border.CornerRadiusProperty, "LargeCornerRadius");

        // Cluster list
        var clusterList = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Clusters"),
            [!Visual.IsVisibleProperty] = new Binding("HasClusters"),
            ItemTemplate = new FuncDataTemplate<ClusterDetailViewModel>((_, _) => BuildClusterItem())
        };

        var root = new StackPanel
        {
            Margin = new Thickness(30, 20, 30, 20),
            Spacing = 20
        };
        root.Children.Add(header);
        root.Children.Add(loadingPanel);
        root.Children.Add(statusText);
        root.Children.Add(emptyState);
        root.Children.Add(clusterList);

        return new ScrollViewer
        {
            Content = root
        };
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // Binds through a resource observable, so the brush or radius follows theme changes
        // instead of being read once when the layout is built.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
