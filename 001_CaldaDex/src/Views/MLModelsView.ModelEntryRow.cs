/*
 * Builds, in code rather than XAML, the visual tree for one model card in the models view.
 * BuildModelEntryRow lays out a four-column grid and fills it with pieces made by CreateBadge and
 * CreateActionButton. BindResource attaches theme brushes by resource key, so they follow resource
 * changes. No control here is given a data source of its own: every Binding path resolves against
 * the DataContext the card inherits. The card therefore works only where each item's DataContext
 * exposes these properties and commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CaldaDex.ViewModels;

namespace CaldaDex.Views;

public partial class MLModelsView: UserControl
{
    /// <summary>
    /// Builds one model card: status dot, name with framework and kind badges,
    /// status line, and the pricing and remove buttons.
    /// </summary>
    private static Control BuildModelEntryRow()
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(15, 12),
            Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(1)
        };
        BindResource(card, Border.BackgroundProperty, "AppBackgroundBrush");
        BindResource(card, Border.BorderBrushProperty, "CardBorderBrush");

        // The dot and both buttons size to their content, and the details column takes the
        // remaining width. Long names or messages therefore squeeze the text area instead of
        // pushing the buttons off the card.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        card.Child = grid;

        // A corner radius of 6 on a 10x10 box is more than half its size, so the box renders as a
        // circle. Top alignment with a 5 top margin keeps it level with the title row rather than
        // centred on the whole card.
        var statusDot = new Border
        {
            CornerRadius = new CornerRadius(6),
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 12, 0)
        };
        // The same StatusColor path also drives the status text foreground, so the dot and the
        // status text show the same colour.
        statusDot.Bind(Border.BackgroundProperty, new Binding("StatusColor"));
        Grid.SetColumn(statusDot, 0);
        grid.Children.Add(statusDot);

        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 5 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        details.Children.Add(titleRow);

        var modelName = new TextBlock { FontSize = 14, FontWeight = FontWeight.Medium };
        modelName.Bind(TextBlock.TextProperty, new Binding("ModelName"));
        BindResource(modelName, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        titleRow.Children.Add(modelName);

        // This badge takes a fixed theme brush, while the kind badge below takes its colour from
        // the item and hides itself when HasKind is false.
        var frameworkBadge = CreateBadge("Framework");
        BindResource(frameworkBadge, Border.BackgroundProperty, "AccentBrush");
        titleRow.Children.Add(frameworkBadge);

        var kindBadge = CreateBadge("KindDisplay");
        kindBadge.Bind(Border.BackgroundProperty, new Binding("KindBadgeColor"));
        kindBadge.Bind(Visual.IsVisibleProperty, new Binding("HasKind"));
        titleRow.Children.Add(kindBadge);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        details.Children.Add(statusRow);

        var statusText = new TextBlock { FontSize = 12, FontWeight = FontWeight.Medium };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusDisplay"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusColor"));
        statusRow.Children.Add(statusText);

        var separator = new TextBlock { Text = "•", FontSize = 12 };
        BindResource(separator, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        statusRow.Children.Add(separator);

        var deploymentMessage = new TextBlock { FontSize = 12 };
        deploymentMessage.Bind(TextBlock.TextProperty, new Binding("DeploymentStatusMessage"));
        BindResource(deploymentMessage, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        statusRow.Children.Add(deploymentMessage);

        // Visibility and enablement come from different properties. CanShowPricing hides the
        // button entirely, while CanConfigure only disables it, so the button can be visible but
        // disabled. The right margin of 8 spaces it from the remove button.
        var configureButton = CreateActionButton("AccentBrush", "⚙", "Pricing and Service Level", "ConfigureCommand", "CanConfigure");
        configureButton.Margin = new Thickness(0, 0, 8, 0);
        configureButton.Bind(Visual.IsVisibleProperty, new Binding("CanShowPricing"));
        Grid.SetColumn(configureButton, 2);
        grid.Children.Add(configureButton);

        // Unlike the configure button, this button has no visibility binding and is always shown;
        // only its enabled state changes, through CanRemove.
        var removeButton = CreateActionButton("ErrorBrush", "✕", "Remove", "RemoveCommand", "CanRemove");
        Grid.SetColumn(removeButton, 3);
        grid.Children.Add(removeButton);

        return card;
    }

    /// <summary>
    /// The caller must set the badge background. The text uses the card background brush so that it
    /// contrasts with whatever fill the caller chooses.
    /// </summary>
    private static Border CreateBadge(string textPath)
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 2)
        };

        var text = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        BindResource(text, TextBlock.ForegroundProperty, "CardBackgroundBrush");
        badge.Child = text;

        return badge;
    }

    private static Button CreateActionButton(string backgroundKey, string icon, string label, string commandPath, string enabledPath)
    {
        var button = new Button
        {
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6),
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(button, TemplatedControl.BackgroundProperty, backgroundKey);
        BindResource(button, TemplatedControl.ForegroundProperty, "CardBackgroundBrush");
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));

        // This style is local to the button. While the button has the :disabled pseudo-class, it
        // replaces the keyed background with the tertiary text brush and halves the opacity.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("TertiaryTextBrush")),
                new Setter(Visual.OpacityProperty, 0.5)
            }
        });

        // The icon and the label are separate text blocks, so each caller supplies both; for
        // example, the remove row passes "✕" and "Remove".
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock { Text = icon, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        button.Content = content;

        return button;
    }

    /// <summary>
    /// Routes every theme brush through a dynamic resource lookup by key, so colours update when
    /// the application's resources change.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }
}
