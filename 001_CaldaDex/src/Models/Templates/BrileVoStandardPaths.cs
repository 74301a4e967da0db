/*
 * Groups filesystem locations as settable string properties, each preset to an absolute default
 * path.
 */
namespace CaldaDex.Models.Templates;

/// <summary>
/// Standard Charge API paths with global defaults
/// </summary>
public class BrileVoStandardPaths
{
    public string AppSettings { get; set; } = "/app/config/appsettings.json";
    /// <summary>
    /// Directory defaults end in a slash, while the two file defaults, AppSettings and
    /// DeploymentRegistry, do not.
    /// </summary>
    public string Certificates { get; set; } = "/certs/";
    public string StellarData { get; set; } = "/var/lib/stellar/";
    public string Logs { get; set; } = "/logs/";
    public string RedisData { get; set; } = "/data/redis/";
    public string Models { get; set; } = "/model-store/";
    public string Config { get; set; } = "/config/";
    public string DeploymentRegistry { get; set; } = "/app/deployment-registry.json";
}
