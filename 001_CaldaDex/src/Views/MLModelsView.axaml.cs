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
        // Builds the page in code (MLModelsView.2); there is no markup.
        InitializeComponent(this);
    }
}
