/*
 * Builds static Avalonia templates for showing tags as chips: a horizontal wrap panel arranges the
 * items, and each item becomes a rounded, padded border holding small text. The border's
 * background comes from a dynamic resource, so it follows later resource or theme changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace CaldaDex.Views.ModelSource;

public partial class CivitaiModelBrowserControl : UserControl
{
    private static class TagTemplates
    {
        public static readonly ITemplate<Panel?> TagPanel = new FuncTemplate<Panel?>(() =>
            new WrapPanel
            {
                Orientation = Orientation.Horizontal
            });

        public static readonly IDataTemplate TagChip = new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 4, 4)
            };
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppBackgroundBrush"));

            var text = new TextBlock
            {
                FontSize = 11
            };
            // A binding with no path targets the item itself, so each chip shows the item's string
            // form.
            text.Bind(TextBlock.TextProperty, new Binding());

            border.Child = text;
            return border;
        });
    }
}
