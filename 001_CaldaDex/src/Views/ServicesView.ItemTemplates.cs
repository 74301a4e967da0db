/*
 * Builds two code-defined Avalonia templates: a horizontal wrap panel for laying out items, and a
 * rounded pill that shows each item's DisplayText. The item template creates a new Border and
 * TextBlock every time it is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace CaldaDex.Views
{
    public partial class ServicesView : UserControl
    {
        private static ITemplate<Panel?> CreateWrapItemsPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() => new WrapPanel
            {
                Orientation = Orientation.Horizontal
            });
        }

        private static IDataTemplate CreateDisplayTextItemTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var border = new Border
                {
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(12, 6),
                    Margin = new Thickness(3)
                };
                // A resource observable, rather than a one-off lookup, keeps the brush updated
                // when the resource changes, such as on a theme switch.
                border.Bind(Border.BackgroundProperty, border.GetResourceObservable("InfoBackgroundBrush"));

                var text = new TextBlock
                {
                    FontSize = 11
                };
                border.Child = text;
                // Resolved by name against the item's data context, so every item must expose
                // DisplayText.
                text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("SecondaryTextBrush"));

                return border;
            });
        }
    }
}
