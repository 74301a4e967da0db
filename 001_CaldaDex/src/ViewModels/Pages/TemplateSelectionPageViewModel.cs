using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CaldaDex.Services;
using CaldaDex.Models.Templates;
using CaldaDex.Services.Mcp.Attributes;

namespace CaldaDex.ViewModels.Pages;

/// <summary>
/// Template selection page view model with pre-configured LLM templates.
/// </summary>
[McpServerToolType]
public partial class TemplateSelectionPageViewModel : ViewModelBase, Services.Mcp.IMcpControllable
{
    private readonly IBrileVoTemplateService _templateService;
    private readonly ILogger<TemplateSelectionPageViewModel>? _logger;

    [ObservableProperty]
    [McpState("is_loading", "Whether the page is currently loading templates")]
    private bool _isLoading;

    [ObservableProperty]
    [McpState("selected_template_name", "Name of the currently selected template")]
    private BrileVoTemplateViewModel? _selectedTemplate;

    [ObservableProperty]
    [McpState("is_ml_deployment_flow", "Whether this is part of an ML model deployment flow")]
    private bool _isMLDeploymentFlow;

    // New constraint-based fields for structured runtime template API
    private readonly IBrileVoTemplateConstraint? _templateConstraint;

    /// <summary>
    /// IMcpControllable: Page name (stable identifier, safe for external references)
    /// </summary>
    public override string PageName => "Select Template";

    /// <summary>
    /// IMcpControllable: Page description (explains what this page does)
    /// </summary>
    public override string PageDescription => "Choose a deployment template";

    /// <summary>
    /// IMcpControllable: Unique area identifier
    /// </summary>
    public string McpAreaId => "page.template_selection";

    /// <summary>
    /// IMcpControllable: Area description for MCP
    /// </summary>
    public string McpDescription => "Browse and select deployment templates with search and category filtering";

    /// <summary>
    /// IMcpControllable: Parent area in hierarchy
    /// </summary>
    public string? McpParentAreaId => "app";

    public ObservableCollection<BrileVoTemplateViewModel> Templates { get; }
    public ObservableCollection<BrileVoTemplateViewModel> FilteredTemplates { get; }
    public ObservableCollection<string> Categories { get; }

    /// <summary>
    /// Available template names for MCP tools to know what's available
    /// </summary>
    [McpState("available_templates", "List of available template names that can be selected")]
    public System.Collections.Generic.List<string> AvailableTemplateNames =>
        FilteredTemplates.Select(t => t.Template.Name).ToList();

    public string PageSubtitle
    {
        get
        {
            // The constraint wins over the ML flag, so a constrained ML flow shows the
            // constraint's display name rather than the ML wording.
            if (_templateConstraint != null)
            {
                return $"Select a pre-configured template compatible with {_templateConstraint.ConstraintDisplayName}";
            }
            else if (_isMLDeploymentFlow)
            {
                return "Select a pre-configured template for your ML model deployment";
            }
            else
            {
                return "Select a pre-configured template for your server deployment";
            }
        }
    }

    /// <summary>
    /// Raised when the user wants to go back to the previous page
    /// </summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Raised when the user selects a template and wants to continue to the next step
    /// </summary>
    public event EventHandler<BrileVoTemplate>? ContinueRequested;

    [ObservableProperty]
    [McpState("search_text", "Current search filter text")]
    [McpEditable("search_text", "Search filter text for templates")]
    private string _searchText = string.Empty;

    [ObservableProperty]
    [McpState("selected_category", "Currently selected category filter")]
    [McpEditable("selected_category", "Category filter (All, Machine Learning, Blockchain, Web Services)")]
    private string _selectedCategory = "All";

    public TemplateSelectionPageViewModel(
        IBrileVoTemplateService templateService,
        ILogger<TemplateSelectionPageViewModel>? logger = null,
        string? initialCategoryFilter = null,
        IBrileVoTemplateConstraint? templateConstraint = null)
    {
        _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
        _logger = logger;
        _templateConstraint = templateConstraint;

        Templates = new ObservableCollection<BrileVoTemplateViewModel>();
        FilteredTemplates = new ObservableCollection<BrileVoTemplateViewModel>();
        Categories = new ObservableCollection<string>
        {
            "All",
            "Machine Learning",
            "Blockchain",
            "Web Services"
        };

        // Set initial category filter if provided (for backward compatibility)
        if (!string.IsNullOrEmpty(initialCategoryFilter) && Categories.Contains(initialCategoryFilter))
        {
            // Assigned to the backing fields so the change handlers do not run ApplyFilters before
            // templates are loaded; the filter takes effect when loading finishes.
            _selectedCategory = initialCategoryFilter;
            _isMLDeploymentFlow = initialCategoryFilter == "Machine Learning";
        }

        // Load templates on creation
        _ = LoadTemplatesAsync();
    }

