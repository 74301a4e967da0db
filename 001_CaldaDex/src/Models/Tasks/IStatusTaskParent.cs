namespace CaldaDex.Models.Tasks;

/// <summary>
/// Marker interface for parent tasks. Implementers must expose an Instance property.
/// This is independent of any specific parent history service, making it reusable
/// by icons and health systems generically.
/// </summary>
public interface IStatusTaskParent
{
    /// <summary>
    /// Generic consumers reach the shared task object through this, whatever concrete type
    /// implements the interface.
    /// </summary>
    StatusTaskBase Instance { get; }
}
