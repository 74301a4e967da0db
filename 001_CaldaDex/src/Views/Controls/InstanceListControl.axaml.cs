/*
 * Shows grouped server instances, or an empty-state card when there are none. InitializeComponent
 * builds the visual tree in code: an ItemsControl bound to GroupedInstances, and a card that is
 * visible only while HasInstances is false. A class handler moves the CollectionChanged
 * subscription to each new collection. That handler and every collection change recompute
 * HasInstances.
 */
using System.Collections;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace CaldaDex.Views.Controls;

public partial class InstanceListControl : UserControl
{
    public static readonly StyledProperty<IEnumerable> GroupedInstancesProperty =
        AvaloniaProperty.Register<InstanceListControl, IEnumerable>(nameof(GroupedInstances), defaultValue: null);
    
    /// <summary>
    /// HasInstances is recomputed whenever GroupedInstances or its collection changes, so a value
    /// set from outside lasts only until the next change.
    /// </summary>
    public static readonly StyledProperty<bool> HasInstancesProperty =
        AvaloniaProperty.Register<InstanceListControl, bool>(nameof(HasInstances), defaultValue: false);

    public static readonly StyledProperty<string> EmptyStateTitleProperty =
        AvaloniaProperty.Register<InstanceListControl, string>(nameof(EmptyStateTitle), defaultValue: "No Server Instances");

    public static readonly StyledProperty<string> EmptyStateMessageProperty =
        AvaloniaProperty.Register<InstanceListControl, string>(nameof(EmptyStateMessage), 
            defaultValue: "You haven't created any server instances yet. Click 'Add Server' to get started.");
    
    public IEnumerable GroupedInstances
    {
        get => GetValue(GroupedInstancesProperty);
        private set => SetValue(GroupedInstancesProperty, value);
    }

    public bool HasInstances
    {
        get => GetValue(HasInstancesProperty);
        set => SetValue(HasInstancesProperty, value);
    }

    public string EmptyStateTitle
    {
        get => GetValue(EmptyStateTitleProperty);
        set => SetValue(EmptyStateTitleProperty, value);
    }

    public string EmptyStateMessage
    {
        get => GetValue(EmptyStateMessageProperty);
        set => SetValue(EmptyStateMessageProperty, value);
    }


    public InstanceListControl()
    {
        InitializeComponent();
    }

    static InstanceListControl()
    {
        // Watch for changes to GroupedInstances to update HasInstances
        GroupedInstancesProperty.Changed.AddClassHandler<InstanceListControl>((control, args) =>
        {
            // Unhooking the old collection stops a replaced list from still updating this control.
            if (args.OldValue is INotifyCollectionChanged oldCollection)
            {
                oldCollection.CollectionChanged -= control.OnCollectionChanged;
            }

            if (args.NewValue is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += control.OnCollectionChanged;
            }

            control.UpdateHasInstances();
        });
    }

    /// <summary>
    /// With loadXaml false nothing is built. The icon's font and brush are looked up once here,
    /// while the text and border brushes use resource observables and follow later resource
    /// changes.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (!loadXaml)
        {
            return;
        }

        Name = "InstanceListRoot";

        var nameScope = new NameScope();
        nameScope.Register("InstanceListRoot", this);
        NameScope.SetNameScope(this, nameScope);

        Resources.Add("InstanceExpanderTemplate",
            new FuncDataTemplate<object>((_, _) => BuildInstanceExpander()));

        var itemsControl = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildInstanceGroupExpander())
        };
        itemsControl.Bind(ItemsControl.ItemsSourceProperty,
            new Binding(nameof(GroupedInstances)) { Source = this });

        var icon = new TextBlock
        {
            Text = "\uF390",
            FontSize = 48,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        if (this.TryFindResource("IconFontFamily", out var iconFont) && iconFont is FontFamily iconFontFamily)
        {
            icon.FontFamily = iconFontFamily;
        }
        if (this.TryFindResource("ServerIconBrush", out var iconBrush) && iconBrush is IBrush iconForeground)
        {
            icon.Foreground = iconForeground;
        }

        var title = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(EmptyStateTitle)) { Source = this });
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("PrimaryTextBrush"));

        var message = new TextBlock
        {
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding(nameof(EmptyStateMessage)) { Source = this });
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TertiaryTextBrush"));

        var emptyStatePanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 15
        };
        emptyStatePanel.Children.Add(icon);
        emptyStatePanel.Children.Add(title);
        emptyStatePanel.Children.Add(message);

        var emptyStateBorder = new Border
        {
            Padding = new Thickness(40),
            Child = emptyStatePanel
        };
        emptyStateBorder.Bind(Border.BackgroundProperty, emptyStateBorder.GetResourceObservable("CardBackgroundBrush"));
        emptyStateBorder.Bind(Border.CornerRadiusProperty, emptyStateBorder.GetResourceObservable("LargeCornerRadius"));
        emptyStateBorder.Bind(IsVisibleProperty, new Binding("!" + nameof(HasInstances)) { Source = this });

        var rootPanel = new StackPanel { Spacing = 20 };
        rootPanel.Children.Add(itemsControl);
        rootPanel.Children.Add(emptyStateBorder);

        Content = rootPanel;

        nameScope.Complete();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateHasInstances();
    }

    private void UpdateHasInstances()
    {
        var instances = GroupedInstances;
        var hasInstances = false;

        if (instances != null)
        {
            var enumerator = instances.GetEnumerator();
            // Only one step is taken. A list holding one empty group still yields true, since only
            // the outer sequence is checked.
            hasInstances = enumerator.MoveNext();
        }

        SetValue(HasInstancesProperty, hasInstances);
    }
}
