/*
 * Holds the search filter's slider and checkbox values as observable properties and converts them
 * to two criteria shapes: a DTO in megabytes with reliability as a 0–1 fraction, and a
 * SearchCriteria in gigabytes with reliability as a percentage. Each property change refreshes
 * that property's badge text, if it has one, and restarts a one-shot 300 ms timer, so a burst of
 * changes raises CriteriaChanged only once, after the last change. Loading from a DTO, seeding
 * from instance specs and resetting all assign through the same setters, so they also end in one
 * debounced CriteriaChanged.
 */
using System;
using System.Timers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.ControlPlane;
using CaldaDex.Models.Hosting;

namespace CaldaDex.ViewModels.Controls;

/// <summary>
/// View model for search criteria filter UI
/// </summary>
public partial class SearchCriteriaFilterViewModel : ObservableObject
{
    /// <summary>
    /// The initial values of these fields are repeated in ResetToDefaults, so changing one without
    /// the other makes a fresh view model differ from a reset one.
    /// </summary>
    [ObservableProperty]
    private double _maxHourlyRate = 5.0;

    [ObservableProperty]
    private double _maxResults = 50;

    [ObservableProperty]
    private double _minGpuMemoryGB = 8.0;

    [ObservableProperty]
    private double _minMemoryGB = 16.0;

    [ObservableProperty]
    private double _minReliabilityScore = 80.0;

    [ObservableProperty]
    private double _minCompletedRentals = 10;

    [ObservableProperty]
    private double _minStorageGB = 0;

    // ClusterSearchCriteria filter properties
    [ObservableProperty]
    private double _minVCpuCount = 0;

    [ObservableProperty]
    private double _minGpuTotalRamGB = 0;

    /// <summary>
    /// A minimum of 1 and a maximum of 8 GPUs act as "no limit": both conversion methods send null
    /// for them, and a null from a DTO loads back as these values.
    /// </summary>
    [ObservableProperty]
    private double _minNumGpus = 1;

    [ObservableProperty]
    private double _maxNumGpus = 8;

    [ObservableProperty]
    private bool _requireCuda = true;

    [ObservableProperty]
    private bool _requireDocker = true;

    [ObservableProperty]
    private double _minDownloadSpeedMbps = 25.0;

    [ObservableProperty]
    private double _minUploadSpeedMbps = 25.0;

    // Debounce timer: 300ms delay after user stops moving sliders
    private readonly System.Timers.Timer _debounceTimer;

