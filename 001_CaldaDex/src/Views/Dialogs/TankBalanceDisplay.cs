namespace CaldaDex.Views.Dialogs;

/// <summary>
/// A tank's balance as the restore progress dialog lists it.
/// </summary>
public class TankBalanceDisplay
{
    public string TankType { get; init; } = string.Empty;
    public string Balance { get; init; } = string.Empty;
}
