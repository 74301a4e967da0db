using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Services.Library;
using CaldaDex.Services.Storage;
using CaldaDex.Models.Library;
using CaldaDex.Services;
using CaldaDex.Models.Templates;
using CaldaDex.Models.Account;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Controls;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaDex.ViewModels.ModelSource;

public partial class HuggingFaceModelBrowserViewModel : ViewModelBase, IModelSourceBrowser
{
    private readonly HuggingFaceHubModelProvider? _provider;
    private readonly ISecureStorage? _secureStorage;
    private readonly IBrileVoTemplateService? _templateService;
    private CancellationTokenSource? _searchCts;

    public string ProviderId => "HuggingFace";
    public string DisplayName => "HuggingFace Hub";
    public string Description => "Browse and add models from HuggingFace Hub";

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private bool _isLoadingMore;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private HuggingFaceModelItem? _selectedModel;

    [ObservableProperty]
    private string _selectedTaskFilter = "All Tasks";

    [ObservableProperty]
    private string _selectedLibraryFilter = "All Libraries";

    [ObservableProperty]
    private string _selectedSortOrder = "Most Downloads";

    [ObservableProperty]
    private string _editableModelName = string.Empty;

    [ObservableProperty]
    private int _totalResults;

    [ObservableProperty]
    private bool _hasMoreResults;

    [ObservableProperty]
    private bool _showModelDetail;

    [ObservableProperty]
    private HuggingFaceModelDetail? _modelDetail;

    [ObservableProperty]
    private bool _isLoadingDetail;

    [ObservableProperty]
    private bool _isApiKeyConfigured;

    [ObservableProperty]
    private bool _isCheckingApiKey;

    [ObservableProperty]
    private ServingFramework _selectedServingFramework = ServingFramework.Unknown;

    public IReadOnlyList<ServingFramework> ServingFrameworkOptions { get; } =
        ServingFramework.SupportedFrameworks.Values.ToList();

    [ObservableProperty]
    private ModelKind _selectedKind = ModelKind.Unspecified;

    public IReadOnlyList<ModelKind> ModelKindOptions { get; } =
        Enum.GetValues(typeof(ModelKind)).Cast<ModelKind>().ToList();

    /// <summary>
    /// Deployable templates (family-collapsed) offered as the optional link target.
    /// Empty when no template service is available or loading failed.
    /// </summary>
    public ObservableCollection<TemplateFamilyOption> AvailableTemplates { get; } = new();

    [ObservableProperty]
    private TemplateFamilyOption? _selectedTargetTemplate;

    /// <summary>
    /// Candidate files for the selected model — populated after loading model detail and refreshed
    /// whenever the model kind or the target template changes. Each item reflects the default
    /// selection the kind implies + the user's manual checkbox state.
    /// </summary>
    public ObservableCollection<HuggingFaceFileSelectionItem> SelectableFiles { get; } = new();
    public ObservableCollection<HuggingFaceModelItem> Models { get; } = new();

    public IReadOnlyList<string> TaskFilters { get; } = new[]
    {
        "All Tasks",
        "text-generation",
        "text-classification",
        "text2text-generation",
        "question-answering",
        "summarization",
        "translation",
        "fill-mask",
        "text-to-image",
        "image-to-text",
        "image-classification",
        "object-detection",
        "image-segmentation",
        "automatic-speech-recognition",
        "text-to-speech",
        "audio-classification",
        "feature-extraction",
        "sentence-similarity",
        "zero-shot-classification",
        "conversational",
        "table-question-answering",
        "reinforcement-learning"
    };

    public IReadOnlyList<string> PipelineTagOptions { get; } = new[]
    {
        "Unknown",
        "text-generation",
        "text-classification",
        "text2text-generation",
        "question-answering",
        "summarization",
        "translation",
        "fill-mask",
        "text-to-image",
        "image-to-text",
        "image-classification",
        "object-detection",
        "image-segmentation",
        "automatic-speech-recognition",
        "text-to-speech",
        "audio-classification",
        "feature-extraction",
        "sentence-similarity",
        "zero-shot-classification",
        "conversational",
        "table-question-answering",
        "reinforcement-learning"
    };

