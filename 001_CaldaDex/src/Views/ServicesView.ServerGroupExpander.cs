/*
 * Builds in code the expander card for one server group, made of a header and a body that lists
 * the group's services. Its bindings name no source, so they resolve against the expander's data
 * context, which supplies Name, Description, ServerUrl, HasServerUrl, OpenServerUrlCommand,
 * ServiceCountDisplay and Services. Brushes and padding come from dynamic resources, so a theme
 * change restyles an existing card without rebuilding it. Each service item is built by
 * BuildServiceCard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CaldaDex.Converters;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class ServicesView : UserControl
{
    /// <summary>
    /// Returns a new array with fresh instances of the seven converters on every call, so no two
    /// callers share the same array.
    /// </summary>
    private static object[] CreateConverterResources() => new object[]
    {
        new ExpirationToBorderConverter(),
        new ExpirationToBackgroundConverter(),
        new ExpirationToColorConverter(),
        new ExpirationToWarningBackgroundConverter(),
        new ExpirationToWarningTextConverter(),
        new StringToBoolConverter(),
        new TupleConverter()
    };

    private Expander CreateServerGroupExpander()
    {
        var icon = new TextBlock
        {
            Text = "\uF233",
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The icon font is applied only if the resource exists and is a FontFamily; otherwise the
        // text block keeps its inherited font.
        if (this.TryFindResource("IconFontFamily", out var iconFont) && iconFont is FontFamily fontFamily)
            icon.FontFamily = fontFamily;
        // The glyph is painted with the card background brush over the accent-colored border set
        // below, so it reads as a cutout in the accent tile.
        icon.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CardBackgroundBrush"));

        var iconBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 15, 0),
            Child = icon
        };
        iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBrush"));
        // Columns 0, 1 and 2 match the "Auto,*,Auto" grid below: the icon and the count badge size
        // to their content, and the title panel takes the remaining width.
        Grid.SetColumn(iconBorder, 0);

        var nameText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("PrimaryTextBrush"));

        var descriptionText = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0)
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));

        var serverUrlText = new TextBlock
        {
            FontSize = 11,
            TextDecorations = TextDecorations.Underline
        };
        serverUrlText.Bind(TextBlock.TextProperty, new Binding("ServerUrl"));
        serverUrlText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));

        // Background, border and padding are removed so the button renders as the underlined URL
        // text alone, while still running the bound command.
        var serverUrlButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 4, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = serverUrlText
        };
        serverUrlButton.Bind(Button.CommandProperty, new Binding("OpenServerUrlCommand"));
        // Hidden when HasServerUrl is false, so a group without a URL shows no empty link row.
        serverUrlButton.Bind(Visual.IsVisibleProperty, new Binding("HasServerUrl"));

        var titlePanel = new StackPanel
        {
            Children = { nameText, descriptionText, serverUrlButton }
        };
        Grid.SetColumn(titlePanel, 1);

        var serviceCountText = new TextBlock
        {
            FontSize = 12
        };
        serviceCountText.Bind(TextBlock.TextProperty, new Binding("ServiceCountDisplay"));
        serviceCountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SecondaryTextBrush"));

        var serviceCountBadge = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Center,
            Child = serviceCountText
        };
        serviceCountBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("HeaderBackgroundBrush"));
        Grid.SetColumn(serviceCountBadge, 2);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { iconBorder, titlePanel, serviceCountBadge }
        };

        var header = new Border
        {
            Child = headerGrid
        };
        // Padding is set through a dynamic resource, so the LargePadding resource must resolve to
        // a Thickness.
        header.Bind(Decorator.PaddingProperty, new DynamicResourceExtension("LargePadding"));

        var servicesList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ServiceViewModel>((_, _) => BuildServiceCard())
        };
        servicesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Services"));

        var expander = new Expander
        {
            IsExpanded = true,
            Margin = new Thickness(0, 0, 0, 15),
            Header = header,
            Content = new StackPanel
            {
                Margin = new Thickness(15),
                Children = { servicesList }
            }
        };
        // Groups start expanded, and the card-expander class lets styles target this expander.
        expander.Classes.Add("card-expander");
        return expander;
    }
}
