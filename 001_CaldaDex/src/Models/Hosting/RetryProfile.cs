namespace CaldaDex.Models.Hosting;

/// <summary>
/// Retry behaviour used for hosting provider calls
/// </summary>
public enum RetryProfile
{
    /// <summary>
    /// Implicit values start at zero, so Provisioning is the default profile.
    /// </summary>
    Provisioning,
    Quick
}
