/*
 * Builds, in code, one clickable row that shows a wallet account: an avatar, its name and key, its
 * native and stablecoin balances, and a details button. BuildAccountRow sets up a four-column grid
 * and fills it by calling the other builders, each of which places its own control with
 * Grid.SetColumn. Text, colors and visibility come either from bindings on the row's data context,
 * which is the account item, or from theme resources through BindResource, so the row keeps no
 * state of its own. Only the details button looks past the item, to the enclosing UserControl's
 * data context, for its command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CaldaDex.Views;

public partial class WalletView : UserControl
{
    private Control BuildAccountRow()
    {
        // The transparent background makes the gaps between children hit-testable, so a tap
        // anywhere in the row counts, not only a tap on text or the avatar.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        BindResource(row, Border.BorderBrushProperty, "BorderBrush");
        BindResource(row, Decorator.PaddingProperty, "LargePadding");
        // Listening on the bubble route as well lets double taps that start on any child control
        // reach the row's handler.
        row.AddHandler(DoubleTappedEvent, AccountRow_DoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The avatar, balances and button columns size to their content, and the star column gives
        // the name and key all the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        row.Child = grid;

        // Each builder sets its own column, so the order of these calls does not change where the
        // controls are placed.
        grid.Children.Add(BuildAvatar());
        grid.Children.Add(BuildAccountInfo());
        grid.Children.Add(BuildBalances());
        grid.Children.Add(BuildDetailsButton());

        return row;
    }

    private Control BuildAvatar()
    {
        // A corner radius of 20 is half of the 40-pixel width and height, so the border is drawn
        // as a circle.
        var avatar = new Border
        {
            CornerRadius = new CornerRadius(20),
            Width = 40,
            Height = 40,
            Margin = new Thickness(0, 0, 15, 0)
        };
        Grid.SetColumn(avatar, 0);
        avatar.Bind(Border.BackgroundProperty, new Binding("BackgroundColor"));

        var icon = new TextBlock
        {
            FontSize = 18,
            Foreground = new ImmutableSolidColorBrush(0xFF2D3748),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(TextBlock.TextProperty, new Binding("Icon"));
        avatar.Child = icon;

        return avatar;
    }

    private Control BuildAccountInfo()
    {
        var info = new StackPanel();
        Grid.SetColumn(info, 1);

        var name = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(name, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        info.Children.Add(name);

        var publicKey = new TextBlock { FontSize = 11 };
        // The row shows the shortened key, and the full key appears only in the tooltip.
        publicKey.Bind(TextBlock.TextProperty, new Binding("TruncatedPublicKey"));
        BindResource(publicKey, TextBlock.ForegroundProperty, "SecondaryTextBrush");
        BindResource(publicKey, TextBlock.FontFamilyProperty, "MonoFontFamily");
        publicKey.Bind(ToolTip.TipProperty, new Binding("PublicKey"));
        info.Children.Add(publicKey);

        var management = new StackPanel { Orientation = Orientation.Horizontal };

        var managementIcon = new TextBlock { FontSize = 12 };
        managementIcon.Bind(TextBlock.TextProperty, new Binding("ManagementTypeIcon"));
        management.Children.Add(managementIcon);

        var managementText = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(4, 0, 0, 0)
        };
        managementText.Bind(TextBlock.TextProperty, new Binding("ManagementTypeDisplay"));
        BindResource(managementText, TextBlock.ForegroundProperty, "AccentLightBrush");
        management.Children.Add(managementText);

        info.Children.Add(management);
        return info;
    }

    private Control BuildBalances()
    {
        var balances = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(15, 0, 15, 0)
        };
        Grid.SetColumn(balances, 2);

        var nativeBalance = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The F2 format rounds to two decimals, so a Balance of 12.5 is shown as "12.50 XLM".
        nativeBalance.Bind(TextBlock.TextProperty, new Binding("Balance") { StringFormat = "{0:F2} XLM" });
        BindResource(nativeBalance, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        balances.Children.Add(nativeBalance);

        // The asset prefix builds the bound property names: "Usdc" binds UsdcOpacity,
        // FormattedUsdcBalance, UsdcForeground and HasUsdcTrustline, so the account item needs a
        // matching set of properties for each prefix passed here.
        balances.Children.Add(BuildStablecoinLine("Usdc", " USD", "(USDC)", new Thickness(0, 2, 0, 0)));
        balances.Children.Add(BuildStablecoinLine("Eurc", " EUR", "(EURC)", new Thickness(0, 1, 0, 0)));

        return balances;
    }

    private Control BuildStablecoinLine(string asset, string unit, string code, Thickness margin)
    {
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = margin
        };
        // Opacity is bound per asset, so the item can dim one stablecoin line without hiding it.
        line.Bind(Visual.OpacityProperty, new Binding($"{asset}Opacity"));

        var amount = new TextBlock { FontSize = 12 };
        amount.Bind(TextBlock.TextProperty, new Binding($"Formatted{asset}Balance"));
        amount.Bind(TextBlock.ForegroundProperty, new Binding($"{asset}Foreground"));
        line.Children.Add(amount);

        var unitText = new TextBlock
        {
            Text = unit,
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            Margin = new Thickness(2, 0, 5, 0)
        };
        unitText.Bind(TextBlock.ForegroundProperty, new Binding($"{asset}Foreground"));
        line.Children.Add(unitText);

        var codeText = new TextBlock
        {
            Text = code,
            FontSize = 10
        };
        BindResource(codeText, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        line.Children.Add(codeText);

        var noTrustline = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(5, 0, 0, 0)
        };
        // The leading "!" negates the bound boolean, so this warning is visible only when the
        // account has no trustline for this asset.
        noTrustline.Bind(Visual.IsVisibleProperty, new Binding($"!Has{asset}Trustline"));

        var warningIcon = new TextBlock
        {
            Text = "\uF05E",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The glyph in Text only renders correctly in the icon font that SetIconFont applies.
        SetIconFont(warningIcon);
        BindResource(warningIcon, TextBlock.ForegroundProperty, "StatusIconBrush");
        noTrustline.Children.Add(warningIcon);

        var warningText = new TextBlock
        {
            Text = "No trustline",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(warningText, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        noTrustline.Children.Add(warningText);

        line.Children.Add(noTrustline);
        return line;
    }

    private Control BuildDetailsButton()
    {
        // Making the button non-focusable keeps it out of keyboard focus, and its transparent
        // background blends it into the row until the hover and pressed styles change it.
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Width = 30,
            Height = 30,
            Focusable = false
        };
        Grid.SetColumn(button, 3);

        // Inside the row, DataContext is the account item, so the command is found on the
        // DataContext of the nearest UserControl ancestor.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ShowAccountDetailsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty Binding resolves to the data context itself, so the command receives the
        // account item of this row.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, "Account details");

        // These local styles react to the pointerover and pressed pseudo-classes, and the dynamic
        // resources in their setters follow theme changes.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HoverBrush")) }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SelectedBrush")) }
        });

        var menuIcon = new TextBlock
        {
            Text = "\uF142",
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetIconFont(menuIcon);
        BindResource(menuIcon, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        button.Content = menuIcon;

        return button;
    }

    /// <summary>
    /// A dynamic resource binding looks the key up again when resources change, which lets every
    /// themed brush, padding and font in the row follow a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }
}
