/*
 * Drives a searchable, paged browser of Civitai models. Query, type, sort and NSFW changes start
 * searches, and each search fills Models one page at a time using a cursor from the provider.
 * Picking an item loads its detail, which becomes an MLModel that is added to the library before
 * ModelSelected fires. Services are resolved from the app's service provider and may be missing,
 * so each use checks for null. One CancellationTokenSource is shared by searches and paging, so a
 * newer search or leaving the view cancels work in flight, and a missing API key turns a search
 * into an empty list with a warning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.Library;
using CaldaDex.Services.Library;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CaldaDex.Services.Storage;

namespace CaldaDex.ViewModels.ModelSource;

/// <summary>
/// Civitai model browser with search, filter, detail panel, and API key handling.
/// </summary>
public partial class CivitaiModelBrowserViewModel : ViewModelBase, IModelSourceBrowser
{
    private readonly ILogger<CivitaiModelBrowserViewModel>? _logger;
    private readonly CivitaiModelProvider? _provider;
    private readonly ISecureStorage? _secureStorage;
    /// <summary>
    /// Shared by SearchModelsAsync and LoadMoreAsync; a new search replaces it, while OnDeactivated
    /// only cancels it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Holds the cursor returned with the last page; a new search sets it to null, and
    /// LoadMoreAsync does nothing while it is null or empty.
    /// </summary>
    private string? _nextCursor;

    /// <summary>
    /// Sent as Limit on every request, both for first pages and for appended pages.
    /// </summary>
    private const int PageSize = 20;

    // ── Properties ───────────────────────────────────────────────────────

    public string ProviderId => "Civitai";
    public string DisplayName => "Civitai";
    public string Description => "Browse and add AI art models from Civitai";

    /// <summary>
    /// Raised only after the model was added to the library without an exception.
    /// </summary>
    public event EventHandler<MLModel>? ModelSelected;

    /// <summary>
    /// Returns null until both an item is selected and its detail has finished loading.
    /// </summary>
    public MLModel? GetSelectedModel() => CreateMLModelFromSelection();

    public void OnActivated()
    {
        // Re-check API key and search when view is shown
        _ = CheckAndSearchAsync();
    }

    /// <summary>
    /// IsCheckingApiKey covers both the key check and the optional search, so the view can show
    /// progress for the whole sequence.
    /// </summary>
    private async Task CheckAndSearchAsync()
    {
        IsCheckingApiKey = true;
        try
        {
            // Runs first so the auto-search condition below sees the current key state.
            await CheckApiKeyAsync();

            // Auto-search if API key is configured and no results loaded yet
            if (IsApiKeyConfigured && Models.Count == 0 && !IsSearching)
            {
                await SearchModelsAsync();
            }
        }
        finally
        {
            IsCheckingApiKey = false;
        }
    }

    public void OnDeactivated()
    {
        // The source is not replaced here, so LoadMoreAsync creates a fresh one when paging
        // resumes later.
        _searchCts?.Cancel();
    }

    /// <summary>
    /// Because this is async void, callers cannot await it; every failure, including a missing
    /// library service, ends up in ErrorMessage and the event is not raised.
    /// </summary>
    public async void RaiseModelSelected()
    {
        var model = GetSelectedModel();
        if (model == null) return;

        // Add model to library before closing dialog
        try
        {
            ILibraryService? libraryService = null;
            if (Avalonia.Application.Current is App { Services: not null } app)
            {
                libraryService = app.Services.GetService<ILibraryService>();
            }

            if (libraryService == null)
                throw new InvalidOperationException("Library service not available");

            await libraryService.AddModelToLibraryAsync(model);
            ModelSelected?.Invoke(this, model);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add model: {ex.Message}";
        }
    }

    // ── Observable search/filter state ───────────────────────────────────

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Each change starts its own delayed task; since every search cancels the previous one through
    /// _searchCts, results from an earlier, still-running search are dropped.
    /// </summary>
    partial void OnSearchQueryChanged(string value)
    {
        // Debounce search
        _ = DebounceSearchAsync();
    }

    [ObservableProperty]
    private string _selectedTypeFilter = "All";

    /// <summary>
    /// Unlike the query, filter changes search at once with no delay.
    /// </summary>
    partial void OnSelectedTypeFilterChanged(string value)
    {
        // Auto-search when type filter changes
        _ = SearchModelsAsync();
    }

    [ObservableProperty]
    private string _selectedSortOrder = "Most Downloaded";

    partial void OnSelectedSortOrderChanged(string value)
    {
        // Auto-search when sort order changes
        _ = SearchModelsAsync();
    }

    [ObservableProperty]
    private bool _includeNsfw;

    partial void OnIncludeNsfwChanged(bool value)
    {
        // Auto-search when NSFW setting changes
        _ = SearchModelsAsync();
    }

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private bool _isLoadingMore;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private CivitaiModelItem? _selectedModel;

    [ObservableProperty]
    private bool _isDetailPanelOpen;

    [ObservableProperty]
    private CivitaiModelDetail? _modelDetail;

    [ObservableProperty]
    private bool _hasMoreResults;

    [ObservableProperty]
    private bool _showApiKeyWarning;

    [ObservableProperty]
    private bool _isApiKeyConfigured;

    [ObservableProperty]
    private bool _isCheckingApiKey;

    // ── Result collections ───────────────────────────────────────────────

    public ObservableCollection<CivitaiModelItem> Models { get; } = new();

    // ── Filter options ──────────────────────────────────────────────────

    public IReadOnlyList<string> TypeFilters { get; } = new[]
    {
        "All", "Checkpoint", "LORA", "TextualInversion",
        "Hypernetwork", "AestheticGradient", "Controlnet", "VAE",
        "Poses", "Wildcards", "Workflows", "MotionModule"
    };

    public IReadOnlyList<string> SortOrders { get; } = new[]
    {
        "Most Downloaded", "Highest Rated", "Newest"
    };

    // ── Constructor ──────────────────────────────────────────────────────

    public CivitaiModelBrowserViewModel()
    {
        // Without a running App that has Services, all three services stay null: searches report
        // the provider as unavailable and the key is never checked.
        if (Avalonia.Application.Current is App { Services: not null } app)
        {
            _logger = app.Services.GetService<ILogger<CivitaiModelBrowserViewModel>>();
            _secureStorage = app.Services.GetService<ISecureStorage>();
            _provider = app.Services.GetService<CivitaiModelProvider>();
        }
        // Check API key automatically on construction
        _ = CheckApiKeyAsync();
    }

    // ── Commands ─────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task SearchModelsAsync()
    {
        // Cancelling before replacing also stops a load-more that uses the old source, so its page
        // cannot land in the new list.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();

        try
        {
            IsSearching = true;
            ErrorMessage = null;
            // The list and cursor are cleared before the key check, so with no key the user sees
            // an empty list plus the warning.
            Models.Clear();
            _nextCursor = null;

            // With no key, this returns early and finally still resets IsSearching to false.
            if (!IsApiKeyConfigured)
            {
                ShowApiKeyWarning = true;
                return;
            }

            ShowApiKeyWarning = false;
            await FetchModelsAsync(_searchCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Search was cancelled — normal
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Search failed");
            ErrorMessage = $"Search failed: {ex.Message}";
        }
        finally
        {
            IsSearching = false;
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Prevents overlapping page loads and paging past the last page or without a cursor.
        if (IsLoadingMore || !HasMoreResults || string.IsNullOrEmpty(_nextCursor))
            return;

        // OnDeactivated cancels the search's source without replacing it, so paging after the
        // browser is shown again needs a live one.
        if (_searchCts is null || _searchCts.IsCancellationRequested)
            _searchCts = new CancellationTokenSource();
        // Keeping a local copy lets the catch filter test the source this page actually used, even
        // if a new search has replaced _searchCts meanwhile.
        var searchCts = _searchCts;

        try
        {
            IsLoadingMore = true;
            // Paging runs with the current search's token, so a new search cancels it and a page
            // that arrives after the list was cleared is dropped.
            await FetchModelsAsync(searchCts.Token, append: true);
        }
        catch (Exception) when (searchCts.IsCancellationRequested)
        {
            // A newer search, which clears the list and the cursor, or leaving the browser
            // cancelled this page; it is dropped.
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Load more failed");
            ErrorMessage = $"Failed to load more: {ex.Message}";
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    [RelayCommand]
    private async Task ViewModelDetailAsync(CivitaiModelItem? model)
    {
        if (model == null) return;

        SelectedModel = model;
        IsDetailPanelOpen = true;
        // Cleared so that CreateMLModelFromSelection returns null while the new detail is loading,
        // instead of mixing the new selection with the old detail.
        ModelDetail = null; // Reset previous detail

        try
        {
            await LoadModelDetailAsync(model.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load model detail for {ModelId}", model.Id);
            ErrorMessage = $"Failed to load details: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CloseDetailPanel()
    {
        IsDetailPanelOpen = false;
        SelectedModel = null;
        ModelDetail = null;
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        // Only logs the request; no navigation happens here.
        _logger?.LogInformation("User requested to open Civitai settings");
    }

    // ── API Key ──────────────────────────────────────────────────────────

    private async Task CheckApiKeyAsync()
    {
        try
        {
            // When storage is unavailable, the flags keep their current values, and
            // IsApiKeyConfigured starts out false.
            if (_secureStorage != null)
            {
                var apiKey = await _secureStorage.RetrieveProviderCredentialAsync("Civitai");
                // A key that is empty or only whitespace counts as missing.
                var hasKey = !string.IsNullOrWhiteSpace(apiKey);
                IsApiKeyConfigured = hasKey;
                ShowApiKeyWarning = !hasKey;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to check API key");
            // A failed lookup is treated the same as having no key.
            IsApiKeyConfigured = false;
            ShowApiKeyWarning = true;
        }
    }

    // ── Private methods ──────────────────────────────────────────────────

    private async Task FetchModelsAsync(CancellationToken cancellationToken, bool append = false)
    {
        if (_provider == null)
        {
            ErrorMessage = "Civitai provider not available";
            return;
        }

        var parameters = new CivitaiSearchParameters
        {
            Query = SearchQuery,
            TypeFilter = SelectedTypeFilter,
            SortOrder = SelectedSortOrder,
            IncludeNsfw = IncludeNsfw,
            Limit = PageSize,
            Cursor = append ? _nextCursor : null
        };

        // The `as` cast turns any other result type into null, which is handled below as "no more
        // results".
        var searchResult = await _provider.SearchModelsAsync(parameters, cancellationToken) as CivitaiSearchResult;
        // If cancellation arrived while the provider call was finishing, the page is discarded
        // rather than added.
        cancellationToken.ThrowIfCancellationRequested();
        if (searchResult == null)
        {
            HasMoreResults = false;
            return;
        }

        _nextCursor = searchResult.NextCursor;
        HasMoreResults = searchResult.HasMore;

        // A fresh search replaces the list; paging appends after the items already shown.
        if (!append)
        {
            Models.Clear();
        }

        foreach (var model in searchResult.Models)
        {
            Models.Add(model);
        }

        _logger?.LogInformation("Loaded {Count} models from Civitai", searchResult.Models.Count);
    }

    private async Task LoadModelDetailAsync(string modelId)
    {
        if (_provider == null)
        {
            ErrorMessage = "Civitai provider not available";
            return;
        }

        // A result that is not a CivitaiModelDetail becomes null, which leaves nothing to add to
        // the library.
        var detail = await _provider.GetModelDetailAsync(modelId) as CivitaiModelDetail;
        ModelDetail = detail;
    }

    /// <summary>
    /// Creates an MLModel from the currently selected Civitai model.
    /// </summary>
    public MLModel? CreateMLModelFromSelection()
    {
        if (SelectedModel == null || ModelDetail == null) return null;

        // The download URL is stored in FolderPath, and the serving framework is fixed to ComfyUI
        // for every Civitai model.
        return new MLModel
        {
            ProviderId = "Civitai",
            ProviderModelLocator = ModelDetail.ModelId,
            Name = ModelDetail.Name,
            Description = BuildDescription(),
            ServingFramework = ServingFramework.ComfyUI,
            FolderPath = ModelDetail.DownloadUrl, // Store download URL as path reference
            FolderSize = ModelDetail.FileSizeBytes
        };
    }

    private string BuildDescription()
    {
        if (ModelDetail == null) return string.Empty;

        var parts = new List<string>();

        if (!string.IsNullOrEmpty(ModelDetail.Type)) parts.Add($"Type: {ModelDetail.Type}");
        if (!string.IsNullOrEmpty(ModelDetail.BaseModel)) parts.Add($"Base: {ModelDetail.BaseModel}");
        if (!string.IsNullOrEmpty(ModelDetail.CreatorName)) parts.Add($"Creator: {ModelDetail.CreatorName}");
        // Zero counts and zero ratings are left out. For example, 12345 downloads and a rating of
        // 4.56 give "12,345 downloads" and "4.6 rating"; the group separator depends on the
        // current culture.
        if (ModelDetail.DownloadCount > 0) parts.Add($"{ModelDetail.DownloadCount:N0} downloads");
        if (ModelDetail.Rating > 0) parts.Add($"{ModelDetail.Rating:F1} rating");
        // Only the first five tags are included, which keeps the description short.
        if (ModelDetail.Tags.Count > 0) parts.Add($"Tags: {string.Join(", ", ModelDetail.Tags.Take(5))}");

        // For example, type LORA, base SDXL and 12345 downloads give "Type: LORA | Base: SDXL |
        // 12,345 downloads".
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Debounced search: waits 400ms after the query changes before searching.
    /// </summary>
    private async Task DebounceSearchAsync()
    {
        // The delay cannot be cancelled, so every keystroke's wait runs to completion.
        await Task.Delay(400);
        // Only auto-search if query is non-empty or we have existing results to refresh
        if (!string.IsNullOrWhiteSpace(SearchQuery) || Models.Count > 0)
        {
            // This check lets clearing the query refresh a list that already has results, while an
            // empty query with no results does not search.
            await SearchModelsAsync();
        }
    }
}
