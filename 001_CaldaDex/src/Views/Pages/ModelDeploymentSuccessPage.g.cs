#pragma warning disable 1591
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using Avalonia;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using CaldaDex.Views.Pages;
#nullable disable
namespace CaldaDex.Views.Pages
{
        public partial class ModelDeploymentSuccessPage : Avalonia.Controls.UserControl
    {
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
         public void InitializeComponent(bool loadXaml = true)
        {
        if (loadXaml) {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        }
    }
}
