/*
 * Gives library tests a throwaway folder tree and a way to build the library service over it.
 * CreateService points an in-memory local models setting at {Root}/Library/Models and wraps that
 * provider in a service with no deployment providers. CreateModelFolder lays out model folders
 * under Root, and Dispose deletes the whole tree, so every service built from a host must be done
 * with before the host is disposed.
 */
using CaldaDex.Models.Configuration;
using CaldaDex.Services;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Library;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace CaldaDex.Tests.Services.Library;

/// <summary>
/// A library on a temporary folder: {root}/Library/Models is the local models folder.
/// </summary>
public sealed class LibraryTestHost : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("caldadex-library-").FullName;

    public string ModelsDirectory => Path.Combine(Root, "Library", "Models");

    /// <summary>
    /// A fresh service over the same folders, as after a restart.
    /// </summary>
    public BrileVoLibraryService CreateService()
    {
        var settings = new InMemoryAppSettingsService();
        settings.Settings.ProviderSettings.Add(new LocalModelsProviderAppSettings { ModelsDirectoryPath = ModelsDirectory });
        // CreateDirectory leaves an existing folder as it is, so a second CreateService over the
        // same host sees the model folders already there.
        Directory.CreateDirectory(ModelsDirectory);

        var localProvider = new LocalModelFileProvider(
            NullLogger<LocalModelFileProvider>.Instance,
            DefaultsProxy.Create<ISecureStorage>(),
            new MasterPasswordService(NullLogger<MasterPasswordService>.Instance),
            settings,
            new Lazy<IEnumerable<IModelFileProvider>>(() => Array.Empty<IModelFileProvider>()));

        return new BrileVoLibraryService(localProvider, Array.Empty<IModelDeploymentProvider>(), DefaultsProxy.Create<IHostingService>());
    }

    /// <summary>
    /// A folder holding one weights file.
    /// </summary>
    public string CreateModelFolder(params string[] parts)
    {
        // Parts are relative to Root, not to ModelsDirectory: ("Library", "Models", "a") gives
        // {Root}/Library/Models/a.
        var folder = Path.Combine(new[] { Root }.Concat(parts).ToArray());
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "model.onnx"), new byte[64]);
        return folder;
    }

    public void Dispose()
    {
        Directory.Delete(Root, recursive: true);
    }
}
