namespace CaldaDex.Services.Library;

/// <summary>
/// Provides built-in default ML models that ship with the application.
/// </summary>
public interface IDefaultModelProvider
{
    /// <summary>
    /// Ensures default models are copied to user storage and loaded into the library.
    /// Called once on app startup. No-op if models are already present.
    /// </summary>
    Task EnsureDefaultModelsAsync();

    /// <summary>
    /// Returns true if default models have already been initialized.
    /// </summary>
    bool AreDefaultModelsInstalled();
}
