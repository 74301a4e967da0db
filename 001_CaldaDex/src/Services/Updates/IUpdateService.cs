using System.Threading.Tasks;

namespace CaldaDex.Services.Updates;

/// <summary>
/// Service for checking and applying application updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Checks for updates from the update repository.
    /// Does nothing if an update is found, or the user has declined to update.
    /// </summary>
    Task CheckForUpdatesAsync();
}
