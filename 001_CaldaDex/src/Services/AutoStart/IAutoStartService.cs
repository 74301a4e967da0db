namespace CaldaDex.Services.AutoStart;

/// <summary>
/// Service for managing auto-start functionality
/// </summary>
public interface IAutoStartService
{
    /// <summary>
    /// Check if auto-start is currently enabled
    /// </summary>
    Task<bool> IsAutoStartEnabledAsync();

    /// <summary>
    /// Enable auto-start (run on system boot)
    /// </summary>
    Task EnableAutoStartAsync();

    /// <summary>
    /// Disable auto-start
    /// </summary>
    Task DisableAutoStartAsync();
}
