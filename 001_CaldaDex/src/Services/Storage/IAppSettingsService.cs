using CaldaDex.Models.App;

namespace CaldaDex.Services.Storage;

/// <summary>
/// Service for application settings persistence
/// </summary>
public interface IAppSettingsService
{
    /// <summary>
    /// Current settings instance
    /// </summary>
    AppSettings Settings { get; }

    /// <summary>
    /// Load settings from secure storage
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Reload settings from storage, discarding in-memory changes
    /// </summary>
    Task ReloadAsync();

    /// <summary>
    /// Clear all in-memory settings and restore defaults
    /// </summary>
    void Clear();

    /// <summary>
    /// Check if settings have been loaded
    /// </summary>
    bool IsLoaded { get; }
}
