using System;
using System.IO;
using CaldaDex.Models.App;

namespace CaldaDex.Models.Configuration;

/// <summary>
/// Local model library settings
/// </summary>
public class LocalModelsProviderAppSettings : IProviderAppSettings
{
    /// <summary>
    /// Key these settings are stored and deleted under.
    /// </summary>
    public string ProviderType => "LocalModels";

    /// <summary>
    /// Folder holding the local model library; defaults to the same folder LocalModelFileProvider
    /// uses when no settings exist
    /// </summary>
    public string ModelsDirectoryPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaldaDex", "Library", "Models");

    /// <summary>
    /// Whether the bundled default models have been installed into the library
    /// </summary>
    public bool DefaultModelsInstalled { get; set; } = false;
}
