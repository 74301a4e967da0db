using Avalonia.Controls;

namespace CaldaDex.Views;

/// <summary>
/// Settings page; binds SettingsViewModel, and shows each provider's settings control chosen by
/// the provider view model's type.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
