using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CaldaDex.Services.Library;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Status;
using CaldaDex.ViewModels;
using CaldaDex.ViewModels.ModelSource;
using CaldaDex.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Avalonia;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the import model dialog with dynamic provider selection.
/// </summary>
[McpServerToolType]
public partial class ImportModelDialogViewModel : ViewModelBase, Services.Mcp.IMcpControllable
{
  private readonly ILibraryService _libraryService;
  private readonly IStatusService _statusService;

  #region IMcpControllable

  public string McpAreaId => "dialog.import_model";
  public string McpDescription => "Import ML models from local files, HuggingFace, or other sources";
  public string McpParentAreaId => "library";

  [McpState("available_browsers", "List of available model source browsers")]
  public IReadOnlyList<IModelSourceBrowser> AvailableBrowsers { get; }

  [McpState("selected_browser", "Currently selected model source browser")]
  [ObservableProperty]
  private IModelSourceBrowser? _selectedBrowser;

  [McpState("error_message", "Current error message if any")]
  [ObservableProperty]
  private string? _errorMessage;

  /// <summary>
  /// Only the HuggingFace browser provides results; any other browser yields an empty list rather
  /// than null.
  /// </summary>
  [McpState("search_results", "List of model IDs from search results")]
  public List<string> SearchResults => 
    SelectedBrowser is HuggingFaceModelBrowserViewModel hfBrowser 
      ? hfBrowser.Models.Select(m => m.Id).ToList() 
      : new List<string>();

  [McpState("is_searching", "Whether a model search is in progress")]
  public bool IsSearching => SelectedBrowser is HuggingFaceModelBrowserViewModel hf && hf.IsSearching;

  #endregion

  /// <summary>
  /// Creates a new instance of <see cref="ImportModelDialogViewModel"/>.
  /// </summary>
  public ImportModelDialogViewModel()
  {
    // Use parameterless constructor for previewer support
    if (Application.Current is App { Services: not null } app)
    {
      _libraryService = app.Services.GetService<ILibraryService>()!;
      _statusService = app.Services.GetService<IStatusService>()!;
      var browsers = app.Services.GetServices<IModelSourceBrowser>().ToList();
      AvailableBrowsers = browsers;
      // Assigning through the generated property runs OnSelectedBrowserChanged, which subscribes
      // to ModelSelected and activates the browser; assigning the field directly would leave the
      // dialog deaf to selections.
      SelectedBrowser = browsers.FirstOrDefault(b => b.ProviderId == "Local") 
                     ?? browsers.FirstOrDefault();
    }
    else
    {
      // Design-time or preview mode
      AvailableBrowsers = new List<IModelSourceBrowser>();
    }
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="ImportModelDialogViewModel"/> class.
  /// </summary>
  /// <param name="libraryService">The library service.</param>
  /// <param name="statusService">The status service.</param>
  /// <param name="browsers">The available model browser ViewModels.</param>
  public ImportModelDialogViewModel(
    ILibraryService libraryService,
    IStatusService statusService,
    IEnumerable<IModelSourceBrowser> browsers)
  {
    _libraryService = libraryService ?? throw new ArgumentNullException(nameof(libraryService));
    _statusService = statusService ?? throw new ArgumentNullException(nameof(statusService));
    
    // A null browser sequence is treated as empty, so SelectedBrowser then stays null.
    var browserList = browsers?.ToList() ?? new List<IModelSourceBrowser>();
    AvailableBrowsers = browserList;
    
    // Default to Local browser, otherwise the first one
    SelectedBrowser = browserList.FirstOrDefault(b => b.ProviderId == "Local") 
                   ?? browserList.FirstOrDefault();
  }

  private void OnModelSelected(object? sender, Models.Library.MLModel? model)
  {
    // A null model means the selection was cleared, so the dialog stays open.
    if (model != null)
    {
      // If a model is imported/selected, close dialog with true result
      CloseDialog(true);
    }
  }

  #region MCP Tool Methods

  /// <summary>
  /// Switches the browser to the specified provider by ID.
  /// </summary>
  [McpTool("select_browser", "Switch to a different model source browser (e.g., 'Local', 'HuggingFace', 'Civitai')")]
  [Description("Switch to a different model source browser")]
  public void SelectBrowserById([McpParam("Provider ID to switch to")] string providerId)
  {
    // Matching ignores case, so "huggingface" and "HuggingFace" pick the same browser; an unknown
    // ID leaves the current selection unchanged.
    var browser = AvailableBrowsers.FirstOrDefault(b => 
      b.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase));
    if (browser != null)
    {
      SelectedBrowser = browser;
    }
  }

