namespace CaldaDex.ViewModels;

/// <summary>
/// Filter options for service categories.
/// </summary>
public enum ServiceCategory
{
    /// <summary>
    /// Means no filter, so every service category matches.
    /// </summary>
    All,
    AI,
    Data,
    Blockchain,
    Storage,
    Security,
    Communication
}