    public SearchCriteriaFilterViewModel()
    {
        // With AutoReset off, each Start produces at most one Elapsed.
        _debounceTimer = new System.Timers.Timer(300) { AutoReset = false };
        _debounceTimer.Elapsed += (_, _) =>
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread unless a
            // SynchronizingObject is set, so CriteriaChanged subscribers run off the caller's
            // thread and must marshal any UI work themselves.
            CriteriaChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    // Display properties for value badges
    public string MaxHourlyRateDisplay => $"${MaxHourlyRate:F1}/hr";
    /// <summary>
    /// F0 rounds for display, while the conversion methods truncate with (int) casts. For example,
    /// MinGpuMemoryGB 9.6 shows "10GB", but ToSearchCriteria sends 9.
    /// </summary>
    public string MaxResultsDisplay => $"{MaxResults:F0}";
    public string MinGpuMemoryGBDisplay => $"{MinGpuMemoryGB:F0}GB";
    public string MinMemoryGBDisplay => $"{MinMemoryGB:F0}GB";
    public string MinReliabilityScoreDisplay => $"{MinReliabilityScore:F0}%";
    public string MinCompletedRentalsDisplay => $"{MinCompletedRentals:F0}";
    public string MinStorageGBDisplay => $"{MinStorageGB:F0}GB";
    public string MinVCpuCountDisplay => $"{MinVCpuCount:F0}";
    public string MinGpuTotalRamGBDisplay => $"{MinGpuTotalRamGB:F0}GB";
    public string MinNumGpusDisplay => $"{MinNumGpus:F0}";
    public string MaxNumGpusDisplay => $"{MaxNumGpus:F0}";
    public string MinDownloadSpeedMbpsDisplay => $"{MinDownloadSpeedMbps:F0} Mbps";
    public string MinUploadSpeedMbpsDisplay => $"{MinUploadSpeedMbps:F0} Mbps";

    /// <summary>
    /// Event raised when criteria are changed by user (including slider drag completion)
    /// </summary>
    public event EventHandler? CriteriaChanged;

    /// <summary>
    /// Convert to ClusterSearchCriteriaDto
    /// </summary>
    public ClusterSearchCriteriaDto ToClusterSearchCriteriaDto()
    {
        // Gigabyte values are multiplied by 1024 to get megabytes, and reliability is divided by
        // 100, so 16 GB becomes 16384 and 80 becomes 0.8. The greater-than-zero tests use the
        // truncated integer, so 0.5 GB gives null rather than 512 MB. MaxResults has no
        // counterpart here.
        return new ClusterSearchCriteriaDto
        {
            MaxHourlyPrice = (decimal)MaxHourlyRate,
            MinGpuMemoryMB = (int)(MinGpuMemoryGB * 1024),
            MinMemoryMB = (int)MinMemoryGB > 0 ? (int?)(MinMemoryGB * 1024) : null,
            MinVCpuCount = (int)MinVCpuCount > 0 ? (int?)MinVCpuCount : null,
            MinStorageMB = (int)MinStorageGB > 0 ? (int?)(MinStorageGB * 1024) : null,
            MinGpuTotalRamMB = (int)MinGpuTotalRamGB > 0 ? (int?)(MinGpuTotalRamGB * 1024) : null,
            MinNumGpus = (int)MinNumGpus > 1 ? (int?)MinNumGpus : null,
            MaxNumGpus = (int)MaxNumGpus < 8 ? (int?)MaxNumGpus : null,
            MinReliabilityScore = (float)MinReliabilityScore / 100.0f,
            MinCompletedRentals = (int)MinCompletedRentals > 0 ? (int?)MinCompletedRentals : null,
            RequireCuda = RequireCuda,
            RequireDocker = RequireDocker,
            MinDownloadSpeedMbps = (int)MinDownloadSpeedMbps > 0 ? (int?)MinDownloadSpeedMbps : null,
            MinUploadSpeedMbps = (int)MinUploadSpeedMbps > 0 ? (int?)MinUploadSpeedMbps : null
        };
    }

    /// <summary>
    /// Convert to SearchCriteria
    /// </summary>
    public SearchCriteria ToSearchCriteria()
    {
        // Unlike the DTO, this keeps gigabytes and a percentage, includes MaxResults, and always
        // sends MinMemoryGB, MinCompletedRentals and both speeds, even when they are zero.
        return new SearchCriteria
        {
            MaxHourlyRate = (decimal)MaxHourlyRate,
            MinGpuMemoryGB = (int)MinGpuMemoryGB,
            MinMemoryGB = (int)MinMemoryGB,
            MinStorageGB = (int)MinStorageGB > 0 ? (int?)MinStorageGB : null,
            MinVCpuCount = (int)MinVCpuCount > 0 ? (int?)MinVCpuCount : null,
            MinGpuTotalRamGB = (int)MinGpuTotalRamGB > 0 ? (int?)MinGpuTotalRamGB : null,
            MinNumGpus = (int)MinNumGpus > 1 ? (int?)MinNumGpus : null,
            MaxNumGpus = (int)MaxNumGpus < 8 ? (int?)MaxNumGpus : null,
            MaxResults = (int)MaxResults,
            MinReliabilityScore = (float)MinReliabilityScore,
            MinCompletedRentals = (int)MinCompletedRentals,
            RequireCuda = RequireCuda,
            RequireDocker = RequireDocker,
            MinDownloadSpeedMbps = (float)MinDownloadSpeedMbps,
            MinUploadSpeedMbps = (float)MinUploadSpeedMbps
        };
    }

    /// <summary>
    /// Load from ClusterSearchCriteriaDto
    /// </summary>
    public void FromClusterSearchCriteriaDto(ClusterSearchCriteriaDto dto)
    {
        // Every assignment goes through its generated setter, so loading restarts the debounce
        // timer. MaxResults has no DTO source and keeps its current value.
        MaxHourlyRate = (double)dto.MaxHourlyPrice;
        MinGpuMemoryGB = dto.MinGpuMemoryMB / 1024.0; // Convert MB to GB
        // A null memory value loads as the 16 GB default. Converting back then sends 16384, not
        // null, so a DTO-to-DTO round trip can turn "no limit" into a limit.
        MinMemoryGB = dto.MinMemoryMB.HasValue ? dto.MinMemoryMB.Value / 1024.0 : 16; // Convert MB to GB
        MinVCpuCount = dto.MinVCpuCount ?? 0;
        MinStorageGB = dto.MinStorageMB.HasValue ? dto.MinStorageMB.Value / 1024.0 : 0; // Convert MB to GB
        MinGpuTotalRamGB = dto.MinGpuTotalRamMB.HasValue ? dto.MinGpuTotalRamMB.Value / 1024.0 : 0; // Convert MB to GB
        MinNumGpus = dto.MinNumGpus ?? 1;
        MaxNumGpus = dto.MaxNumGpus ?? 8;
        // This converts the fraction back to a percentage, so 0.8 loads as 80. A null loads the 80
        // default.
        MinReliabilityScore = dto.MinReliabilityScore.HasValue ? dto.MinReliabilityScore.Value * 100.0f : 80; // Convert 0-1 to 0-100
        MinCompletedRentals = dto.MinCompletedRentals ?? 10;
        RequireCuda = dto.RequireCuda;
        RequireDocker = dto.RequireDocker;
        MinDownloadSpeedMbps = dto.MinDownloadSpeedMbps ?? 25;
        MinUploadSpeedMbps = dto.MinUploadSpeedMbps ?? 25;
    }

    /// <summary>
    /// Initialize default values from instance specs
    /// </summary>
    public void FromInstanceSpecs(Instance instance)
    {
        // Use instance specs as defaults
        if (instance.GpuMemoryGB > 0)
        {
            // Only positive specs replace the current values. A zero or negative spec leaves
            // whatever is set now, whether a default or a value loaded earlier.
            MinGpuMemoryGB = instance.GpuMemoryGB;
        }

        if (instance.MemoryGB > 0)
        {
            MinMemoryGB = instance.MemoryGB;
        }

        if (instance.StorageGB > 0)
        {
            MinStorageGB = instance.StorageGB;
        }

        // These are forced on whatever the instance reports.
        RequireCuda = true;
        RequireDocker = true;
    }

    /// <summary>
    /// Reset to default values
    /// </summary>
    [RelayCommand]
    public void ResetToDefaults()
    {
        // The RelayCommand attribute exposes this method as a generated ResetToDefaultsCommand for
        // binding. Only values that actually differ fire their change hooks, and the resulting
        // timer restarts collapse into one CriteriaChanged.
        MaxHourlyRate = 5.0;
        MaxResults = 50;
        MinGpuMemoryGB = 8.0;
        MinMemoryGB = 16.0;
        MinReliabilityScore = 80.0;
        MinCompletedRentals = 10;
        MinStorageGB = 0;
        MinVCpuCount = 0;
        MinGpuTotalRamGB = 0;
        MinNumGpus = 1;
        MaxNumGpus = 8;
        RequireCuda = true;
        RequireDocker = true;
        MinDownloadSpeedMbps = 25.0;
        MinUploadSpeedMbps = 25.0;
    }

    /// <summary>
    /// Restart debounce timer on each Slider change.
    /// Raises CriteriaChanged 300ms after the last change.
    /// </summary>
    private void RaiseCriteriaChanged()
    {
        // Stopping before Starting restarts the countdown from zero. For example, changes at 0,
        // 100 and 250 ms raise the event once, at about 550 ms.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    /// <summary>
    /// The generated setter calls this hook only when the new value differs from the old one. The
    /// badge is a computed property with no setter, so it needs its own change notification here.
    /// </summary>
    partial void OnMaxHourlyRateChanged(double value)
    {
        OnPropertyChanged(nameof(MaxHourlyRateDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMaxResultsChanged(double value)
    {
        OnPropertyChanged(nameof(MaxResultsDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinGpuMemoryGBChanged(double value)
    {
        OnPropertyChanged(nameof(MinGpuMemoryGBDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinMemoryGBChanged(double value)
    {
        OnPropertyChanged(nameof(MinMemoryGBDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinReliabilityScoreChanged(double value)
    {
        OnPropertyChanged(nameof(MinReliabilityScoreDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinCompletedRentalsChanged(double value)
    {
        OnPropertyChanged(nameof(MinCompletedRentalsDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinStorageGBChanged(double value)
    {
        OnPropertyChanged(nameof(MinStorageGBDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinVCpuCountChanged(double value)
    {
        OnPropertyChanged(nameof(MinVCpuCountDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinGpuTotalRamGBChanged(double value)
    {
        OnPropertyChanged(nameof(MinGpuTotalRamGBDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinNumGpusChanged(double value)
    {
        OnPropertyChanged(nameof(MinNumGpusDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMaxNumGpusChanged(double value)
    {
        OnPropertyChanged(nameof(MaxNumGpusDisplay));
        RaiseCriteriaChanged();
    }

    /// <summary>
    /// The checkboxes have no badge text, so their hooks only restart the timer.
    /// </summary>
    partial void OnRequireCudaChanged(bool value) => RaiseCriteriaChanged();

    partial void OnRequireDockerChanged(bool value) => RaiseCriteriaChanged();

    partial void OnMinDownloadSpeedMbpsChanged(double value)
    {
        OnPropertyChanged(nameof(MinDownloadSpeedMbpsDisplay));
        RaiseCriteriaChanged();
    }

    partial void OnMinUploadSpeedMbpsChanged(double value)
    {
        OnPropertyChanged(nameof(MinUploadSpeedMbpsDisplay));
        RaiseCriteriaChanged();
    }
}