    public IReadOnlyList<string> LibraryFilters { get; } = new[]
    {
        "All Libraries",
        "transformers",
        "diffusers",
        "sentence-transformers",
        "timm",
        "spacy",
        "flair",
        "allennlp",
        "adapter-transformers",
        "paddlenlp",
        "keras",
        "tensorflow",
        "jax",
        "onnx",
        "safetensors"
    };

    public IReadOnlyList<string> SortOrders { get; } = new[]
    {
        "Most Downloads",
        "Most Likes",
        "Recently Updated",
        "Trending"
    };

    public event EventHandler<MLModel>? ModelSelected;

    public HuggingFaceModelBrowserViewModel()
    {
        if (Avalonia.Application.Current is App app)
        {
            // When the App or its service container is missing, all three dependencies stay null.
            // Searching then reports that the provider is not available.
            _provider = app.Services?.GetService<HuggingFaceHubModelProvider>();
            _secureStorage = app.Services?.GetService(typeof(ISecureStorage)) as ISecureStorage;
            _templateService = app.Services?.GetService<IBrileVoTemplateService>();
        }

        _ = SearchModelsAsync();
        _ = LoadAvailableTemplatesAsync(); // optional picker; silently empty on failure
    }

    public HuggingFaceModelBrowserViewModel(
        HuggingFaceHubModelProvider provider,
        ISecureStorage secureStorage,
        IBrileVoTemplateService? templateService = null)
    {
        _provider = provider;
        _secureStorage = secureStorage;
        _templateService = templateService;
        _ = SearchModelsAsync();
        _ = LoadAvailableTemplatesAsync();
    }

    public MLModel? GetSelectedModel() => CreateMLModelFromSelection();

    public void OnActivated()
    {
        _ = CheckApiKeyAsync();
    }

