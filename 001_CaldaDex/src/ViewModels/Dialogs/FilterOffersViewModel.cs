/*
 * Edits GPU hosting search filters through bindable fields and turns them into a SearchCriteria
 * when the user applies them. The fields start from a fresh SearchCriteria, and the caller's
 * criteria can then overwrite them. Quick-filter commands overwrite them again from preset
 * criteria through the same mapping. ApplyFilter builds Result from the current fields and sets
 * DialogResult to true, while Cancel only sets DialogResult to false. Nothing here closes the
 * dialog, so a caller reads both properties after it ends.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the filter offers dialog
/// </summary>
[McpServerToolType]
public partial class FilterOffersViewModel : ObservableObject, IMcpControllable
{
    public string McpAreaId => "dialog.filter_offers";
    public string McpDescription => "Filter GPU hosting offers by price, memory, reliability, and other criteria";
    public string McpParentAreaId => "servers";

    [ObservableProperty]
    [McpEditable("max_hourly_rate", "Maximum hourly rate in USD")]
    private decimal _maxHourlyRate = 0.5m;

    [ObservableProperty]
    [McpEditable("min_gpu_memory_gb", "Minimum GPU memory in GB")]
    private int _minGpuMemoryGB = 8;

    [ObservableProperty]
    [McpEditable("min_memory_gb", "Minimum system RAM in GB")]
    private int _minMemoryGB = 16;

    [ObservableProperty]
    [McpEditable("max_results", "Maximum number of results to return")]
    private int _maxResults = 50;

    [ObservableProperty]
    [McpEditable("min_reliability_score", "Minimum reliability score (0-100)")]
    private float _minReliabilityScore = 80f;

    [ObservableProperty]
    [McpEditable("min_completed_rentals", "Minimum number of completed rentals by provider")]
    private int _minCompletedRentals = 10;

    [ObservableProperty]
    [McpEditable("min_download_speed_mbps", "Minimum download speed in Mbps")]
    private float _minDownloadSpeedMbps = 25f;

    [ObservableProperty]
    [McpEditable("min_upload_speed_mbps", "Minimum upload speed in Mbps")]
    private float _minUploadSpeedMbps = 25f;

    [ObservableProperty]
    [McpEditable("require_cuda", "Require CUDA support")]
    private bool _requireCuda = true;

    [ObservableProperty]
    [McpEditable("require_docker", "Require Docker support")]
    private bool _requireDocker = true;

    [ObservableProperty]
    [McpEditable("min_gpu_total_ram_gb", "Minimum total GPU RAM across all GPUs in GB")]
    private int _minGpuTotalRamGB = 0; // 0 means no minimum

    [ObservableProperty]
    [McpEditable("min_num_gpus", "Minimum number of GPUs")]
    private int _minNumGpus = 1;

    [ObservableProperty]
    [McpEditable("sort_by", "Sort order for results")]
    private SearchSortOrder _sortBy = SearchSortOrder.BestValue;

    /// <summary>
    /// The search criteria with filter values set
    /// </summary>
    public SearchCriteria Result { get; private set; } = new();

    /// <summary>
    /// Whether the dialog was accepted (Apply) or cancelled
    /// </summary>
    public bool DialogResult { get; private set; } = false;

    /// <summary>
    /// Fills the fields from a default SearchCriteria, so the field initializers above are
    /// overwritten at once.
    /// </summary>
    public FilterOffersViewModel()
    {
        LoadCurrentValues();
    }

    /// <summary>
    /// Chained to the parameterless constructor, so the defaults load first and the given criteria
    /// then replace them. Every field is reassigned, so no default survives. A null argument throws
    /// NullReferenceException inside LoadFromCriteria.
    /// </summary>
    public FilterOffersViewModel(SearchCriteria currentCriteria) : this()
    {
        LoadFromCriteria(currentCriteria);
    }

    /// <summary>
    /// Takes values from a new SearchCriteria rather than from the field initializers, so
    /// SearchCriteria's defaults decide what Reset restores. Each null is replaced by the same
    /// fallback as the matching initializer.
    /// </summary>
    private void LoadCurrentValues()
    {
        // Load defaults
        var defaultCriteria = new SearchCriteria();
        MaxHourlyRate = defaultCriteria.MaxHourlyRate ?? 0.5m;
        MinGpuMemoryGB = defaultCriteria.MinGpuMemoryGB ?? 8;
        MinMemoryGB = defaultCriteria.MinMemoryGB ?? 16;
        MaxResults = defaultCriteria.MaxResults ?? 50;
        MinReliabilityScore = defaultCriteria.MinReliabilityScore ?? 80f;
        MinCompletedRentals = defaultCriteria.MinCompletedRentals ?? 10;
        MinDownloadSpeedMbps = defaultCriteria.MinDownloadSpeedMbps ?? 25f;
        MinUploadSpeedMbps = defaultCriteria.MinUploadSpeedMbps ?? 25f;
        RequireCuda = defaultCriteria.RequireCuda;
        RequireDocker = defaultCriteria.RequireDocker;
        MinGpuTotalRamGB = defaultCriteria.MinGpuTotalRamGB ?? 0;
        MinNumGpus = defaultCriteria.MinNumGpus ?? 1;
        SortBy = defaultCriteria.SortBy;
    }

    /// <summary>
    /// Maps nullable criteria values onto the non-nullable fields, using the same fallbacks as
    /// LoadCurrentValues. For example, MinNumGpus null yields 1 and MinGpuTotalRamGB null yields 0.
    /// RequireCuda, RequireDocker and SortBy are copied as they are.
    /// </summary>
    private void LoadFromCriteria(SearchCriteria criteria)
    {
        MaxHourlyRate = criteria.MaxHourlyRate ?? 0.5m;
        MinGpuMemoryGB = criteria.MinGpuMemoryGB ?? 8;
        MinMemoryGB = criteria.MinMemoryGB ?? 16;
        MaxResults = criteria.MaxResults ?? 50;
        MinReliabilityScore = criteria.MinReliabilityScore ?? 80f;
        MinCompletedRentals = criteria.MinCompletedRentals ?? 10;
        MinDownloadSpeedMbps = criteria.MinDownloadSpeedMbps ?? 25f;
        MinUploadSpeedMbps = criteria.MinUploadSpeedMbps ?? 25f;
        RequireCuda = criteria.RequireCuda;
        RequireDocker = criteria.RequireDocker;
        MinGpuTotalRamGB = criteria.MinGpuTotalRamGB ?? 0;
        MinNumGpus = criteria.MinNumGpus ?? 1;
        SortBy = criteria.SortBy;
    }

    [RelayCommand]
    [Description("Fill in the quick filter for BrileVo API servers")]
    private void UseBrileVoFilter()
    {
        LoadFromCriteria(SearchCriteria.ForBrileVo());
    }

    [RelayCommand]
    [Description("Fill in the quick filter for cheap development machines")]
    private void UseDevelopmentFilter()
    {
        // Properties left out of this initializer keep SearchCriteria's own defaults, and any of
        // those that are null fall back to the values in LoadFromCriteria. MinCompletedRentals
        // therefore ends up as SearchCriteria's default, or 10 if that default is null.
        LoadFromCriteria(new SearchCriteria
        {
            MaxHourlyRate = 0.3m,
            MinGpuMemoryGB = 8,
            MinMemoryGB = 16,
            MaxResults = 50,
            MinReliabilityScore = 80f,
            SortBy = SearchSortOrder.Price
        });
    }

    [RelayCommand]
    [Description("Fill in the quick filter for machines suited to ML training")]
    private void UseMLTrainingFilter()
    {
        LoadFromCriteria(new SearchCriteria
        {
            MaxHourlyRate = 3.0m,
            MinGpuMemoryGB = 24,
            MinMemoryGB = 64,
            MaxResults = 50,
            MinReliabilityScore = 95f,
            MinDownloadSpeedMbps = 200f,
            MinUploadSpeedMbps = 100f,
            SortBy = SearchSortOrder.Performance
        });
    }

    [RelayCommand]
    [Description("Reset all filter criteria to default values")]
    private async Task ResetAsync()
    {
        // Restores the SearchCriteria defaults, not the criteria passed to the constructor.
        LoadCurrentValues();
        await Task.CompletedTask;
    }

    [RelayCommand]
    [Description("Cancel the filter dialog without applying changes")]
    private async Task CancelAsync()
    {
        // Result is left as it was, so after a cancel it still holds the last applied criteria, or
        // a default SearchCriteria if Apply never ran.
        DialogResult = false;
        await Task.CompletedTask;
    }

    [RelayCommand]
    [Description("Apply the current filter criteria")]
    private async Task ApplyFilterAsync()
    {
        // A total GPU RAM of zero or less and a GPU count of one or less become null, which
        // LoadFromCriteria maps back to 0 and 1. For example, MinNumGpus 1 gives null while 2
        // gives 2.
        Result = new SearchCriteria
        {
            MaxHourlyRate = MaxHourlyRate,
            MinGpuMemoryGB = MinGpuMemoryGB,
            MinMemoryGB = MinMemoryGB,
            MaxResults = MaxResults,
            MinReliabilityScore = MinReliabilityScore,
            MinCompletedRentals = MinCompletedRentals,
            MinDownloadSpeedMbps = MinDownloadSpeedMbps,
            MinUploadSpeedMbps = MinUploadSpeedMbps,
            RequireCuda = RequireCuda,
            RequireDocker = RequireDocker,
            MinGpuTotalRamGB = MinGpuTotalRamGB > 0 ? MinGpuTotalRamGB : null,
            MinNumGpus = MinNumGpus > 1 ? MinNumGpus : null,
            SortBy = SortBy
        };
        
        DialogResult = true;
        // Awaiting an already completed task finishes synchronously, so the command completes
        // without yielding.
        await Task.CompletedTask;
    }
}
