using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using CaldaDex.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.Views;

public partial class MLModelsView : UserControl
{
    public MLModelsView()
    {
        // Loads the markup layout; named controls are null until this runs.
        InitializeComponent();
    }
}
