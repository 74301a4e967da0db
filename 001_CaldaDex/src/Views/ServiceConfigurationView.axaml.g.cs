using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CaldaDex.Views {
    public partial class ServiceConfigurationView : UserControl {
        private static Panel CreateTagsPanel() {
            var panel = new WrapPanel();
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        private static Control CreateTagChip() {
            var border = new Border {
                CornerRadius = new CornerRadius(16, 16, 16, 16),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 6, 4)
            };
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("InfoBackgroundBrush"));

            var text = new TextBlock {
                FontSize = 11,
                FontWeight = FontWeight.Normal
            };
            text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));

            border.Child = text;
            return border;
        }

        private static Control CreateErrorMessage() {
            return CreateMessage("ErrorBackgroundBrush", 0xFFEF4444u, "\uF00D", "Error", "ErrorBrush");
        }

        private static Control CreateWarningMessage() {
            return CreateMessage("WarningBackgroundBrush", 0xFFF59E0Bu, "\uF071", "Warning", "WarningBrush");
        }

        private static Control CreateMessage(string backgroundKey, uint borderColor, string icon, string title, string titleBrushKey) {
            var border = new Border {
                BorderBrush = new ImmutableSolidColorBrush(borderColor),
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Padding = new Thickness(8, 8, 8, 8),
                Margin = new Thickness(0, 0, 0, 5)
            };
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable(backgroundKey));

            var content = new StackPanel();
            border.Child = content;

            var header = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            content.Children.Add(header);

            var iconText = new TextBlock {
                Text = icon,
                FontSize = 12
            };
            iconText.Bind(TextBlock.FontFamilyProperty, iconText.GetResourceObservable("IconFontFamily"));
            header.Children.Add(iconText);

            var titleText = new TextBlock {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeight.Medium
            };
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable(titleBrushKey));
            header.Children.Add(titleText);

            var messageText = new TextBlock {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            messageText.Bind(TextBlock.TextProperty, new Binding());
            content.Children.Add(messageText);

            return border;
        }
    }
}
