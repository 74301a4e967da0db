namespace CaldaDex.Models.Templates;

/// <summary>
/// Stands for an instance whose image matches no catalogue template.
/// </summary>
public sealed class UnknownBrileVoTemplate : BrileVoTemplate
{
    public static UnknownBrileVoTemplate Instance { get; } = new();

    private UnknownBrileVoTemplate()
    {
        Id = "unknown";
        Name = "Unknown";
        Description = "Unknown template";
    }
}
