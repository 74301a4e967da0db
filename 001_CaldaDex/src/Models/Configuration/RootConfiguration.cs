using System.Text.Json.Serialization;

namespace CaldaDex.Models.Configuration;

/// <summary>
/// A server's whole appsettings.json. Only the BrileVoProxy section is modelled; every other
/// section (Kestrel, Logging, ...) is kept in ExtensionData and written back unchanged.
/// </summary>
public class RootConfiguration
{
    public BrileVoConfiguration? BrileVoProxy { get; set; }

    [JsonExtensionData]
    public Dictionary<string, object>? ExtensionData { get; set; }
}
