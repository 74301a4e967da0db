/*
 * Builds two shared templates for the dialog: each item renders as a centered glyph text block,
 * and the items are laid out in a four-column grid.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace CaldaDex.Views.Dialogs
{
    public partial class AccountDetailsDialog : Window
    {
        private static readonly IDataTemplate IconTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            var icon = new TextBlock();
            icon.Bind(TextBlock.TextProperty, new Binding("FontAwesomeX"));
            // The font follows the IconFontFamily resource as an observable, so the glyph font
            // updates if that resource changes.
            icon.Bind(TextBlock.FontFamilyProperty, icon.GetResourceObservable("IconFontFamily"));
            icon.FontSize = 20;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            return icon;
        });

        private static readonly ITemplate<Panel?> IconPanelTemplate = new FuncTemplate<Panel?>(() =>
        {
            var grid = new UniformGrid();
            // Template priority means a value set locally on the grid still wins over this
            // four-column default.
            grid.SetValue(UniformGrid.ColumnsProperty, 4, BindingPriority.Template);
            return grid;
        });
    }
}
