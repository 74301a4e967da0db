/*
 * Copies one offer's display values and raw technical details into bindable properties for a
 * dialog, and marks some of them as state for an MCP area nested under the offer selection page.
 * The constructor reads everything once from the OfferViewModel and its OriginalOffer model, so
 * later changes to the offer do not reach these properties. The two commands look for the first
 * open OfferDetailDialog window in a classic desktop lifetime and close it with a result of true
 * to deploy or false to cancel.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Server;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.ViewModels;
using CaldaDex.Views.Dialogs;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// ViewModel for the offer detail dialog.
/// </summary>
[McpServerToolType]
public partial class OfferDetailDialogViewModel : ViewModelBase, IMcpControllable
{
    public string McpAreaId => "dialog.offer_detail";
    public string McpDescription => "View full offer details before committing to deployment";
    public string? McpParentAreaId => "page.offer_selection";

    [ObservableProperty]
    [property: McpState("offer_id", "Offer ID")]
    private string _offerId = string.Empty;

    [ObservableProperty]
    [property: McpState("gpu_model", "GPU model name")]
    private string _gpuModel = string.Empty;

    [ObservableProperty]
    [property: McpState("gpu_memory_gb", "Per-GPU memory in GB")]
    private int _gpuMemoryGB;

    [ObservableProperty]
    [property: McpState("gpu_total_ram_gb", "Total GPU RAM across all GPUs in GB")]
    private int _gpuTotalRamGB;

    [ObservableProperty]
    [property: McpState("num_gpus", "Number of GPUs")]
    private int _numGpus;

    [ObservableProperty]
    [property: McpState("hourly_rate", "Hourly rate display")]
    private string _hourlyRateDisplay = string.Empty;

    [ObservableProperty]
    [property: McpState("monthly_estimate", "Monthly cost estimate")]
    private string _monthlyEstimate = string.Empty;

    [ObservableProperty]
    private int _memoryGB;

    [ObservableProperty]
    private int _vCpuCount;

    [ObservableProperty]
    private int _storageGB;

    [ObservableProperty]
    private string _location = string.Empty;

    [ObservableProperty]
    private string _reliabilityDisplay = string.Empty;

    [ObservableProperty]
    private string _badge = string.Empty;

    [ObservableProperty]
    private string _specifications = string.Empty;

    /// <summary>
    /// All remaining technical details (including keys not individually exposed),
    /// sorted by key for display.
    /// </summary>
    public List<KeyValuePair<string, string>> AllDetails { get; }

    /// <summary>
    /// Holds the same OfferViewModel instance that was passed in, not a copy.
    /// </summary>
    public OfferViewModel SelectedOffer { get; }

    public OfferDetailDialogViewModel(OfferViewModel offer)
    {
        SelectedOffer = offer;

        // OriginalOffer may be null, and each field then falls back: sizes and counts become 0 and
        // the text fields come from the view model.
        var model = offer.OriginalOffer;
        OfferId = offer.Id;
        GpuModel = offer.GpuModel;
        GpuMemoryGB = model?.GpuMemoryGB ?? 0;
        GpuTotalRamGB = model?.GpuTotalRamGB ?? 0;
        // The GPU count defaults to 1 rather than 0, so a missing model shows 1 GPU with 0 GB of
        // GPU memory.
        NumGpus = model?.NumGpus ?? 1;
        HourlyRateDisplay = offer.HourlyPriceDisplay;
        MonthlyEstimate = offer.MonthlyPriceDisplay;
        MemoryGB = model?.MemoryGB ?? 0;
        VCpuCount = model?.VCpuCount ?? 0;
        StorageGB = model?.StorageGB ?? 0;
        // The model's Location wins whenever it is non-null, even if it is empty; offer.Location
        // is used only when the model or its Location is null.
        Location = model?.Location ?? offer.Location;
        ReliabilityDisplay = offer.ReliabilityDisplay;
        Badge = offer.Badge;
        Specifications = offer.Specifications;

        // Gather ALL technical details, sorted by key for easier reading
        AllDetails = model?.RawDetails?
            .OrderBy(kvp => kvp.Key)
            .ToList() ?? new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// The method is exposed both as the generated DeployCommand and as the MCP tool
    /// deploy_viewed_offer.
    /// </summary>
    [RelayCommand]
    [McpTool("deploy_viewed_offer", "Confirm deployment of the currently viewed offer", false)]
    [Description("Deploy the viewed offer")]
    private void Deploy()
    {
        // The pattern match succeeds only under a classic desktop lifetime; under any other
        // lifetime the command does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime { } desktop)
        {
            // This takes the first OfferDetailDialog in window order, whichever instance this view
            // model backs.
            var dialog = desktop.Windows
                .OfType<OfferDetailDialog>()
                .FirstOrDefault();

            // The null-conditional call makes this a no-op when no such window is open; true
            // becomes the dialog's result.
            dialog?.Close(true);
        }
    }

    [RelayCommand]
    [Description("Close without deploying")]
    private void CloseDialog()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime { } desktop)
        {
            var dialog = desktop.Windows
                .OfType<OfferDetailDialog>()
                .FirstOrDefault();

            // False becomes the dialog's result, marking it as closed without deploying.
            dialog?.Close(false);
        }
    }
}
