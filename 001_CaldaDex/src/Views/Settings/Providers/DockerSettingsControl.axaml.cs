using Avalonia.Controls;

namespace CaldaDex.Views.Settings.Providers;

/// <summary>
/// Settings control for Docker container discovery.
/// </summary>
public partial class DockerSettingsControl : UserControl
{
    public DockerSettingsControl()
    {
        // Loads the paired XAML; bindings resolve at runtime since compiled bindings are off.
        InitializeComponent();
    }
}
