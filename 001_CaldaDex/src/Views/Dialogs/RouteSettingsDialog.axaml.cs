using Avalonia.Controls;
using Avalonia.VisualTree;
using CaldaDex.ViewModels;
using System.Linq;

namespace CaldaDex.Views.Dialogs;

public partial class RouteSettingsDialog : Window
{
    private RouteSettingsDialogViewModel? _viewModel;

    public RouteSettingsDialog()
    {
        InitializeComponent();

        // Wire up event handlers after window is opened
        Opened += OnOpened;
    }

    /// <summary>
    /// Chains to this() so InitializeComponent and the Opened hookup run before the view model is
    /// attached.
    /// </summary>
    public RouteSettingsDialog(RouteSettingsDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        _viewModel = viewModel;

        // Wire up close event
        viewModel.DialogResult += OnDialogResult;

        // Wire up focus request for editing parameter mappings
        viewModel.FocusMappingRequested += OnFocusMappingRequested;
    }

    private void OnOpened(object? sender, System.EventArgs e)
    {
        // Editor events are wired only when a view model was supplied. The parameterless
        // constructor leaves _viewModel null, so mapping requests then go nowhere.
        var jsonEditor = this.FindControl<CaldaDex.Controls.JsonEditor.JsonEditorControl>("JsonEditor");
        if (jsonEditor != null && _viewModel != null)
        {
            jsonEditor.MappingRequested += OnMappingRequested;
            jsonEditor.MappingFocusRequested += OnMappingFocusRequested;
        }
    }

    private void OnMappingRequested(object? sender, string jsonPath)
    {
        _viewModel?.AddMappingForPath(jsonPath);
    }

    private void OnMappingFocusRequested(object? sender, string jsonPath)
    {
        _viewModel?.FocusMapping(jsonPath);
    }

    private void OnFocusMappingRequested(object? sender, string jsonPath)
    {
        // Find the mapping in the list and focus the JSON path TextBox
        var mappingsControl = this.FindControl<ItemsControl>("ParameterMappingsControl");
        if (mappingsControl == null || _viewModel == null) return;

        // Index of the first mapping whose JsonPath matches exactly, or -1 when none does.
        var mappingIndex = _viewModel.ParameterMappings
            .Select((m, i) => new { Mapping = m, Index = i })
            .FirstOrDefault(x => x.Mapping.JsonPath == jsonPath)?.Index ?? -1;

        if (mappingIndex < 0) return;

        // Get the container for this item
        var container = mappingsControl.ContainerFromIndex(mappingIndex);
        if (container == null) return;

        // Find the JsonPath TextBox and focus it
        var textBox = container.GetVisualDescendants()
            .OfType<TextBox>()
            .FirstOrDefault(tb => true); // Focus the first TextBox (JsonPath field)
        textBox?.Focus();
    }

    private void OnDialogResult(object? sender, bool result)
    {
        // Passes the bool back to the caller awaiting ShowDialog.
        Close(result);
    }
}
