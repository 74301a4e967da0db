using CaldaDex.Models.Agent;

namespace CaldaDex.Services.Agent;

/// <summary>
/// Stores and retrieves user-specific facts that the agent should remember
/// across sessions — creator niche, platform, tone preferences, etc.
/// </summary>
public interface IUserMemoryService
{
    /// <summary>
    /// Loads the memory store from disk into memory. Call once at startup.
    /// </summary>
    Task LoadAsync();

    /// <summary>
    /// Returns all saved memory entries, ordered by most recently updated.
    /// </summary>
    Task<IReadOnlyList<UserMemoryEntry>> GetAllAsync();

    /// <summary>
    /// Saves or updates a fact. If the key already exists it is overwritten.
    /// </summary>
    Task SaveAsync(string key, string value);

    /// <summary>
    /// Removes a fact by key.
    /// </summary>
    Task DeleteAsync(string key);

    /// <summary>
    /// Builds the prompt section injected into the system prompt.
    /// Returns an empty string if no memories have been saved yet.
    /// </summary>
    string BuildPromptSection();
}
