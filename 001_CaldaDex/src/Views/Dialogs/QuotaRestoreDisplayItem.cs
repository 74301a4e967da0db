using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldaDex.Views.Dialogs;

public enum QuotaResourceKind
{
    Cpu,
    Memory,
    Gpu,
    Pod,
}

/// <summary>
/// One quota row: what the restore requires against the current limit (-1 = unlimited).
/// </summary>
public partial class QuotaRestoreDisplayItem : ObservableObject
{
    public QuotaResourceKind Kind { get; init; }
    public string Label { get; init; } = string.Empty;
    public int Required { get; init; }
    public int Limit { get; init; } = -1;
    public int Current { get; init; }

    [ObservableProperty] private bool isSelected;

    /// <summary>Whether the restore replaces this quota's limit.</summary>
    [ObservableProperty] private bool replace;

    public bool HasShortfall => Limit >= 0 && Required > Limit;

    /// <summary>A row for a kind whose limit is not known, so it is unlimited.</summary>
    public static QuotaRestoreDisplayItem For(QuotaResourceKind kind, int required)
        => new() { Kind = kind, Label = LabelFor(kind), Required = required };

    private static string LabelFor(QuotaResourceKind kind) => kind switch
    {
        QuotaResourceKind.Cpu => "CPUs",
        QuotaResourceKind.Memory => "RAM",
        QuotaResourceKind.Gpu => "GPU",
        QuotaResourceKind.Pod => "Pods",
        _ => kind.ToString(),
    };
}
