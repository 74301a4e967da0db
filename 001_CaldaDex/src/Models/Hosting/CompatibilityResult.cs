namespace CaldaDex.Models.Hosting;

/// <summary>
/// How well an offer suits the selected template: incompatible, compatible, or compatible and
/// recommended, with a short reason for the card's tooltip.
/// </summary>
public class CompatibilityResult
{
    public bool IsCompatible { get; init; }
    public bool IsRecommended { get; init; }
    public string Reason { get; init; } = string.Empty;
}
