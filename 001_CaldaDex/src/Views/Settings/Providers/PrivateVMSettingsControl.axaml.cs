using Avalonia.Controls;

namespace CaldaDex.Views.Settings.Providers;

/// <summary>
/// Code-behind for PrivateVMSettingsControl using standard Avalonia InitializeComponent pattern.
/// </summary>
public partial class PrivateVMSettingsControl : UserControl
{
    /// <summary>
    /// Initializes a new instance of the PrivateVMSettingsControl class.
    /// </summary>
    public PrivateVMSettingsControl()
    {
        // Loads the XAML markup; named controls and bindings are unavailable until this call
        // completes.
        InitializeComponent();
    }
}