    /// <summary>
    /// Parameterless constructor for design-time support.
    /// </summary>
    public TemplateSelectionPageViewModel()
    {
        // Design-time constructor - services are null
        _templateService = null!;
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

        // Load design-time data
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            // Sample data goes only into the collections; SelectedTemplate stays null and no
            // service call is made, since the service is null here.
            LoadDesignTimeData();
        }
    }

    public bool HasSelectedTemplate => SelectedTemplate != null;

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSelectedCategoryChanged(string value)
    {
        ApplyFilters();
    }

    private async Task LoadTemplatesAsync()
    {
        try
        {
            IsLoading = true;
            _logger?.LogInformation("Loading BrileVo templates for template selection page");

            // Get templates from service using constraint-based approach
            List<BrileVoTemplate> templates;
            if (_templateConstraint != null)
            {
                // Use constraint-based filtering
                templates = await _templateService.GetCompatibleTemplatesAsync(_templateConstraint);
            }
            else
            {
                // Fallback to all templates if no constraint specified
                templates = await _templateService.GetTemplatesAsync();
            }

            // Update UI;
            Templates.Clear();
            foreach (var template in templates)
            {
                var viewModel = new BrileVoTemplateViewModel(template);
                Templates.Add(viewModel);
            }

            // Apply filters after loading;
            ApplyFilters();

            // Update subtitle based on constraint or deployment flow;
            OnPropertyChanged(nameof(PageSubtitle));

            if (_templateConstraint != null)
            {
                _logger?.LogInformation("Loaded {Count} templates compatible with constraint: {ConstraintName}",
                    Templates.Count, _templateConstraint.ConstraintDisplayName);
            }
            else
            {
                _logger?.LogInformation("Loaded {Count} templates for selection", Templates.Count);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load templates");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Apply current search and category filters
    /// </summary>
    [RelayCommand]
    [Description("Apply current search and category filters")]
    private void ApplyFilters()
    {
        // Rebuilt from scratch on every change of search text or category, so FilteredTemplates
        // always mirrors the current filters applied to Templates in their loaded order.
        FilteredTemplates.Clear();

        var filteredTemplates = Templates.AsEnumerable();

        // Apply category filter;
        if (SelectedCategory != "All")
        {
            filteredTemplates = filteredTemplates.Where(t => t.Template.Category == SelectedCategory);
        }

        // Apply search text filter;
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            string searchLower = SearchText.ToLowerInvariant();
            filteredTemplates = filteredTemplates.Where(t =>
                t.Template.Name.ToLowerInvariant().Contains(searchLower) ||
                t.Template.Description.ToLowerInvariant().Contains(searchLower) ||
                (t.Template.ModelDeploymentConfiguration?.ServingFramework.ToString().ToLowerInvariant().Contains(searchLower) ?? false) ||
                t.Template.Tags.Any(tag => tag.ToLowerInvariant().Contains(searchLower))
            );
        }

        // Add filtered templates to the observable collection;
        foreach (var template in filteredTemplates)
        {
            FilteredTemplates.Add(template);
        }
    }

    /// <summary>
    /// Select a template and automatically continue to offer selection
    /// </summary>
    [RelayCommand]
    [Description("Select a template and automatically continue to offer selection")]
    private async Task SelectTemplate(BrileVoTemplateViewModel template)
    {
        // Deselect all other templates;
        foreach (var t in Templates)
        {
            t.IsSelected = false;
        }

        // Select the chosen template;
        template.IsSelected = true;
        SelectedTemplate = template;
        // HasSelectedTemplate is computed from SelectedTemplate, so bindings need this explicit
        // notification.
        OnPropertyChanged(nameof(HasSelectedTemplate));

        _logger?.LogInformation("Selected template: {TemplateName}", template.Template.Name);

        // Automatically trigger continue to enable fully autonomous workflows
        // This eliminates the need for a separate MCP call to proceed to the next step
        await Task.Delay(300); // Brief delay to show selection state;
        Continue();
    }

    /// <summary>
    /// Select a template by its name - for MCP/programmatic use
    /// </summary>
    [RelayCommand]
    [McpTool("select_template_by_name", "Select a template by its name and continue to offer selection", NavigatesTo = "page.offer_selection")]
    [Description("Select a template by name and continue to offer selection")]
    private async Task SelectTemplateByName(string templateName)
    {
        // Lookup runs over FilteredTemplates, not Templates, so a name hidden by the current
        // search or category is reported as not found; the match ignores case, so "brilevo
        // torchserve" finds "BrileVo TorchServe".
        var template = FilteredTemplates.FirstOrDefault(t =>
            t.Template.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));

        if (template == null)
        {
            _logger?.LogWarning("Template not found: {TemplateName}. Available: {Available}",
                templateName, string.Join(", ", AvailableTemplateNames));
            // An unknown name only logs and returns, so the selection and page stay unchanged and
            // no navigation occurs.
            return;
        }

        await SelectTemplate(template);
    }

    /// <summary>
    /// Navigate back to the previous page
    /// </summary>
    [RelayCommand]
    [Description("Navigate back to the previous page")]
    private void Back()
    {
        _logger?.LogInformation("Back button clicked from template selection");
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Continue to offer selection with the selected template
    /// </summary>
    [RelayCommand]
    [Description("Continue to offer selection with the selected template")]
    private void Continue()
    {
        // Reachable directly as a command before any selection; it then only logs and raises
        // nothing.
        if (SelectedTemplate == null)
        {
            _logger?.LogWarning("No template selected for continuing to offer selection");
            return;
        }

        _logger?.LogInformation("Continuing to offer selection with template: {TemplateName}",
            SelectedTemplate.Template.Name);
        // Subscribers receive the underlying template model, not the wrapping view model.
        ContinueRequested?.Invoke(this, SelectedTemplate.Template);
    }

    private void LoadDesignTimeData()
    {
        // Add design-time BrileVo templates;
        var designTemplates = new[]
        {
            // BrileVo Torchserve Template;
            new BrileVoTemplateViewModel(new BrileVoTemplate
            {
                Id = "brilevo-torchserve",
                Name = "BrileVo TorchServe",
                Description = "PyTorch model serving with BrileVo integration for ML inference APIs",
                Category = "Machine Learning",
                Icon = "\uF06D",
                Tags = new List<string> { "pytorch", "ml", "inference", "api" },
                ModelDeploymentConfiguration = new ModelDeploymentConfiguration
                {
                    ServingFramework = Models.Library.ServingFramework.TorchServe,
                }
            }),

            // BrileVo TensorFlow Template;
            new BrileVoTemplateViewModel(new BrileVoTemplate
            {
                Id = "brilevo-tensorflow",
                Name = "BrileVo TensorFlow",
                Description = "TensorFlow model serving with BrileVo integration for ML inference APIs",
                Category = "Machine Learning",
                Icon = "\uF544",
                Tags = new List<string> { "tensorflow", "ml", "inference", "api" },
                ModelDeploymentConfiguration = new ModelDeploymentConfiguration
                {
                    ServingFramework = Models.Library.ServingFramework.TensorFlowServing,
                }
            }),
        };

        foreach (var template in designTemplates)
        {
            Templates.Add(template);
            // Added to both lists directly because ApplyFilters is not run at design time.
            FilteredTemplates.Add(template);
        }
    }
}

/// <summary>
/// View model for BrileVoTemplate for UI binding
/// </summary>
public partial class BrileVoTemplateViewModel : ObservableObject
{
    public BrileVoTemplate Template { get; }

    [ObservableProperty]
    private bool _isSelected;

    public BrileVoTemplateViewModel(BrileVoTemplate template)
    {
        this.Template = template ?? throw new ArgumentNullException(nameof(template));
    }

    /// <summary>
    /// Gets the display name with icon prefix when available.
    /// </summary>
    public string DisplayName => this.Template.Icon + " " + this.Template.Name;

    /// <summary>
    /// Gets the framework display text.
    /// </summary>
    public string FrameworkDisplay => this.Template.ModelDeploymentConfiguration != null
        ? $"Framework: {this.Template.ModelDeploymentConfiguration.ServingFramework}"
        : string.Empty;

    /// <summary>
    /// Gets the tags display text.
    /// </summary>
    public string TagsDisplay => string.Join(", ", this.Template.Tags);

    /// <summary>
    /// Gets the specifications display text.
    /// </summary>
    public string SpecsDisplay => $"Min GPU: {this.Template.MinimumSpecs.MinGpuMemoryGB}GB • Min RAM: {this.Template.MinimumSpecs.MinRamGB}GB";

    /// <summary>
    /// DisplayName does not depend on IsSelected, but the notification makes bindings re-read it
    /// whenever selection changes.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        this.OnPropertyChanged(nameof(this.DisplayName));
    }
}
