/*
 * Builds the card for one service group entirely in code, as a control tree whose values all come
 * from bindings on the DataContext it inherits, the group item. The card switches between a locked
 * display mode and an unlocked edit mode through the item's LockedForEditing flag. That flag
 * drives the border colour, which of title or name editor shows, whether Route Settings is
 * enabled, and the Edit button's toggle. Commands are resolved on the page view model through
 * ViewModelBinding, with the group item as their parameter. ApplyIconFont gives the glyph text
 * blocks the icon font from this view's resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using CaldaDex.Services;
using CaldaDex.ViewModels;
using System.Linq;
using Serilog;

namespace CaldaDex.Views;

public partial class ServiceConfigurationView : UserControl
{
    /// <summary>
    /// Each call returns a fresh, unshared tree and takes no data. Nothing is read at build time
    /// except the icon font, so the card shows nothing useful until it sits under a DataContext
    /// with the bound properties.
    /// </summary>
    private Control BuildServiceGroupCard()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 20, 20),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Top
        };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
        // Bound at Style priority instead of the default local-value priority, because a local
        // value would outrank the style setters below and the border would never change colour
        // when editing is toggled.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("CardBorderBrush"), BindingPriority.Style);

        // The colour styles apply only while the card is visible. The nested selectors then choose
        // AccentBrush when Tag reads "True" (unlocked) and CardBorderBrush when it reads "False"
        // (locked).
        var visibleCardStyle = new Style(x => x.OfType<Border>().PropertyEquals(Visual.IsVisibleProperty, true));
        var unlockedStyle = new Style(x => x.Nesting().PropertyEquals(Control.TagProperty, "True"));
        unlockedStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")));
        visibleCardStyle.Children.Add(unlockedStyle);
        var lockedStyle = new Style(x => x.Nesting().PropertyEquals(Control.TagProperty, "False"));
        lockedStyle.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush")));
        visibleCardStyle.Children.Add(lockedStyle);
        card.Styles.Add(visibleCardStyle);
        // Tag carries the negated lock flag, so Tag is true while the item is being edited; the
        // styles above compare against it.
        card.Bind(Control.TagProperty, new Binding("!LockedForEditing"));

        // A Grid is used so the overlay added last shares the same cell as the content and is
        // drawn on top of it.
        var layout = new Grid();
        card.Child = layout;

        var content = new StackPanel();
        layout.Children.Add(content);

        var header = new Border
        {
            CornerRadius = new CornerRadius(12, 12, 0, 0),
            Padding = new Thickness(20, 6),
            BorderThickness = new Thickness(1, 1, 1, 0)
        };
        header.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HeaderBackgroundBrush"));
        header.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush"));
        content.Children.Add(header);

        var headerStack = new StackPanel { Spacing = 8 };
        header.Child = headerStack;

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Shown only while locked; the name editor below is shown only while unlocked. Exactly one
        // form of the name is therefore visible.
        titleRow.Bind(Visual.IsVisibleProperty, new Binding("LockedForEditing"));
        headerStack.Children.Add(titleRow);

        var title = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("ServiceName"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("HeaderForegroundBrush"));
        titleRow.Children.Add(title);

        var hiddenBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        hiddenBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WarningBackgroundBrush"));
        // The warning-coloured badge appears only while the item's IsHidden is true.
        hiddenBadge.Bind(Visual.IsVisibleProperty, new Binding("IsHidden"));
        titleRow.Children.Add(hiddenBadge);

        var hiddenContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        hiddenBadge.Child = hiddenContent;

        var hiddenIcon = new TextBlock
        {
            Text = "\uF070",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Without an IconFontFamily resource the glyph keeps the default font.
        ApplyIconFont(hiddenIcon);
        hiddenIcon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningBrush"));
        hiddenContent.Children.Add(hiddenIcon);

        var hiddenLabel = new TextBlock
        {
            Text = "Hidden",
            FontSize = 11,
            FontWeight = FontWeight.Medium
        };
        hiddenLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningBrush"));
        hiddenContent.Children.Add(hiddenLabel);

        var nameEditor = new TextBox
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 2)
        };
        // TwoWay writes every edit straight back to ServiceName, which the locked title reads as
        // well.
        nameEditor.Bind(TextBox.TextProperty, new Binding("ServiceName") { Mode = BindingMode.TwoWay });
        nameEditor.Bind(TextBox.ForegroundProperty, new DynamicResourceExtension("HeaderForegroundBrush"));
        nameEditor.Bind(TextBox.BorderBrushProperty, new DynamicResourceExtension("AccentBrush"));
        nameEditor.Bind(Visual.IsVisibleProperty, new Binding("!LockedForEditing"));
        headerStack.Children.Add(nameEditor);

        var backendUrl = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        backendUrl.Bind(TextBlock.TextProperty, new Binding("BackendUrl"));
        backendUrl.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
        headerStack.Children.Add(backendUrl);

        // Column 0 stretches for the pricing options and column 1 sizes to the buttons. Row 0 is
        // sized to its content and row 1 takes the remaining height.
        var body = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(12)
        };
        content.Children.Add(body);

        var optionsWrap = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(optionsWrap, 0);
        // Spanning both rows lets the options wrap down the full card height beside the button
        // column.
        Grid.SetRowSpan(optionsWrap, 2);
        body.Children.Add(optionsWrap);

        // Each pricing option is built by PricingOptionCardTemplates.BuildPricingOptionCard. The data parameters are ignored
        // because the built controls take their values from bindings on the item's DataContext.
        var pricingOptions = new ItemsControl
        {
            ItemsPanel = WrapItemsPanel,
            ItemTemplate = new FuncDataTemplate<PricingOptionViewModel>((_, _) => (Control)PricingOptionCardTemplates.BuildPricingOptionCard(null!))
        };
        // Each entry in PricingOptions gets its own card from the item template above, and those
        // cards inherit the entry as their DataContext.
        pricingOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("PricingOptions"));
        optionsWrap.Children.Add(pricingOptions);

        // The remove and actions hosts share column 1 in separate rows. One is aligned to the top
        // and the other to the bottom, so they stack at opposite ends of the column rather than overlapping.
        var removeHost = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0),
            Background = Brushes.Transparent
        };
        Grid.SetColumn(removeHost, 1);
        body.Children.Add(removeHost);

        var removeButton = new Button
        {
            Content = "Remove",
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(6),
            MinWidth = 100,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        removeButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        removeButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
        // The command lives on the page view model, while the parameter, an empty Binding, is the
        // card's own DataContext, so the view model receives the group to remove.
        removeButton.Bind(Button.CommandProperty, ViewModelBinding("RemoveServiceGroupCommand"));
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        // Only service-specific groups can be removed; for other groups the button is hidden and
        // the top of column 1 stays empty.
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsServiceSpecific"));
        removeHost.Child = removeButton;

        var actionsHost = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0),
            Background = Brushes.Transparent
        };
        Grid.SetColumn(actionsHost, 1);
        Grid.SetRow(actionsHost, 1);
        body.Children.Add(actionsHost);

        var actions = new StackPanel { Spacing = 8 };
        actionsHost.Child = actions;

        var editButton = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(6),
            MinWidth = 130,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        editButton.Bind(Button.ContentProperty, new Binding("EditButtonText"));
        editButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        editButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
        // Clicking Edit sets LockedForEditing on the group item to the negation of its current
        // value. It toggles between locked and editing, and every binding above on the flag
        // follows.
        var toggleLock = new ChangePropertyAction { PropertyName = "LockedForEditing" };
        toggleLock.Bind(ChangePropertyAction.TargetObjectProperty, new Binding());
        toggleLock.Bind(ChangePropertyAction.ValueProperty, new Binding("!LockedForEditing"));
        var editClicked = new EventTriggerBehavior { EventName = "Click" };
        editClicked.Actions.Add(toggleLock);
        // The trigger is attached through Interaction's behaviour collection, which runs its
        // actions on each Click.
        Interaction.GetBehaviors(editButton).Add(editClicked);
        actions.Children.Add(editButton);

        var routeSettingsButton = new Button
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(6),
            MinWidth = 130,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        routeSettingsButton.Bind(Button.BackgroundProperty, new DynamicResourceExtension("InfoBrush"));
        routeSettingsButton.Bind(Button.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
        // Route Settings is usable only while locked. During name editing it is disabled, and the
        // command is never invoked from an editing card.
        routeSettingsButton.Bind(InputElement.IsEnabledProperty, new Binding("LockedForEditing"));
        routeSettingsButton.Bind(Button.CommandProperty, ViewModelBinding("OpenRouteSettingsCommand"));
        // As with Remove, the group item itself is passed to the page-level command.
        routeSettingsButton.Bind(Button.CommandParameterProperty, new Binding());

        var routeSettingsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var routeSettingsIcon = new TextBlock
        {
            Text = "\uF013",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyIconFont(routeSettingsIcon);
        routeSettingsContent.Children.Add(routeSettingsIcon);
        routeSettingsContent.Children.Add(new TextBlock
        {
            Text = "Route Settings",
            VerticalAlignment = VerticalAlignment.Center
        });
        routeSettingsButton.Content = routeSettingsContent;
        actions.Children.Add(routeSettingsButton);

        // The brush colour is ARGB, so 0x80000000 is black at alpha 0x80 (128 of 255), about half
        // opaque, dimming the card beneath. The hand cursor signals that the whole surface is
        // clickable.
        var overlay = new Border
        {
            Background = new ImmutableSolidColorBrush(0x80000000u),
            CornerRadius = new CornerRadius(12),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // When HasOverlay is false the overlay is not visible, so it neither draws nor catches
        // taps, and the buttons beneath work normally.
        overlay.Bind(Visual.IsVisibleProperty, new Binding("HasOverlay"));
        // Tapping anywhere on the overlay starts service-specific pricing for this card's group
        // item, with the command resolved on the page view model. The action is not in the visual
        // tree, so its bindings name their sources: this view and the overlay.
        var createPricing = new InvokeCommandAction();
        createPricing.Bind(InvokeCommandAction.CommandProperty, new Binding("DataContext.CreateServiceSpecificPricingCommand") { Source = this });
        createPricing.Bind(InvokeCommandAction.CommandParameterProperty, new Binding("DataContext") { Source = overlay });
        var overlayTapped = new EventTriggerBehavior { EventName = "Tapped" };
        overlayTapped.Actions.Add(createPricing);
        Interaction.GetBehaviors(overlay).Add(overlayTapped);
        // Added after the content so it lies above it and receives the tap instead of the controls
        // underneath.
        layout.Children.Add(overlay);

        return card;
    }

    /// <summary>
    /// Walks up from the bound control to the nearest ancestor UserControl and reads a member of
    /// its DataContext. For a card hosted in this view that is the page view model. A UserControl
    /// nested closer to the card would be found first instead.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    /// <summary>
    /// Resolves the resource from this view rather than from the text block, so the lookup works
    /// while the card is still being built and not yet attached.
    /// </summary>
    private void ApplyIconFont(TextBlock textBlock)
    {
        // An absent resource, or one that is not a FontFamily, leaves the text block's font
        // untouched, with no error.
        if (this.FindResource("IconFontFamily") is FontFamily iconFont)
            textBlock.FontFamily = iconFont;
    }
}
