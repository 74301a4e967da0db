using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.ViewModels;

/// <summary>
/// Represents a single rate limiter within the edit tab.
/// </summary>
public partial class RateLimiterEditItem : ObservableObject
{
    /// <summary>
    /// Type selects the DisplayLabel text, so an unrecognised value is shown unchanged and the
    /// empty default shows an empty label.
    /// </summary>
    [ObservableProperty]
    private string _type = string.Empty;

    [ObservableProperty]
    private string _units = string.Empty;

    /// <summary>
    /// Holds a decimal, so credit and fractional rates keep exact amounts.
    /// </summary>
    [ObservableProperty]
    private decimal _value;

    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    /// Defaults to true, so the on/off switch stays unlocked unless this is set to false.
    /// </summary>
    [ObservableProperty]
    private bool _canDisable = true;

    /// <summary>
    /// Gets a user-friendly label for the UI.
    /// </summary>
    public string DisplayLabel => Type switch
    {
        "CallCount" => "Call Count",
        "CallRate" => "Call Rate",
        "StreamRateUpload" => "Upload Rate",
        "StreamRateDownload" => "Download Rate",
        "DataLimitUpload" => "Upload Limit",
        "DataLimitDownload" => "Download Limit",
        "Credit" => "Credit",
        _ => Type
    };
}
