using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using CaldaDex.Services;
using Serilog;

namespace CaldaDex.Views.ModelSource;

public partial class HuggingFaceModelBrowserControl : UserControl
{
    /// <summary>
    /// Each use builds a new StackPanel, so one static template can back many lists.
    /// </summary>
    private static readonly ITemplate<Panel?> ListItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });

    public HuggingFaceModelBrowserControl()
    {
        InitializeComponent();
    }
}
