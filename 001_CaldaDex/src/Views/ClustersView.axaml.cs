/*
 * Builds the clusters page in code and sets it as Content, with no XAML loaded. The page-level
 * blocks bind by name to the data context, which the attach and detach handlers expect to be a
 * ClustersViewModel. Each entry of Clusters is rendered as a card by BuildClusterItem against a
 * ClusterDetailViewModel, and the card's own lists use further item templates. Colours, radii and
 * padding are mostly bound to theme resources through BindResource so they follow resource
 * changes, while a few accent colours are fixed brushes created for each card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CaldaDex.Converters;
using CaldaDex.Models.ControlPlane;
using CaldaDex.ViewModels;
using CaldaDex.Views.Controls;

namespace CaldaDex.Views;

public partial class ClustersView : UserControl
{
    /// <summary>
    /// Builds the whole control tree at construction, so Content exists before any DataContext is
    /// set; the bindings resolve once a data context arrives.
    /// </summary>
    public ClustersView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With loadXaml false nothing is built and Content stays as it was. Each call with true
    /// replaces Content with a freshly built tree, and the previous controls and their bindings are
    /// dropped.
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
        // Activation only happens if DataContext is already a ClustersViewModel when the control
        // joins the visual tree; a data context assigned after attaching does not trigger
        // OnViewActivated here.
        if (DataContext is ClustersViewModel vm) vm.OnViewActivated();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Deactivation runs before the base detach, while the control is still in the tree,
        // mirroring activation, which runs after the base attach. A data context of any other type
        // is ignored.
        if (DataContext is ClustersViewModel vm) vm.OnViewDeactivated();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Page blocks, top to bottom in one stack: header, loading line, status message, empty-state
    /// card and cluster list. Each block controls its own visibility through a binding, so several
    /// can show at once, e.g. the loading line together with the empty state while IsLoading is
    /// true and HasClusters is still false.
    /// </summary>
    private Control BuildLayout()
    {
        // Header
        var title = new TextBlock
        {
            Text = "Clusters",
            FontSize = 24,
            FontWeight = FontWeight.Bold
        };
        // Bound rather than assigned, so the colour follows the resource if it changes, see
        // BindResource.
        BindResource(title, TextBlock.ForegroundProperty, "PrimaryTextBrush");

        var subtitle = new TextBlock
        {
            Text = "Manage instance clusters via the Control Plane",
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 0)
        };
        BindResource(subtitle, TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var headerText = new StackPanel();
        // Column 0 is the star column, so the title block takes all remaining width. The Auto
        // column gets no child here and so takes no width.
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
        // The icon font is read from the application resources once, at build time. If
        // Application.Current is null, the key is absent or the value is not a FontFamily, the
        // glyph keeps the default font. A later change of that resource does not reach this block,
        // unlike the brushes bound through BindResource.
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

        // '!HasClusters' is Avalonia's negation syntax in a binding path, so this card and the
        // list bound to HasClusters are never visible together.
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

        // The ScrollViewer wraps the whole stack, so the header scrolls away together with the
        // list.
        return new ScrollViewer
        {
            Content = root
        };
    }

    /// <summary>
    /// One card of the cluster list, bound to a ClusterDetailViewModel: header with expand arrow
    /// and scaling badge, snapshot state, actions, autoscale limits, criteria editor, marketplace
    /// listing, then the provisioning instances and the workers.
    /// </summary>
    private Control BuildClusterItem()
    {
        // These fixed accent brushes are created anew for each card and do not change with theme
        // resources. Being immutable, they can be shared by all controls of the card.
        var purpleBrush = new ImmutableSolidColorBrush(Color.Parse("#FF805AD5"));
        var blueBrush = new ImmutableSolidColorBrush(Color.Parse("#FF3182CE"));
        var redBrush = new ImmutableSolidColorBrush(Color.Parse("#FFE53E3E"));
        var greenBrush = new ImmutableSolidColorBrush(Color.Parse("#FF38A169"));

        // Header: the whole row toggles IsExpanded; the badge toggles the scaling mode.
        var arrow = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("IsExpanded") { Converter = new BoolToArrowConverter() },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // The arrow text from BoolToArrowConverter is drawn in the icon font, like the other
        // glyphs of the card.
        SetIconFont(arrow);
        BindResource(arrow, TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var tenantId = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TenantId"),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold
        };
        BindResource(tenantId, TextBlock.ForegroundProperty, "PrimaryTextBrush");

        var url = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Url"),
            FontSize = 12
        };
        BindResource(url, TextBlock.ForegroundProperty, "AccentBrush");

        var names = new StackPanel();
        // Column 1 is the star column, so tenant id and URL take the width left over after the
        // arrow, the status and the badge.
        Grid.SetColumn(names, 1);
        names.Children.Add(tenantId);
        names.Children.Add(url);

        var statusText = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(15, 0, 15, 0)
        };
        Grid.SetColumn(statusText, 2);
        BindResource(statusText, TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var scalingBadge = new Button
        {
            [!Button.CommandProperty] = new Binding("ToggleScalingModeCommand"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 5, 0),
            Padding = new Thickness(8, 3),
            CornerRadius = new CornerRadius(10),
            Background = purpleBrush,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ScalingModeBadge"),
                FontSize = 11,
                Foreground = Brushes.White,
                FontWeight = FontWeight.Medium
            }
        };
        ToolTip.SetTip(scalingBadge, "Click to toggle Manual/AutoScale");
        // The badge is a button nested inside the header button, and it runs its own command on a
        // click.
        Grid.SetColumn(scalingBadge, 3);

        // Five columns: arrow (Auto, column 0 by default), names (*), status text, badge and a
        // last Auto column that gets no child.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
        headerGrid.Children.Add(arrow);
        headerGrid.Children.Add(names);
        headerGrid.Children.Add(statusText);
        headerGrid.Children.Add(scalingBadge);

        // Stretch alignment makes the whole row clickable rather than only its text.
        // Brushes.Transparent, rather than a null background, keeps the empty parts of the row
        // hit-testable while the button looks like plain content.
        var header = new Button
        {
            [!Button.CommandProperty] = new Binding("ToggleExpandedCommand"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = headerGrid
        };

        // Snapshot row: one icon and colour per state; any other state shows the plain text.
        var snapshotRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(22, 2, 0, 0)
        };
        // All three panels show the same SnapshotStatus text, and each is visible only while its
        // own flag is true. Uploading uses a fixed brush and italics, the other two use theme
        // brushes. If two flags were true at once, both panels would show.
        snapshotRow.Children.Add(SnapshotState("IsSnapshotUploading", "\uF093", blueBrush, null, FontStyle.Italic));
        snapshotRow.Children.Add(SnapshotState("IsSnapshotCompleted", "\uF00C", null, "SuccessBrush", FontStyle.Normal));
        snapshotRow.Children.Add(SnapshotState("IsSnapshotFailed", "\uF071", null, "ErrorBrush", FontStyle.Normal));
        // This is the fallback for any status the three flags do not cover. BoolConverters.And
        // over the three negated flags is true only when all three flags are false. E.g.
        // IsSnapshotFailed true makes one input false, so And yields false, this text hides and
        // the failed panel shows instead.
        var snapshotNone = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("SnapshotStatus"),
            [!Visual.IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("!IsSnapshotUploading"),
                    new Binding("!IsSnapshotCompleted"),
                    new Binding("!IsSnapshotFailed")
                }
            },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(snapshotNone, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        snapshotRow.Children.Add(snapshotNone);
        // Follows the snapshot state on the same row, 10 units further right, and hides while
        // PublishSnapshotStatus is null or empty.
        var publishStatus = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("PublishSnapshotStatus"),
            [!Visual.IsVisibleProperty] = new Binding("PublishSnapshotStatus") { Converter = StringConverters.IsNotNullOrEmpty },
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        BindResource(publishStatus, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        snapshotRow.Children.Add(publishStatus);

        // Actions (expanded only). Delete asks for a second click before it deletes.
        var addWorker = ActionButton("\uF067", "Add Worker", purpleBrush, "AddWorkerCommand");
        // Visible only in manual mode. Like every action, it also needs IsExpanded, because the
        // whole actions panel binds that flag.
        addWorker.Bind(Visual.IsVisibleProperty, new Binding("IsManualMode"));
        var publishSnapshot = ActionButton("\uF093", "Publish Snapshot", blueBrush, "PublishSnapshotCommand");
        var configure = ActionButton("\uF013", "Configure", blueBrush, "ConfigureClusterCommand");
        var editCriteria = ActionButton("\uF002", "Edit Criteria", blueBrush, "EditCriteriaCommand");
        // Hidden while IsEditingCriteria is true, when the criteria section further down shows its
        // own Save and Cancel buttons.
        editCriteria.Bind(Visual.IsVisibleProperty, new Binding("!IsEditingCriteria"));
        var deleteCluster = ActionButton("\uF1F8", "Delete Cluster", redBrush, "DeleteClusterCommand");
        // Delete and the confirmation panel are swapped by IsConfirmingDelete, so exactly one of
        // them is visible. Delete and Confirm bind the same DeleteClusterCommand, so the view
        // model decides which step a click performs; the view only switches which button is shown.
        deleteCluster.Bind(Visual.IsVisibleProperty, new Binding("!IsConfirmingDelete"));

        var confirmText = new TextBlock
        {
            Text = "Delete cluster and all data?",
            FontSize = 12,
            Foreground = redBrush,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        var confirmDelete = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsConfirmingDelete"),
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        confirmDelete.Children.Add(confirmText);
        // Passing a null glyph gives the Confirm button text only.
        confirmDelete.Children.Add(ActionButton(null, "Confirm", redBrush, "DeleteClusterCommand"));
        confirmDelete.Children.Add(PlainButton("Cancel", "CancelDeleteCommand", new Thickness(12, 6)));

        var actions = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsExpanded"),
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(20, 0, 0, 0)
        };
        actions.Children.Add(addWorker);
        actions.Children.Add(publishSnapshot);
        actions.Children.Add(configure);
        actions.Children.Add(editCriteria);
        actions.Children.Add(deleteCluster);
        actions.Children.Add(confirmDelete);

        // Autoscale limits (expanded, AutoScale mode); each change is saved 1.5 s after the last.
        var limits = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        // A two-by-two grid: row 0 holds Min (0 to 10) and Max (1 to 20), row 1 the idle timeout
        // (1 to 60) and the load limit (1 to 100). The margins give 16 units between the columns
        // (8 on each side) and 8 units between the rows.
        limits.Children.Add(LimitField(new TextBlock { Text = "Min Instances" }, "MinInstances", 0, 10, 0, 0, new Thickness(0, 0, 8, 8)));
        limits.Children.Add(LimitField(new TextBlock { Text = "Max Instances" }, "MaxInstances", 1, 20, 0, 1, new Thickness(8, 0, 0, 8)));
        limits.Children.Add(LimitField(new TextBlock { Text = "Idle Timeout (min)" }, "IdleTimeoutMinutes", 1, 60, 1, 0, new Thickness(0, 0, 8, 0)));
        // This caption's text is bound to LoadUnitLabel instead of fixed, so the label follows the
        // view model.
        limits.Children.Add(LimitField(new TextBlock { [!TextBlock.TextProperty] = new Binding("LoadUnitLabel") }, "MaxLoad", 1, 100, 1, 1, new Thickness(8, 0, 0, 0)));

        var autoscaleContent = new StackPanel { Spacing = 10 };
        autoscaleContent.Children.Add(SectionTitle("Autoscale Settings"));
        autoscaleContent.Children.Add(limits);
        // Two conditions combine: the outer panel needs IsExpanded and the inner section needs
        // IsAutoScaleMode, so the settings show only on an expanded card in AutoScale mode.
        var autoscalePanel = new StackPanel { [!Visual.IsVisibleProperty] = new Binding("IsExpanded") };
        autoscalePanel.Children.Add(Section(autoscaleContent, "IsAutoScaleMode"));

        // Search criteria editor
        var criteriaButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        criteriaButtons.Children.Add(SaveButton("SaveCriteriaCommand", greenBrush));
        criteriaButtons.Children.Add(PlainButton("Cancel", "CancelEditCriteriaCommand", new Thickness(16, 8)));
        var criteriaContent = new StackPanel { Spacing = 12 };
        criteriaContent.Children.Add(SectionTitle("Search Criteria"));
        // The filter control gets CriteriaFilter as its own DataContext, so its internal bindings
        // resolve against that object rather than against the cluster view model.
        criteriaContent.Children.Add(new SearchCriteriaFilterControl { [!DataContextProperty] = new Binding("CriteriaFilter") });
        criteriaContent.Children.Add(criteriaButtons);

        // Marketplace listing
        var publishCheck = new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("PublishToMarketplace"),
            Content = "List this cluster in the public marketplace"
        };
        // IsChecked binds PublishToMarketplace, and the same property shows the listing fields
        // below. Unticking hides the name and description boxes; the view leaves their bound
        // values as they are.
        BindResource(publishCheck, CheckBox.ForegroundProperty, "PrimaryTextBrush");
        var listingFields = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("PublishToMarketplace"),
            Spacing = 8
        };
        listingFields.Children.Add(FieldLabel("Display name"));
        listingFields.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("MarketplaceName"),
            Watermark = "e.g. My Image Model"
        });
        listingFields.Children.Add(FieldLabel("Short description"));
        // AcceptsReturn allows line breaks, and long lines wrap within the fixed height of 60.
        listingFields.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("MarketplaceDescription"),
            Watermark = "One line describing the service buyers see",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 60
        });
        var marketplaceStatus = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("MarketplaceSaveStatus"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(marketplaceStatus, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        var marketplaceButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The Save button is followed by MarketplaceSaveStatus. Unlike the other status lines,
        // this text has no visibility converter, so the block stays in place even when empty.
        marketplaceButtons.Children.Add(SaveButton("SaveMarketplaceCommand", greenBrush));
        marketplaceButtons.Children.Add(marketplaceStatus);
        var marketplaceContent = new StackPanel { Spacing = 10 };
        marketplaceContent.Children.Add(SectionTitle("Public Marketplace"));
        marketplaceContent.Children.Add(publishCheck);
        marketplaceContent.Children.Add(listingFields);
        marketplaceContent.Children.Add(marketplaceButtons);

        // Provisioning instances, then workers (expanded only)
        var loadingWorkers = new TextBlock
        {
            [!Visual.IsVisibleProperty] = new Binding("IsLoadingWorkers"),
            Text = "Loading workers...",
            FontSize = 12,
            FontStyle = FontStyle.Italic
        };
        BindResource(loadingWorkers, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        // The whole panel hides while the card is collapsed. Inside it come the loading line, then
        // the provisioning instances, then the workers, and the two lists have no visibility
        // binding of their own.
        var workersPanel = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsExpanded"),
            Margin = new Thickness(20, 5, 0, 0),
            Spacing = 8
        };
        workersPanel.Children.Add(loadingWorkers);
        // ManagedInstanceDto items are built by CreateProvisioningInstanceItem, and
        // ClusterWorkerViewModel items in the next list by BuildWorkerItem. Each generated item
        // has its entry as DataContext.
        workersPanel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("ManagedInstances"),
            ItemTemplate = new FuncDataTemplate<ManagedInstanceDto>((_, _) => CreateProvisioningInstanceItem())
        });
        workersPanel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Workers"),
            ItemTemplate = new FuncDataTemplate<ClusterWorkerViewModel>((_, _) => BuildWorkerItem())
        });

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(header);
        content.Children.Add(snapshotRow);
        content.Children.Add(actions);
        content.Children.Add(autoscalePanel);
        // The criteria section's visibility depends on IsEditingCriteria alone, and the
        // marketplace section's on IsExpanded alone.
        content.Children.Add(Section(criteriaContent, "IsEditingCriteria"));
        content.Children.Add(Section(marketplaceContent, "IsExpanded"));
        content.Children.Add(workersPanel);

        // Background, corner radius and padding come from theme resources; only the bottom margin
        // that separates the cards is fixed.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Child = content
        };
        BindResource(card, Border.BackgroundProperty, "CardBackgroundBrush");
        BindResource(card, Border.CornerRadiusProperty, "LargeCornerRadius");
        BindResource(card, Border.PaddingProperty, "LargePadding");
        // The local functions below are declared after the return. C# allows this, and they can be
        // called anywhere in the method body.
        return card;

        // A snapshot state: icon and text in a fixed colour or a theme brush, shown while the
        // given flag is true.
        Control SnapshotState(string flag, string glyph, IBrush? brush, string? brushKey, FontStyle fontStyle)
        {
            // Precondition: pass either brush or brushKey. When brush is set, it is assigned
            // directly to both blocks and brushKey is ignored. When brush is null, brushKey is
            // bound as a resource key, so callers must then supply one.
            var icon = new TextBlock { Text = glyph, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            SetIconFont(icon);
            var text = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("SnapshotStatus"),
                FontSize = 12,
                FontStyle = fontStyle,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The icon and the text always get the same colour, and one loop handles both
            // branches.
            foreach (var block in new[] { icon, text })
            {
                if (brush != null) block.Foreground = brush;
                else BindResource(block, TextBlock.ForegroundProperty, brushKey!);
            }
            var panel = new StackPanel
            {
                [!Visual.IsVisibleProperty] = new Binding(flag),
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            panel.Children.Add(icon);
            panel.Children.Add(text);
            return panel;
        }

        // A coloured action button with an optional icon before its text.
        Button ActionButton(string? glyph, string text, IBrush background, string command)
        {
            // When a glyph is given, it comes before the text in a horizontal stack with 5 units
            // of spacing. A null glyph, as Confirm passes, leaves only the text.
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            if (glyph != null)
            {
                var icon = new TextBlock { Text = glyph, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                SetIconFont(icon);
                label.Children.Add(icon);
            }
            label.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            // The white Foreground set on the button is inherited by the label's text blocks,
            // including the icon, and the background is the brush passed in.
            return new Button
            {
                [!Button.CommandProperty] = new Binding(command),
                Background = background,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 6),
                FontSize = 12,
                Content = label
            };
        }

        // Every save button uses this look, and only the command and the background vary. The
        // label is always Save.
        Button SaveButton(string command, IBrush background) => new()
        {
            [!Button.CommandProperty] = new Binding(command),
            Background = background,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 8),
            FontSize = 12,
            Content = new TextBlock { Text = "Save", VerticalAlignment = VerticalAlignment.Center }
        };

        // A button in the card's colours (Cancel).
        Button PlainButton(string text, string command, Thickness padding)
        {
            // Background and border follow theme resources, so the button matches the card in any
            // theme. The padding is a parameter because the two Cancel buttons differ: 12,6 in the
            // delete confirmation and 16,8 in the criteria editor.
            var button = new Button
            {
                [!Button.CommandProperty] = new Binding(command),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = padding,
                FontSize = 12,
                Content = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            };
            BindResource(button, Button.BackgroundProperty, "CardBackgroundBrush");
            BindResource(button, Button.BorderBrushProperty, "InputBorderBrush");
            return button;
        }

        // An inset panel of the card, shown while the given flag is true.
        Border Section(Control child, string visibleWhen)
        {
            // Every section gets the same inset of 20 units from the left, matching the actions
            // and workers rows, and uses AppBackgroundBrush rather than the card brush.
            var section = new Border
            {
                [!Visual.IsVisibleProperty] = new Binding(visibleWhen),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(20, 8, 0, 0),
                Child = child
            };
            BindResource(section, Border.BackgroundProperty, "AppBackgroundBrush");
            return section;
        }

        TextBlock SectionTitle(string text)
        {
            var title = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold };
            BindResource(title, TextBlock.ForegroundProperty, "PrimaryTextBrush");
            return title;
        }

        TextBlock FieldLabel(string text)
        {
            var label = new TextBlock { Text = text, FontSize = 12 };
            BindResource(label, TextBlock.ForegroundProperty, "SecondaryTextBrush");
            return label;
        }

        // A labelled whole-number field of the autoscale grid.
        Control LimitField(TextBlock label, string path, int minimum, int maximum, int row, int column, Thickness margin)
        {
            // The label passed in is restyled here, so callers supply only its text or a text
            // binding.
            label.FontSize = 12;
            BindResource(label, TextBlock.ForegroundProperty, "SecondaryTextBrush");
            // Minimum and Maximum bound the accepted value, Increment 1 steps by whole numbers and
            // FormatString 0 shows no decimals. Value is bound to the given path on the cluster
            // view model.
            var input = new NumericUpDown
            {
                [!NumericUpDown.ValueProperty] = new Binding(path),
                Minimum = minimum,
                Maximum = maximum,
                Increment = 1,
                FormatString = "0",
                CornerRadius = new CornerRadius(6)
            };
            BindResource(input, NumericUpDown.BackgroundProperty, "InputBackgroundBrush");
            BindResource(input, NumericUpDown.BorderBrushProperty, "InputBorderBrush");
            var field = new StackPanel { Spacing = 4, Margin = margin };
            // Row and column are attached properties that only the enclosing limits grid reads, so
            // the field must be added to that grid for them to apply.
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column);
            field.Children.Add(label);
            field.Children.Add(input);
            return field;
        }
    }

    /// <summary>
    /// The font is assigned once when this is called, so a later change of the IconFontFamily
    /// resource does not reach blocks that are already built.
    /// </summary>
    private static void SetIconFont(TextBlock textBlock)
    {
        // Same lookup as the empty-state icon: without the resource the default font is kept.
        if (Application.Current?.TryFindResource("IconFontFamily", out var iconFont) == true && iconFont is FontFamily iconFontFamily)
        {
            textBlock.FontFamily = iconFontFamily;
        }
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // GetResourceObservable looks the key up from this control upward through its tree and the
        // application resources, and it pushes a new value whenever the resource changes, such as
        // on a theme switch. A control that is not yet attached gets its value once it joins a
        // tree where the key is found.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
