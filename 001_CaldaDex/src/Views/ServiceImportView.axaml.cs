/*
 * Avalonia user control whose code-behind only loads its XAML layout; unused-using warnings are
 * muted around the imports.
 */
#pragma warning disable IDE0005

using Avalonia;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;

#pragma warning restore IDE0005

namespace CaldaDex.Views.Import;

public partial class ServiceImportView : UserControl
{
    public ServiceImportView()
    {
        // Builds the control tree from the paired XAML, so this call must come first.
        InitializeComponent();
    }
}
