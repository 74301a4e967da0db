namespace CaldaDex.Services.DeepLink;

/// <summary>
/// Service for registering/unregistering the BRILEVO:// protocol handler.
/// </summary>
public interface IProtocolRegistrationService
{
    /// <summary>
    /// Gets the platform name for UI display (e.g., "Windows Registry", "Linux .desktop file").
    /// </summary>
    string PlatformName { get; }

    /// <summary>
    /// Checks if the protocol is currently registered.
    /// </summary>
    Task<bool> IsProtocolRegisteredAsync();

    /// <summary>
    /// Registers the BRILEVO:// protocol handler for the current platform.
    /// </summary>
    Task<bool> RegisterProtocolAsync();

    /// <summary>
    /// Unregisters the BRILEVO:// protocol handler for the current platform.
    /// </summary>
    Task<bool> UnregisterProtocolAsync();
}
