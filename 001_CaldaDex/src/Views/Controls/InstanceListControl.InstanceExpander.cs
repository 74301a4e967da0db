/*
 * Builds one instance card in code as an Expander: the header shows the status dot, the name, a
 * status row and the hourly price, and the body shows detail rows, a status message, the port
 * mappings and the action buttons. Every data binding resolves against the card's DataContext,
 * while colours come from theme resources. BuildPageCommandButton routes most buttons to the
 * page's commands and passes the card's item along. BuildActionButton gives every button the same
 * look. BuildDetailRow lays out each label and value pair.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CaldaDex.Views.Controls;

public partial class InstanceListControl : UserControl
{
    /// <summary>
    /// Builds one instance card (the "InstanceExpanderTemplate" resource). Its DataContext is an
    /// InstanceViewModel; the action buttons run the page's commands, found on the DataContext of
    /// the name scope root "InstanceListRoot", with the InstanceViewModel as parameter.
    /// </summary>
    private Control BuildInstanceExpander()
    {
        // The card starts collapsed, so only the header shows until it is expanded; the bottom
        // margin of 10 spaces the cards apart in the list.
        var expander = new Expander
        {
            IsExpanded = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // DynamicResourceExtension looks the brush up again whenever the resource changes, for
        // example on a theme switch, instead of keeping a fixed brush.
        expander.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
        expander.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("CardBorderBrush"));

        // Header: status dot, name with status and provider, hourly price.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(5, 8, 10, 8)
        };

        // This goes in the first Auto column of the "Auto,*,Auto" grid; the right margin of 12
        // separates the dot from the title.
        var statusIcon = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        statusIcon.Bind(TextBlock.TextProperty, new Binding("StatusIcon"));
        Grid.SetColumn(statusIcon, 0);
        headerGrid.Children.Add(statusIcon);

        // The title sits in the * column, so it takes whatever width the dot and the price leave.
        var titlePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(titlePanel, 1);

        // Because the name sits in the * column, a long name is cut off with an ellipsis and the
        // price column is not pushed aside.
        var name = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
        titlePanel.Children.Add(name);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var statusText = new TextBlock { FontSize = 12, FontWeight = FontWeight.Medium };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusDisplay"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusColor"));
        statusRow.Children.Add(statusText);

        // The progress glyph appears only while IsDeploying is true.
        var progress = new TextBlock { FontSize = 12 };
        progress.Bind(TextBlock.TextProperty, new Binding("ProgressIcon"));
        progress.Bind(IsVisibleProperty, new Binding("IsDeploying"));
        progress.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
        statusRow.Children.Add(progress);

        // The provider text sits in a rounded pill with a radius of 10 and a header background.
        var providerText = new TextBlock { FontSize = 11 };
        providerText.Bind(TextBlock.TextProperty, new Binding("ProviderBadge"));
        providerText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
        var providerBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 1, 6, 1),
            Child = providerText
        };
        providerBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HeaderBackgroundBrush"));
        statusRow.Children.Add(providerBadge);

        // Like the main status text, this colour comes from the view model rather than from a
        // theme brush.
        var brileVoStatus = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        brileVoStatus.Bind(TextBlock.TextProperty, new Binding("BrileVoStatusDisplay"));
        brileVoStatus.Bind(TextBlock.ForegroundProperty, new Binding("BrileVoStatusColor"));
        statusRow.Children.Add(brileVoStatus);

        titlePanel.Children.Add(statusRow);
        headerGrid.Children.Add(titlePanel);

        var price = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0)
        };
        // StringFormat "${0:F2}/hr" always shows two decimals; an HourlyPrice of 1.5 shows as
        // "$1.50/hr".
        price.Bind(TextBlock.TextProperty, new Binding("HourlyPrice") { StringFormat = "${0:F2}/hr" });
        price.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));
        Grid.SetColumn(price, 2);
        headerGrid.Children.Add(price);

        expander.Header = headerGrid;

        // Body: details, port mappings, status message and actions.
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(15, 5, 15, 15) };

        // Each row's value binds to the given property path on the card's InstanceViewModel.
        body.Children.Add(BuildDetailRow("GPU:", "GpuModel"));
        body.Children.Add(BuildDetailRow("Specs:", "Specifications"));
        body.Children.Add(BuildDetailRow("Location:", "LocationDisplay"));
        body.Children.Add(BuildDetailRow("ID:", "Id"));

        // Wrapping makes a long message grow downward instead of widening the card.
        var statusMessage = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        statusMessage.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        statusMessage.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
        body.Children.Add(statusMessage);

        // Instance.PortMappings is a dictionary: each entry is a container port (Key) with its
        // host bindings (Value), the shape BuildInstanceGroup lays out.
        var ports = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildInstanceGroup())
        };
        // The template ignores its arguments, so each entry gets a freshly built group control,
        // and that control inherits the entry as its DataContext.
        ports.Bind(ItemsControl.ItemsSourceProperty, new Binding("Instance.PortMappings"));
        body.Children.Add(ports);

        // A WrapPanel lets the buttons flow onto another row when the card is narrow; each
        // button's right and bottom margins of 8 keep them apart.
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };

        // Show Web binds to a command on the card's own view model, unlike the page command
        // buttons below.
        var openWeb = BuildActionButton("\uF0AC", "Show Web", "SuccessBrush");
        openWeb.Bind(Button.CommandProperty, new Binding("OpenBrileVoCommand"));
        openWeb.Bind(IsVisibleProperty, new Binding("CanOpenBrileVo"));
        actions.Children.Add(openWeb);

        // Each of these buttons is visible only while the named view model property is true.
        actions.Children.Add(BuildPageCommandButton("\uF04B", "Start", "StartInstanceCommand", "CanStart", "AccentBrush"));
        actions.Children.Add(BuildPageCommandButton("\uF04D", "Stop", "StopInstanceCommand", "CanStop", "AccentBrush"));
        actions.Children.Add(BuildPageCommandButton("\uF2F9", "Re-inject", "ReinjectEnvironmentCommand", "CanReinject", "AccentBrush"));
        actions.Children.Add(BuildPageCommandButton("\uF062", "Upgrade", "UpgradeToControlPlaneCommand", "CanUpgrade", "AccentBrush"));
        actions.Children.Add(BuildPageCommandButton("\uF013", "Configure", "ConfigureInstanceCommand", "IsBrileVoReady", "AccentBrush"));
        // SSH and Destroy pass no visibility property, so they always show.
        actions.Children.Add(BuildPageCommandButton("\uF120", "SSH", "ConnectToInstanceCommand", null, "AccentBrush"));
        // Destroy gets the warning background, and it runs the confirmation command rather than
        // destroying the instance directly.
        actions.Children.Add(BuildPageCommandButton("\uF1F8", "Destroy", "ShowDestroyConfirmationCommand", null, "WarningBorderBrush"));

        body.Children.Add(actions);
        expander.Content = body;

        return expander;
    }

    /// <summary>
    /// The grid has a fixed 80-pixel label column, so the values of all rows line up.
    /// </summary>
    private static Control BuildDetailRow(string label, string path)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("80,*") };

        var labelText = new TextBlock { Text = label, FontSize = 12 };
        labelText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
        grid.Children.Add(labelText);

        // SelectableTextBlock lets the user select and copy values such as the ID.
        var value = new SelectableTextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        value.Bind(TextBlock.TextProperty, new Binding(path));
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);

        return grid;
    }

    /// <summary>
    /// A button running one of the page's commands (DataContext of "InstanceListRoot") for the
    /// card's InstanceViewModel, shown only while the view model's visibleWhen property is true.
    /// </summary>
    private Button BuildPageCommandButton(string icon, string text, string commandName, string? visibleWhen, string backgroundKey)
    {
        var button = BuildActionButton(icon, text, backgroundKey);
        // ElementName makes the path resolve on InstanceListRoot instead of the card. The name
        // scope is read from this control once, when the button is built, and is held weakly so
        // the binding does not keep it alive.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            ElementName = "InstanceListRoot",
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        // "." binds the parameter to the card's DataContext, so the page command receives the
        // InstanceViewModel itself.
        button.Bind(Button.CommandParameterProperty, new Binding("."));
        // A null visibleWhen adds no visibility binding, so the button stays visible.
        if (visibleWhen != null)
        {
            button.Bind(IsVisibleProperty, new Binding(visibleWhen));
        }
        return button;
    }

    private static Button BuildActionButton(string icon, string text, string backgroundKey)
    {
        // The IconFontFamily resource is what renders the icon string as a glyph.
        var iconText = new TextBlock
        {
            Text = icon,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconText.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("IconFontFamily"));

        var button = new Button
        {
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 8, 8),
            FontSize = 12,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { iconText, new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } }
            }
        };
        // The background comes from the caller's key. The text and icon use the card background
        // brush, so the button's colours are the reverse of the card's.
        button.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension(backgroundKey));
        button.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));
        return button;
    }
}
