/*
 * Holds one imported service's identity, backend address, selection flag and the pricing option
 * view models listed under it. PricingOptionCount and Summary are computed from PricingOptions and
 * raise no change notifications of their own, so code that adds or removes options must call
 * RefreshSummary afterwards to update bound displays.
 */
using ServerClients.Models;

using CommunityToolkit.Mvvm.ComponentModel;

using System.Collections.ObjectModel;

namespace CaldaDex.ViewModels.Import;

public partial class ImportServiceGroupViewModel : ObservableObject
{
    [ObservableProperty]
    private string _serviceId = string.Empty;

    [ObservableProperty]
    private string _serviceName = string.Empty;

    [ObservableProperty]
    private string _backendUrl = string.Empty;

    public string ServerUrl { get; set; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private ObservableCollection<ImportPricingOptionViewModel> _pricingOptions = new();

    public Quote? Quote { get; set; }

    // Computed display properties
    public string DisplayName => ServiceName;

    public int PricingOptionCount => PricingOptions.Count;

    /// <summary>
    /// The suffix is dropped only for a count of one: one option gives "1 pricing option
    /// available", three give "3 pricing options available".
    /// </summary>
    public string Summary => $"{PricingOptionCount} pricing option{(PricingOptionCount == 1 ? "" : "s")} available";

    /// <summary>
    /// Initializes a new instance with the specified service parameters
    /// </summary>
    public ImportServiceGroupViewModel(string serviceId, string serviceName, string backendUrl)
    {
        ServiceId = serviceId;
        ServiceName = serviceName;
        BackendUrl = backendUrl;
        PricingOptions = new ObservableCollection<ImportPricingOptionViewModel>();
    }

    /// <summary>
    /// Force update of computed properties when pricing options change
    /// </summary>
    public void RefreshSummary()
    {
        // Summary is notified after the count because its text is built from PricingOptionCount.
        OnPropertyChanged(nameof(PricingOptionCount));
        OnPropertyChanged(nameof(Summary));
    }
}