    private async Task CheckApiKeyAsync()
    {
        // The configured flag is cleared before the lookup. The UI therefore shows no key while
        // the check is running, and also when no storage is available.
        IsCheckingApiKey = true;
        IsApiKeyConfigured = false;

        try
        {
            if (_secureStorage != null)
            {
                var token = await _secureStorage.RetrieveProviderCredentialAsync("HuggingFaceHub");
                IsApiKeyConfigured = !string.IsNullOrEmpty(token);
            }

            // Automatically load models if API key is configured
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
        _searchCts?.Cancel();
    }

    /// <summary>
    /// This is async void, so its exceptions cannot reach the caller. All failures, including a
    /// missing library service, end up in ErrorMessage.
    /// </summary>
    public async void RaiseModelSelected()
    {
        var model = GetSelectedModel();
        if (model == null) return;

        try
        {
            // Try to get library service for blob storage operations
            ILibraryService? libraryService = null;
            if (Avalonia.Application.Current is App app && app.Services != null)
            {
                libraryService = app.Services.GetService<ILibraryService>();
            }

            if (libraryService == null)
            {
                throw new InvalidOperationException("Library service not available");
            }

            // Use new blob storage workflow
            await libraryService.AddModelToLibraryAsync(model);

            // Fire event to notify parent with the created model
            ModelSelected?.Invoke(this, model);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to add model: {ex.Message}";
        }
    }

    private async Task LoadAvailableTemplatesAsync()
    {
        if (_templateService == null) return;
        try
        {
            var templates = await _templateService.GetTemplatesAsync();
            var families = templates
                .GroupBy(GetTemplateFamilyKey)
                .Select(g =>
                {
                    // Advertise the family under its mainnet entry when one exists — generated
                    // testnet templates are named "... (Testnet)" and would read as a separate family.
                    var rep = g.FirstOrDefault(t => t.NetworkType == NetworkType.Mainnet) ?? g.First();
                    return new TemplateFamilyOption(rep, GetTemplateFamilyDisplayName(rep));
                })
                .OrderBy(o => o.DisplayName)
                .ToList();

            // The collection is filled on the UI thread because this can finish after the await on
            // a background context.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                AvailableTemplates.Clear();
                foreach (var f in families)
                {
                    AvailableTemplates.Add(f);
                }
            });
        }
        catch
        {
            // Optional feature — leave the list empty (picker stays hidden) on any failure.
        }
    }

    // Templates of one family share the docker image without its tag; the display name drops a
    // trailing parenthesised suffix such as "(Testnet)".
    private static string GetTemplateFamilyKey(BrileVoTemplate t)
    {
        var image = t.DockerImage ?? string.Empty;
        // The tag is cut at the last ':' and only when that ':' is not the first character. For
        // "repo/img:1.2" the key is "repo/img". An image with no tag, or an empty one, is used as
        // it is.
        var tagIdx = image.LastIndexOf(':');
        return tagIdx > 0 ? image.Substring(0, tagIdx) : image;
    }

    private static string GetTemplateFamilyDisplayName(BrileVoTemplate t)
    {
        var name = (t.Name ?? string.Empty).TrimEnd();
        // The regex strips one trailing parenthesised word made only of letters, so "Foo
        // (Testnet)" becomes "Foo". A suffix such as "(v2)" is kept because it contains a digit.
        var m = Regex.Match(name, @"^(.*?)\s*\([A-Za-z]+\)\s*$");
        return m.Success ? m.Groups[1].Value.Trim() : name;
    }

    [RelayCommand]
    private async Task SearchModelsAsync()
    {
        // Cancelling the previous search first means a result that arrives late cannot append to
        // the list this search has just cleared. Filter changes, the debounce and ClearSearch all
        // come through here, so the most recent request is the one that wins.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;

        try
        {
            IsSearching = true;
            ErrorMessage = null;
            // The page counter is reset before the first load so that a new query starts again at
            // page 1. Without the reset it would carry on from the previous query's pagination.
            _currentPage = 1;
            Models.Clear();
            HasMoreResults = false;

            await LoadModelsPageAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Search was cancelled, ignore
        }
        catch (Exception ex)
        {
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
        // This guard blocks overlapping load-more calls, which would otherwise fetch the same page
        // twice.
        if (IsLoadingMore || !HasMoreResults) return;

        // OnDeactivated cancels the search's source without replacing it, so paging after the
        // browser is shown again needs a live one.
        if (_searchCts is null || _searchCts.IsCancellationRequested)
            _searchCts = new CancellationTokenSource();
        var searchCts = _searchCts;
        var ct = searchCts.Token;

        try
        {
            IsLoadingMore = true;
            // The page is advanced before the request is sent and stepped back if the load fails.
            // This keeps _currentPage pointing at the last page that loaded. LoadMore uses the
            // current search's token, so a search that starts at the same time cancels it.
            _currentPage++;
            await LoadModelsPageAsync(ct);
        }
        catch (Exception) when (searchCts != _searchCts)
        {
            // A newer search has cleared the list and reset the page counter; this page is dropped.
        }
        catch (OperationCanceledException)
        {
            _currentPage--; // Revert so the same page can be requested again
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load more: {ex.Message}";
            _currentPage--; // Revert page increment on error
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchQuery = string.Empty;
        _ = SearchModelsAsync();
    }

    [RelayCommand]
    private async Task ViewModelDetailAsync(HuggingFaceModelItem? model)
    {
        if (model == null) return;

        // The selection and the inferred values are set before the detail loads. The empty files
        // and the cleared template make sure nothing from the previous model is still visible.
        SelectedModel = model;
        EditableModelName = model.DisplayName; // Initialize with display name

        // Auto-select serving framework based on library and tags
        SelectedServingFramework = InferServingFramework(model);

        // Auto-derive kind from HF tags (best-effort)
        SelectedKind = InferModelKind(model);

        ShowModelDetail = true;
        IsLoadingDetail = true;
        ModelDetail = null;
        SelectableFiles.Clear();
        // Clearing the template fires its change handler. While ModelDetail is null that handler
        // does nothing.
        SelectedTargetTemplate = null;

        try
        {
            await LoadModelDetailAsync(model.Id);

            // Populate the file-picker now that we have the file list + the user's chosen kind.
            PopulateSelectableFiles();

            // Optionally suggest a deployable template to link (no-op without a target framework)
            PreSelectDefaultTargetTemplate();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to load model details: {ex.Message}";
        }
        finally
        {
            IsLoadingDetail = false;
        }
    }

    /// <summary>
    /// Builds the candidate-file list from <see cref="ModelDetail"/> using the currently-selected
    /// <see cref="SelectedKind"/> and target template. Each file's <c>IsSelected</c> flag reflects
    /// the default for that kind; the user can toggle individual entries to override it.
    /// Kind "Unspecified" pre-selects nothing.
    /// </summary>
    private void PopulateSelectableFiles()
    {
        SelectableFiles.Clear();
        if (ModelDetail?.Files == null) return;

        var files = ModelDetail.Files;
        var hasDiffusersIndex = files.Any(f => f.Name == "model_index.json");
        // This stays null when no template is linked, and in that case the Base branches cannot
        // match.
        var targetFramework = SelectedTargetTemplate?.Template.ModelDeploymentConfiguration?.ServingFramework;

        foreach (var file in files)
        {
            var isSelected = ShouldPreSelectFile(file);
            SelectableFiles.Add(new HuggingFaceFileSelectionItem(file, isSelected));
        }

        bool ShouldPreSelectFile(HuggingFaceFile file)
        {
            var name = file.Name;
            // Pre-selection depends on the kind and, for Base, also on the target template's
            // framework. A Base kind with no matching framework, or with Diffusers but no
            // model_index.json, falls through to the default and selects nothing.
            return SelectedKind switch
            {
                // ComfyUI base checkpoint: single-file safetensors at the repo root
                ModelKind.Base when targetFramework == ServingFramework.ComfyUI =>
                    !name.Contains('/') && name.EndsWith(".safetensors", StringComparison.OrdinalIgnoreCase)
                    && !IsRedundantBaseFormatVariant(name),
                // Diffusers-framework base checkpoint: the whole diffusers pipeline tree
                ModelKind.Base when targetFramework == ServingFramework.HuggingFaceDiffusers
                    && hasDiffusersIndex =>
                    IsDiffusersTreeFile(name) && !IsRedundantBaseFormatVariant(name),
                // Ancillary kinds: weight-bearing file(s) at the repo root.
                ModelKind.Adapter or ModelKind.Embedding or ModelKind.Vae or ModelKind.ControlNet or ModelKind.Upscaler =>
                    !name.Contains('/') &&
                    (name.EndsWith(".safetensors", StringComparison.OrdinalIgnoreCase) ||
                     name.EndsWith(".pt", StringComparison.OrdinalIgnoreCase) ||
                     name.EndsWith(".pth", StringComparison.OrdinalIgnoreCase) ||
                     name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)),
                _ => false // Unspecified — none pre-selected, avoid guessing wrongly
            };
        }
    }

    // Diffusers-format trees: the pipeline index plus the component subfolders.
    private static bool IsDiffusersTreeFile(string name) =>
        name == "model_index.json"
        || name.StartsWith("unet/", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("text_encoder/", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("text_encoder_2/", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("vae/", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("scheduler/", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("tokenizer/", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("tokenizer_2/", StringComparison.OrdinalIgnoreCase);

    // Format duplicates of the same weights (onnx exports, fp16 variants, flax/openvino/msgpack/bin
    // twins) are excluded from the default base selection.
    private static bool IsRedundantBaseFormatVariant(string name)
    {
        // The name is lowercased once so that every extension and marker check ignores case. Note
        // that ".bin" counts as redundant for Base selections but is accepted as weights for the
        // ancillary kinds.
        var lower = name.ToLowerInvariant();
        return lower.EndsWith(".onnx") || lower.EndsWith(".onnx_data") ||
               lower.Contains("openvino") || lower.Contains("flax") ||
               lower.EndsWith(".msgpack") || lower.EndsWith(".bin") ||
               lower.Contains(".fp16.");
    }

    /// <summary>
    /// Pre-populates the optional template link: the first template whose serving framework matches
    /// the model's inferred framework, otherwise the first available template. Does nothing when the
    /// framework is unknown.
    /// </summary>
    private void PreSelectDefaultTargetTemplate()
    {
        // With no known framework, any template link that is chosen is left to the user.
        if (SelectedServingFramework == ServingFramework.Unknown) return;

        // When no template's framework matches, the first template in the list is chosen anyway.
        // The list is sorted by display name, so it is the alphabetically first family.
        SelectedTargetTemplate = AvailableTemplates.FirstOrDefault(o =>
            o.Template.ModelDeploymentConfiguration?.ServingFramework == SelectedServingFramework)
            ?? AvailableTemplates.FirstOrDefault();
    }

    /// <summary>
    /// Maps HF tags onto a <see cref="ModelKind"/>. Best-effort hint — a missing tag just leaves
    /// the kind unspecified for the user to set manually.
    /// </summary>
    private static ModelKind InferModelKind(HuggingFaceModelItem model)
    {
        // Tags are matched case-insensitively. A null tag list is treated as empty and leads to
        // Unspecified.
        var tags = model.Tags?.Select(t => t.ToLowerInvariant()).ToHashSet() ?? new HashSet<string>();
        // The order of these checks matters. A repo tagged both "lora" and "text-to-image" is
        // classed as Adapter, not Base.
        if (tags.Contains("lora") || tags.Contains("peft") || tags.Contains("adapter"))
            return ModelKind.Adapter;
        if (tags.Contains("controlnet"))
            return ModelKind.ControlNet;
        if (tags.Contains("vae"))
            return ModelKind.Vae;
        if (tags.Contains("textual-inversion") || tags.Contains("embedding"))
            return ModelKind.Embedding;
        if (tags.Contains("upscaler") || tags.Contains("super-resolution"))
            return ModelKind.Upscaler;
        if (tags.Contains("text-to-image") || tags.Contains("image-generation") || tags.Contains("diffusers"))
            return ModelKind.Base;
        return ModelKind.Unspecified;
    }

    [RelayCommand]
    private void CloseModelDetail()
    {
        ShowModelDetail = false;
        ModelDetail = null;
    }

    public MLModel? CreateMLModelFromSelection()
    {
        if (SelectedModel == null) return null;

        var selectedFileNames = SelectableFiles
            .Where(f => f.IsSelected)
            .Select(f => f.Name)
            .ToList();

        // If the user selected no files, the size falls back to the whole repo's total, or 0 when
        // no detail is loaded. The file list is then empty, so it cannot express that choice on
        // its own.
        var selectedFileSize = selectedFileNames.Count > 0
            ? SelectableFiles.Where(f => f.IsSelected).Sum(f => f.File.Size)
            : (ModelDetail?.TotalSize ?? 0);

        var modelName = string.IsNullOrWhiteSpace(EditableModelName)
            ? SelectedModel.DisplayName
            : EditableModelName;

        // A linked template's framework takes precedence over the inferred or chosen one. A
        // template with no deployment configuration falls back to SelectedServingFramework.
        var serving = SelectedTargetTemplate?.Template.ModelDeploymentConfiguration?.ServingFramework
                       ?? SelectedServingFramework;

        return new MLModel
        {
            ProviderId = "HuggingFace",
            ProviderModelLocator = SelectedModel.Id,
            Name = modelName,
            Description = BuildDescription(SelectedModel),
            ServingFramework = serving,
            FolderPath = $"https://huggingface.co/{SelectedModel.Id}",
            FolderSize = selectedFileSize,
            Kind = SelectedKind,
            SelectedFiles = selectedFileNames,
            TargetTemplateId = SelectedTargetTemplate?.Template.Id,
            TargetTemplateName = SelectedTargetTemplate?.DisplayName
        };
    }

    private async Task DebounceSearchAsync()
    {
        // Each keystroke cancels the wait started by the one before. A search therefore runs only
        // after 300 ms pass with no new input.
        _debounceCts?.Cancel();
        _debounceCts = new CancellationTokenSource();

        try
        {
            await Task.Delay(300, _debounceCts.Token);
            await SearchModelsAsync();
        }
        catch (OperationCanceledException)
        {
            // Debounce cancelled, ignore
        }
    }

    private async Task LoadModelsPageAsync(CancellationToken ct)
    {
        if (_provider == null)
        {
            ErrorMessage = "HuggingFace provider not available";
            return;
        }

        var parameters = new HuggingFaceSearchParameters
        {
            Query = SearchQuery,
            TaskFilter = SelectedTaskFilter,
            LibraryFilter = SelectedLibraryFilter,
            SortOrder = SelectedSortOrder,
            Limit = PageSize,
            Page = _currentPage
        };

        var searchResult = await _provider.SearchModelsAsync(parameters, ct) as HuggingFaceSearchResult;
        ct.ThrowIfCancellationRequested();

        // A result that is not a HuggingFaceSearchResult is ignored without any message. The list
        // stays empty and HasMoreResults keeps its current value.
        if (searchResult == null) return;

        // Models is bound to the UI, so it is changed on the UI thread. TotalResults counts the
        // items loaded so far, not the hub's total. After two full pages it reads 40.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var model in searchResult.Models)
            {
                Models.Add(model);
            }

            HasMoreResults = searchResult.HasMore;
            TotalResults = Models.Count;
        });
    }

    private async Task LoadModelDetailAsync(string modelId)
    {
        if (_provider == null)
        {
            ErrorMessage = "HuggingFace provider not available";
            return;
        }

        // A result that is not a HuggingFaceModelDetail becomes null. The file list then stays
        // empty.
        var detail = await _provider.GetModelDetailAsync(modelId) as HuggingFaceModelDetail;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            ModelDetail = detail;
        });
    }

    private const int PageSize = 20;
    private int _currentPage = 1;
    private CancellationTokenSource? _debounceCts;

    private static string BuildDescription(HuggingFaceModelItem model)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(model.Author)) parts.Add($"Author: {model.Author}");
        if (!string.IsNullOrEmpty(model.PipelineTag)) parts.Add($"Task: {model.PipelineTag}");
        if (model.Downloads > 0) parts.Add($"Downloads: {FormatNumber(model.Downloads)}");
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Automatically determines the appropriate serving framework based on HuggingFace model's library name and tags.
    /// </summary>
    private static ServingFramework InferServingFramework(HuggingFaceModelItem model)
    {
        // Check library name first (most reliable indicator)
        var library = model.LibraryName?.ToLowerInvariant() ?? "";

        // Check tags as secondary indicator
        var tags = model.Tags?.Select(t => t.ToLowerInvariant()).ToHashSet() ?? new HashSet<string>();

        // Map based on library name
        if (library == "diffusers" || tags.Contains("diffusers"))
            return ServingFramework.HuggingFaceDiffusers;

        // Without braces, the if/else below is the whole body of this condition. Any transformers
        // model therefore returns here and never reaches the onnx or tensorflow checks.
        if (library == "transformers" || tags.Contains("transformers"))
            // For text generation models, prefer vLLM
            if (tags.Contains("text-generation") || tags.Contains("llm"))
                return ServingFramework.VLLM;
            else
                return ServingFramework.TorchServe;

        if (tags.Contains("onnx"))
            return ServingFramework.Triton;

        if (tags.Contains("tensorflow") || tags.Contains("keras"))
            return ServingFramework.TensorFlowServing;

        return ServingFramework.Unknown;
    }

    private static string FormatNumber(long number)
    {
        // The value is shown to one decimal place, so 1_250_000 becomes "1.2M" or "1.3M" depending
        // on rounding, and 999 stays "999".
        return number switch
        {
            >= 1_000_000_000 => $"{number / 1_000_000_000.0:F1}B",
            >= 1_000_000 => $"{number / 1_000_000.0:F1}M",
            >= 1_000 => $"{number / 1_000.0:F1}K",
            _ => number.ToString("N0")
        };
    }

    public static string FormatBytes(long bytes)
    {
        // Bytes are divided by 1024 at each step, so 1_572_864 becomes "1.5 MB".
        return bytes switch
        {
            >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
            >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            >= 1024L => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }

    partial void OnSearchQueryChanged(string value)
    {
        _ = DebounceSearchAsync();
    }

    partial void OnSelectedTaskFilterChanged(string value)
    {
        _ = SearchModelsAsync();
    }

    partial void OnSelectedLibraryFilterChanged(string value)
    {
        _ = SearchModelsAsync();
    }

    partial void OnSelectedSortOrderChanged(string value)
    {
        _ = SearchModelsAsync();
    }

    partial void OnSelectedKindChanged(ModelKind value)
    {
        // Re-filter the file picker when the user changes the kind so the candidate list reflects the
        // new default selection criteria (only once the detail is loaded).
        if (ModelDetail != null)
        {
            PopulateSelectableFiles();
        }
    }

    partial void OnSelectedTargetTemplateChanged(TemplateFamilyOption? value)
    {
        // The target template's serving framework drives the default base selection — re-filter
        // the file picker.
        if (ModelDetail != null)
        {
            PopulateSelectableFiles();
        }
    }
}