  /// <summary>
  /// Searches for models with the given query (HuggingFace only).
  /// </summary>
  [McpTool("search", "Search for models with the given query (auto-switches to HuggingFace browser)")]
  [Description("Search for models")]
  public async Task SearchAsync([McpParam("Search query")] string query)
  {
    // Auto-switch to HuggingFace browser if not already
    if (SelectedBrowser is not HuggingFaceModelBrowserViewModel)
      SelectBrowserById("HuggingFace");
    
    if (SelectedBrowser is HuggingFaceModelBrowserViewModel hfBrowser)
    {
      hfBrowser.SearchQuery = query;
      // SearchResults and IsSearching are computed from the browser, so nothing raises their
      // change notifications on its own; the two calls below refresh them once the search has
      // finished.
      await hfBrowser.SearchModelsCommand.ExecuteAsync(null);
      OnPropertyChanged(nameof(SearchResults));
      OnPropertyChanged(nameof(IsSearching));
    }
  }

  /// <summary>
  /// Selects a model from HuggingFace search results by its ID and views its details.
  /// </summary>
  [McpTool("select_model", "Select a model from search results by its ID (e.g., 'runwayml/stable-diffusion-v1-5')")]
  [Description("Select a model from search results")]
  public async Task SelectModelByIdAsync([McpParam("Model ID to select")] string modelId)
  {
    if (SelectedBrowser is HuggingFaceModelBrowserViewModel hfBrowser)
    {
      // Only models already loaded by a previous search can be matched; an ID that is not in the
      // current results is ignored.
      var model = hfBrowser.Models.FirstOrDefault(m => 
        m.Id.Equals(modelId, StringComparison.OrdinalIgnoreCase));
      if (model != null)
      {
        await hfBrowser.ViewModelDetailCommand.ExecuteAsync(model);
      }
    }
  }

  /// <summary>
  /// Adds the currently selected model to the library.
  /// </summary>
  [McpTool("add_model", "Add the currently selected model to the library")]
  [Description("Add the selected model to the library")]
  public void AddModel()
  {
    if (SelectedBrowser is HuggingFaceModelBrowserViewModel hfBrowser)
    {
      // Goes through the browser's ModelSelected event, so a non-null model ends in
      // OnModelSelected closing the dialog with a true result.
      hfBrowser.RaiseModelSelected();
    }
  }

  #endregion

  [RelayCommand]
  [Description("Cancel the import model dialog")]
  private void Cancel()
  {
    CloseDialog(false);
  }

  private void CloseDialog(bool result)
  {
    // Unsubscribe from events
    if (SelectedBrowser != null)
      SelectedBrowser.ModelSelected -= OnModelSelected;

    // Find and close the dialog window
    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      // The first open ImportModelDialog is closed, whichever view model it is bound to.
      var dialog = desktop.Windows.OfType<ImportModelDialog>().FirstOrDefault();
      dialog?.Close(result);
    }
  }

  /// <summary>
  /// Single place that moves the ModelSelected subscription and activation between browsers, so
  /// setting SelectedBrowser anywhere, including the constructors, keeps exactly one browser
  /// subscribed and activated.
  /// </summary>
  partial void OnSelectedBrowserChanged(IModelSourceBrowser? oldValue, IModelSourceBrowser? newValue)
  {
    // Unsubscribe from old browser events
    if (oldValue != null)
    {
      oldValue.ModelSelected -= OnModelSelected;
      oldValue.OnDeactivated();
    }

    // Subscribe to new browser events
    if (newValue != null)
    {
      newValue.ModelSelected += OnModelSelected;
      newValue.OnActivated();
    }

    // Reset error status on view change
    ErrorMessage = null;
  }
}
