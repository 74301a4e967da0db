namespace CaldaDex.Services;

/// <summary>
/// Service for handling application startup tasks and initialization
/// </summary>
public interface IStartupService
{
    /// <summary>
    /// Initialize application - auto-load master password with default value
    /// </summary>
    /// <returns>Task that returns true if initialization succeeds</returns>
    Task<bool> InitializeApplicationAsync();
}
