/*
 * Backs a dialog that loads templates from a service, wraps each in a BrileVoTemplateViewModel,
 * and shows a subset filtered by category and search text. The service constructor starts the load
 * without awaiting it. The parameterless constructor has no service and never loads. Templates
 * keeps every loaded item, and FilteredTemplates is rebuilt from it after a load and whenever
 * SearchText or SelectedCategory changes. Selecting a template clears the flag on every item,
 * flags the chosen one and stores it in SelectedTemplate, whose Template Result exposes. Confirm
 * closes the window bound to this instance with true, but only once a template is selected; Cancel
 * closes it with false.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Models.Templates;
using CaldaDex.Services;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the deployment target selection dialog
/// </summary>
[McpServerToolType]
public partial class DeploymentTargetDialogViewModel : ViewModelBase, IMcpControllable
{
    #region MCP Properties

    public string McpAreaId => "dialog.deployment_target";
    public string McpDescription => "Select an BrileVo template for deployment to GPU instances";
    public string McpParentAreaId => "servers";

    #endregion

    #region Services (Design-time support)

    /// <summary>
    /// Nullable because the design-time constructor leaves both null; the logger is always called
    /// through ?.
    /// </summary>
    private readonly IBrileVoTemplateService? _templateService;
    private readonly ILogger<DeploymentTargetDialogViewModel>? _logger;

    #endregion

    #region Observable Properties

    [ObservableProperty]
    [McpState("is_loading", "Whether templates are being loaded")]
    private bool _isLoading;

    [ObservableProperty]
    [McpState("selected_template", "Currently selected template")]
    private BrileVoTemplateViewModel? _selectedTemplate;

    /// <summary>
    /// Set just before the window closes: true on confirm, false on cancel.
    /// </summary>
    [ObservableProperty]
    private bool _dialogResult;

    #endregion

    #region Collections

    /// <summary>
    /// All available templates
    /// </summary>
    public ObservableCollection<BrileVoTemplateViewModel> Templates { get; }

    /// <summary>
    /// Filtered templates based on search and filters
    /// </summary>
    public ObservableCollection<BrileVoTemplateViewModel> FilteredTemplates { get; }

    /// <summary>
    /// Available categories for filtering
    /// </summary>
    public ObservableCollection<string> Categories { get; }

    #endregion

    #region Search and Filter

    [ObservableProperty]
    [McpEditable("search_text", "Search text to filter templates")]
    private string _searchText = string.Empty;

    /// <summary>
    /// "All" turns the category filter off and matches the first entry of Categories.
    /// </summary>
    [ObservableProperty]
    [McpEditable("selected_category", "Selected template category filter")]
    private string _selectedCategory = "All";

    #endregion

    #region Result

    /// <summary>
    /// Gets the selected template as the dialog result
    /// </summary>
    public BrileVoTemplate? Result => SelectedTemplate?.Template;

    /// <summary>
    /// Quick check if an item is selected
    /// </summary>
    public bool HasSelectedTemplate => SelectedTemplate != null;

    #endregion

    #region Constructor

    /// <summary>
    /// Throws if templateService is null; the logger is not checked because every use goes through
    /// ?.
    /// </summary>
    public DeploymentTargetDialogViewModel(
        IBrileVoTemplateService templateService,
        ILogger<DeploymentTargetDialogViewModel> logger)
    {
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _logger = logger;

        Templates = new ObservableCollection<BrileVoTemplateViewModel>();
        FilteredTemplates = new ObservableCollection<BrileVoTemplateViewModel>();
        Categories = new ObservableCollection<string>
        {
            "All",
            "Machine Learning",
            "Blockchain",
            "Web Services"
        };

        // The returned task is discarded, so the constructor returns while loading is still
        // running. LoadTemplatesAsync catches and logs its own errors.
        _ = LoadTemplatesAsync();
    }

    // Parameterless constructor for design-time support
    public DeploymentTargetDialogViewModel()
    {
        // No service, so no load starts here, and only Categories has entries.
        _templateService = null;
        _logger = null;

        Templates = new ObservableCollection<BrileVoTemplateViewModel>();
        FilteredTemplates = new ObservableCollection<BrileVoTemplateViewModel>();
        Categories = new ObservableCollection<string>
        {
            "All",
            "Machine Learning",
            "Blockchain",
            "Web Services"
        };
    }

    #endregion

    #region Methods

    private async Task LoadTemplatesAsync()
    {
        try
        {
            IsLoading = true;
            _logger?.LogInformation("Loading BrileVo templates");

            // The null-forgiving operator relies on this method being started only from the
            // constructor that sets the service.
            var templates = await _templateService!.GetTemplatesAsync();
            
            // Cleared before adding, so a repeated load does not duplicate entries.
            Templates.Clear();
            foreach (var template in templates)
            {
                var viewModel = new BrileVoTemplateViewModel(template);
                Templates.Add(viewModel);
            }

            // Adding to Templates does not touch FilteredTemplates, so the filtered list is
            // rebuilt here.
            ApplyFilters();
            _logger?.LogInformation("Loaded {Count} templates", Templates.Count);
        }
        catch (Exception ex)
        {
            // After logging, a failure leaves Templates as it was and does not propagate.
            _logger?.LogError(ex, "Failed to load templates");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    [Description("Apply search and category filters to template list")]
    private void ApplyFilters()
    {
        // The list is rebuilt from scratch on each call, keeping the order of Templates.
        FilteredTemplates.Clear();

        var filtered = Templates.AsEnumerable();

        // Apply category filter
        if (SelectedCategory != "All")
        {
            // The category must match exactly, including letter case.
            filtered = filtered.Where(t => t.Template.Category == SelectedCategory);
        }

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Name, description and tags are compared as lower-case substrings, so a search for
            // "GPU" matches a tag "gpu-ready".
            var searchLower = SearchText.ToLowerInvariant();
            filtered = filtered.Where(t =>
                t.Template.Name.ToLowerInvariant().Contains(searchLower) ||
                t.Template.Description.ToLowerInvariant().Contains(searchLower) ||
                t.Template.Tags.Any(tag => tag.ToLowerInvariant().Contains(searchLower)));
        }

        foreach (var template in filtered)
        {
            FilteredTemplates.Add(template);
        }
    }

    [RelayCommand]
    [Description("Select a template for deployment")]
    private void SelectTemplate(BrileVoTemplateViewModel template)
    {
        // Clear previous selection
        foreach (var t in Templates)
        {
            // Every item in Templates is cleared, including ones hidden by the filter, so only the
            // new choice stays flagged.
            t.IsSelected = false;
        }

        // Set new selection
        template.IsSelected = true;
        SelectedTemplate = template;
        // HasSelectedTemplate is computed, so its change is raised by hand after SelectedTemplate
        // is set.
        OnPropertyChanged(nameof(HasSelectedTemplate));

        _logger?.LogInformation("Selected template: {TemplateName}", template.Template.Name);
    }

    [RelayCommand]
    [Description("Confirm the selected template and close dialog")]
    private void Confirm()
    {
        // With nothing selected, the warning is logged and the dialog stays open.
        if (SelectedTemplate == null)
        {
            _logger?.LogWarning("No template selected for deployment");
            return;
        }

        _logger?.LogInformation("Confirmed deployment with template: {TemplateName}", SelectedTemplate.Template.Name);

        DialogResult = true;
        Close(true);
    }

    [RelayCommand]
    [Description("Cancel the deployment target dialog")]
    private void Cancel()
    {
        _logger?.LogInformation("Deployment target dialog cancelled");

        DialogResult = false;
        Close(false);
    }

    private void Close(bool? result)
    {
        var lifetime = Application.Current?.ApplicationLifetime;
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window is found by its DataContext being this instance, not by its type. If none
            // is found, or the app has no desktop lifetime, nothing happens.
            var window = desktop.Windows.FirstOrDefault(w => w.DataContext == this);
            if (window != null)
            {
                window.Close(result);
            }
        }
    }

    #endregion

    #region Property Change Handlers

    /// <summary>
    /// The list is filtered again on every change to the search text.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedCategoryChanged(string value)
    {
        ApplyFilters();
    }

    #endregion
}

/// <summary>
/// ViewModel wrapper for BrileVoTemplate with UI-specific properties
/// </summary>
public partial class BrileVoTemplateViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public BrileVoTemplate Template { get; }

    public BrileVoTemplateViewModel(BrileVoTemplate template)
    {
        Template = template ?? throw new ArgumentNullException(nameof(template));
    }

    /// <summary>
    /// The icon comes first, then a space, then the name.
    /// </summary>
    public string DisplayName => $"{Template.Icon} {Template.Name}";
    public string FrameworkDisplay => "";
    public string TagsDisplay => string.Join(", ", Template.Tags);
    /// <summary>
    /// MinGpuMemoryGB 24 and MinRamGB 32 give "Min GPU: 24GB • Min RAM: 32GB".
    /// </summary>
    public string SpecsDisplay => $"Min GPU: {Template.MinimumSpecs.MinGpuMemoryGB}GB • Min RAM: {Template.MinimumSpecs.MinRamGB}GB";

    /// <summary>
    /// Whenever IsSelected toggles, a DisplayName change is raised so bindings to it read it again.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(DisplayName));
    }
}
