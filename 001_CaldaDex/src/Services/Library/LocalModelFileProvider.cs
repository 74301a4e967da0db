/*
 * Serves model files kept in a folder on the local disk, and installs a set of default models
 * bundled as embedded resources in the assembly. The folder path comes from provider settings held
 * by the app settings service. Reading that path also moves an older path layout to a new location
 * under the application data folder, copying any files across. EnsureDefaultModelsAsync checks an
 * installed flag in those settings, prepares the folder, finds the bundled model names from
 * resource names, and writes each model's resources into its own subfolder before setting the
 * flag. TransferFromAsync copies a model into the folder, choosing how to do it by the source's
 * provider id.
 */
using CaldaDex.Models.App;
using CaldaDex.Models.Configuration;
using CaldaDex.Models.Library;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Reflection;

namespace CaldaDex.Services.Library;

/// <summary>
/// Local file system model library that serves locally installed model files.
/// </summary>
public class LocalModelFileProvider: IModelFileProvider, IDefaultModelProvider
{
    private readonly ILogger<LocalModelFileProvider> _logger;
    private readonly ISecureStorage _secureStorage;
    private readonly IMasterPasswordService _masterPasswordService;
    /// <summary>
    /// Read for the LocalModelsProviderAppSettings section, which holds both the models directory
    /// path and the default-models-installed flag.
    /// </summary>
    private readonly IAppSettingsService _appSettingsService;
    
    // Lazy service resolution to avoid circular dependencies
    private readonly Lazy<IEnumerable<IModelFileProvider>> _allProviders;

    /// <summary>
    /// The same string that GetProviderById treats as this instance and that TransferFromAsync
    /// routes to a plain file or directory copy.
    /// </summary>
    public string ProviderId => "Local";
    public string ProviderDisplayName => "Local Models";
    public string ProviderDescription => "Models stored on your local filesystem. Import model files or use pre-installed demo models.";
    public bool RequiresAuthentication => false;

    /// <summary>
    /// Every dependency is null-checked here. The provider collection is only wrapped and is not
    /// enumerated, so resolving it is put off until GetProviderById first reads its Value.
    /// </summary>
    public LocalModelFileProvider(
        ILogger<LocalModelFileProvider> logger,
        ISecureStorage secureStorage,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        Lazy<IEnumerable<IModelFileProvider>> allProviders)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _masterPasswordService = masterPasswordService ?? throw new ArgumentNullException(nameof(masterPasswordService));
        _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
        _allProviders = allProviders ?? throw new ArgumentNullException(nameof(allProviders));
    }

    /// <summary>
    /// Returns this instance for a null, empty or "Local" id without touching the lazy collection.
    /// Otherwise it returns the first registered provider whose id matches exactly
    /// (case-sensitive), or null when none does.
    /// </summary>
    private IModelFileProvider? GetProviderById(string? providerId)
    {
        if (string.IsNullOrEmpty(providerId) || providerId == ProviderId)
            return this;

        // The first access to Value resolves every registered provider; later calls reuse the same
        // enumerable.
        return _allProviders.Value.FirstOrDefault(p => p.ProviderId == providerId);
    }

    // SEARCH & DETAIL METHODS

    public Task<ModelSearchResult> SearchModelsAsync(ModelSearchParameters parameters, CancellationToken cancellationToken = default)
    {
        // Searching is not backed by the folder contents: every call returns a new
        // LocalSearchResult, whatever the parameters are.
        return Task.FromResult<ModelSearchResult>(new LocalSearchResult());
    }

    public Task<ModelDetail?> GetModelDetailAsync(string modelId, CancellationToken cancellationToken = default)
    {
        // Every model id yields null, so callers must handle a missing detail for local models.
        return Task.FromResult<ModelDetail?>(null);
    }

    // LOCAL MODEL MANAGEMENT METHODS

    /// <summary>
    /// Ensure the models directory is ready and accessible
    /// </summary>
    public async Task EnsureReadyAsync()
    {
        // Called outside the try block because it handles its own failures, falling back to the
        // default path, which it creates on disk.
        var modelsDirectory = await GetModelDirectoryPathAsync();
        
        try
        {
            // Create directory if it doesn't exist
            if (!Directory.Exists(modelsDirectory))
            {
                _logger.LogInformation("Creating models directory: {Directory}", modelsDirectory);
                // The README is written only when the directory is created here, so a folder that
                // already exists never gets one added.
                Directory.CreateDirectory(modelsDirectory);
                
                // Create a README file to explain the directory structure
                var readmeFile = Path.Combine(modelsDirectory, "README.txt");
                var readmeContent = """
                    BrileVo Local Models Directory
                    ================================
                    
                    This directory is used to store your ML model files for deployment.
                    
                    Supported file formats:
                    - .onnx (ONNX models)
                    - .pt, .pth (PyTorch models)
                    - .safetensors (SafeTensors format)
                    - .bin (Generic binary models)
                    - .h5 (Keras HDF5 format)
                    - .pb (TensorFlow protobuf)
                    - .tflite (TensorFlow Lite)
                    - .pkl (Pickle serialized)
                    - .joblib (Joblib serialized)
                    
                    You can organize models in subdirectories - the application will scan recursively.
                    
                    To deploy a model:
                    1. Copy your model files to this directory
                    2. Use the ML Models page in the application to refresh the list
                    3. Select a model and choose "Deploy" to upload it to a cloud instance
                    """;
                
                await File.WriteAllTextAsync(readmeFile, readmeContent);
                _logger.LogDebug("Created README file in models directory");
            }
            
            // Verify write access by creating and deleting a temp file
            var testFile = Path.Combine(modelsDirectory, ".test_write");
            // Writing and then deleting a small file proves the process can write into the folder.
            // Any IO or permission error is turned into the InvalidOperationException below.
            await File.WriteAllTextAsync(testFile, "test");
            File.Delete(testFile);
            
            _logger.LogDebug("Models directory is accessible: {Directory}", modelsDirectory);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to ensure models directory exists: {Directory}", modelsDirectory);
            // Wraps every failure, including README and probe-file errors, so callers see one
            // exception type carrying the path.
            throw new InvalidOperationException($"Cannot access models directory: {modelsDirectory}", ex);
        }
    }
    
    /// <summary>
    /// Get the configured models directory path (synchronous version)
    /// </summary>
    public string GetModelBasePath()
    {
        try
        {
            // Use the async method synchronously 
            var pathTask = GetModelDirectoryPathAsync();
            // The settings task only finishes synchronously when no migration has to copy files.
            // When a copy is running on the thread pool, the default path is returned instead,
            // which is also the path the migration is moving to.
            if (pathTask.IsCompleted)
            {
                return pathTask.Result;
            }
            else
            {
                _logger.LogDebug("Settings not immediately available, using default models directory path");
                // Calling GetDefaultModelsDirectoryPath also creates that folder as a side effect.
                return GetDefaultModelsDirectoryPath();
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load provider settings, using default models directory path");
            return GetDefaultModelsDirectoryPath();
        }
    }
    
    /// <summary>
    /// Get the configured models directory path
    /// </summary>
    private async Task<string> GetModelDirectoryPathAsync()
    {
        try
        {
            // AppSettings is loaded automatically when the application starts
            var appSettings = _appSettingsService.Settings;
            // A null settings object or a missing provider section both lead to the default path
            // below.
            var settings = appSettings?.GetProviderSettings<LocalModelsProviderAppSettings>();
            
            if (settings != null && appSettings != null)
            {
                // Check if this is the old path format and migrate if needed
                var needsMigration = await CheckAndMigratePathAsync(settings, appSettings);
                if (needsMigration)
                {
                    _logger.LogInformation("Migrated models directory path from old format to: {NewPath}", settings.ModelsDirectoryPath);
                }
                
                return settings.ModelsDirectoryPath;
            }
            
            // Reached when settings are not loaded yet or hold no local-provider section.
            return GetDefaultModelsDirectoryPath();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load provider settings, using default models directory path");
            return GetDefaultModelsDirectoryPath();
        }
    }
    
    /// <summary>
    /// Ensure default models are available by extracting them from embedded resources if needed
    /// </summary>
    public async Task EnsureDefaultModelsAsync()
    {
        try
        {
            // The flag is read synchronously. When it is set, nothing is checked on disk, so
            // deleted model files are not restored.
            if (AreDefaultModelsInstalled())
            {
                _logger.LogDebug("Default models already installed, skipping extraction");
                return;
            }

            _logger.LogInformation("Extracting default models from embedded resources...");
            
            // Creates the models folder and checks it is writable before any extraction, throwing
            // InvalidOperationException if it is not.
            await EnsureReadyAsync();
            
            var modelsDirectory = await GetModelDirectoryPathAsync();
            var modelNames = DiscoverEmbeddedModels();

            foreach (var modelName in modelNames)
            {
                // Models are extracted one after another. A model with no matching resources is
                // skipped silently, but one whose files all fail to extract throws, which leaves
                // the flag unset so the next call retries the whole set.
                await ExtractModelFromResourcesAsync(modelName, modelsDirectory);
            }

            // Set even when discovery found no models, in which case the log reports a count of 0.
            await SetDefaultModelsInstalledAsync(true);
            
            _logger.LogInformation("Successfully extracted {Count} default models", modelNames.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract default models");
            throw;
        }
    }

    /// <summary>
    /// Check if default models are already installed (synchronous version)
    /// </summary>
    public bool AreDefaultModelsInstalled()
    {
        try
        {
            // GetDefaultModelsInstalledAsync contains no await and catches its own exceptions, so
            // its task is complete on return and Result does not block. The other branch is only a
            // guard.
            var installedTask = GetDefaultModelsInstalledAsync();
            if (installedTask.IsCompleted)
            {
                return installedTask.Result;
            }
            else
            {
                _logger.LogDebug("Settings not immediately available, assuming default models not installed");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to check default models installation status, assuming not installed");
            return false;
        }
    }

    /// <summary>
    /// Copies every embedded resource whose name starts with the model's prefix into a subfolder
    /// named after the model. It throws when matching resources exist but none could be written.
    /// </summary>
    private async Task ExtractModelFromResourcesAsync(string modelName, string modelsDirectory)
    {
        try
        {
            _logger.LogDebug("Extracting model: {ModelName}", modelName);
            
            var assembly = Assembly.GetExecutingAssembly();
            var allResourceNames = assembly.GetManifestResourceNames();
            
            _logger.LogDebug("All embedded resources ({Count}): {Resources}", 
                allResourceNames.Length, string.Join(", ", allResourceNames));
            
            // Find all embedded resources for this model (hyphens in the model name become underscores in resource names)
            var resourceModelName = modelName.Replace("-", "_");
            // For example, a model named "tiny-net" gives the prefix
            // "CaldaDex.Resources.DefaultModels.tiny_net", which is the form
            // DiscoverEmbeddedModels turned back into "tiny-net".
            var resourcePrefix = $"CaldaDex.Resources.DefaultModels.{resourceModelName}";
            _logger.LogDebug("Looking for resources with prefix: {Prefix} (converted from model name: {ModelName})", resourcePrefix, modelName);
            
            // The match ignores case, in line with the case-insensitive set that
            // DiscoverEmbeddedModels builds.
            var modelResources = allResourceNames
                .Where(name => name.StartsWith(resourcePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // This branch only logs diagnostics and returns without throwing, so the caller
            // carries on with the next model.
            if (modelResources.Count == 0)
            {
                _logger.LogWarning("No embedded resources found for model: {ModelName} with prefix: {Prefix}", modelName, resourcePrefix);
                
                // Also try to find with alternate casing/pattern
                var alternatePattern = $"CaldaDex.Resources.DefaultModels.{resourceModelName}.";
                var alternateResources = allResourceNames
                    .Where(name => name.StartsWith(alternatePattern, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                _logger.LogDebug("Tried alternate pattern {Pattern}, found {Count} resources: {Resources}", 
                    alternatePattern, alternateResources.Count, string.Join(", ", alternateResources));
                return;
            }
            
            _logger.LogDebug("Found {Count} embedded resources for model {ModelName}: {Resources}", 
                modelResources.Count, modelName, string.Join(", ", modelResources));

            // Create model subdirectory
            var modelDirectory = Path.Combine(modelsDirectory, modelName);
            // The subfolder uses the hyphenated model name, not the underscored resource form.
            Directory.CreateDirectory(modelDirectory);
            _logger.LogDebug("Created model directory: {Directory}", modelDirectory);

            var extractedCount = 0;
            foreach (var resourceName in modelResources)
            {
                try
                {
                    // Extract the relative path from the resource name (the part after the model prefix)
                    var relativePath = resourceName.Substring(resourcePrefix.Length + 1); // +1 for the dot
                    var filePath = Path.Combine(modelDirectory, relativePath);
                    
                    // Create subdirectory if needed
                    var fileDirectory = Path.GetDirectoryName(filePath);
                    // Path.Combine with a plain file name gives the model folder itself, so this
                    // call is usually a no-op. It matters only if the relative part carries a
                    // separator.
                    if (!string.IsNullOrEmpty(fileDirectory))
                    {
                        Directory.CreateDirectory(fileDirectory);
                    }
                    
                    using var resourceStream = assembly.GetManifestResourceStream(resourceName);
                    if (resourceStream != null)
                    {
                        // FileMode.Create overwrites a file left by an earlier, partly finished
                        // extraction.
                        using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                        await resourceStream.CopyToAsync(fileStream);
                        extractedCount++;
                        
                        _logger.LogTrace("Extracted: {ResourceName} -> {FilePath} ({Size} bytes)", 
                            resourceName, filePath, resourceStream.Length);
                    }
                    else
                    {
                        _logger.LogError("Could not load embedded resource: {ResourceName}", resourceName);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one resource is logged and the loop moves on, so a model counts
                    // as extracted if at least one of its files was written.
                    _logger.LogError(ex, "Failed to extract resource: {ResourceName}", resourceName);
                }
            }
            
            if (extractedCount > 0)
            {
                _logger.LogInformation("Successfully extracted model: {ModelName} ({ExtractedCount}/{TotalCount} files)", 
                    modelName, extractedCount, modelResources.Count);
            }
            else
            {
                _logger.LogError("Failed to extract any files for model: {ModelName}", modelName);
                // Rethrown by the outer catch after logging, which aborts EnsureDefaultModelsAsync
                // before the installed flag is set.
                throw new InvalidOperationException($"No files could be extracted for model: {modelName}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract model: {ModelName}", modelName);
            throw;
        }
    }

    /// <summary>
    /// Runs synchronously despite the async signature, so the caller can read Result straight away.
    /// </summary>
    private async Task<bool> GetDefaultModelsInstalledAsync()
    {
        try
        {
            var appSettings = _appSettingsService.Settings;
            var settings = appSettings?.GetProviderSettings<LocalModelsProviderAppSettings>();
            // Missing settings or a missing section both count as not installed.
            return settings?.DefaultModelsInstalled ?? false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load default models installation flag from settings");
        }

        return false;
    }

    /// <summary>
    /// Changes the flag on the in-memory provider settings section. Failures are rethrown, so
    /// EnsureDefaultModelsAsync also fails and logs its own error.
    /// </summary>
    private async Task SetDefaultModelsInstalledAsync(bool installed)
    {
        try
        {
            var appSettings = _appSettingsService.Settings;
            if (appSettings == null)
            {
                appSettings = new AppSettings();
            }

            // Gets the existing local-provider section or creates one, so the flag can be set even
            // on first run.
            var settings = await appSettings.GetOrCreateProviderSettingsAsync<LocalModelsProviderAppSettings>();
            settings.DefaultModelsInstalled = installed;
            
            _logger.LogDebug("Updated default models installation flag: {Installed}", installed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save default models installation flag");
            throw;
        }
    }

    /// <summary>
    /// Dynamically discover all embedded model directories from assembly resources
    /// </summary>
    private List<string> DiscoverEmbeddedModels()
    {
        // Builds the model names from resource names shaped
        // CaldaDex.Resources.DefaultModels.{name}.{file}, taking the segment between the prefix
        // and the next dot.
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            
            // Expected resource name pattern: CaldaDex.Resources.DefaultModels.{ModelName}.{relative_path}
            const string resourcePrefix = "CaldaDex.Resources.DefaultModels.";
            // Ignoring case merges names that differ only in casing, and the set gives one entry
            // per model no matter how many files it has.
            var modelNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            _logger.LogDebug("Discovering embedded models from {Count} resources", resourceNames.Length);
            
            foreach (var resourceName in resourceNames)
            {
                if (resourceName.StartsWith(resourcePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Extract the part after the prefix
                    var remainder = resourceName.Substring(resourcePrefix.Length);
                    
                    // Find the first dot which separates model name from file path
                    var firstDotIndex = remainder.IndexOf('.');
                    // Requiring an index above zero skips names with nothing after the prefix, no
                    // dot at all, or an empty name segment.
                    if (firstDotIndex > 0)
                    {
                        var modelNameWithUnderscores = remainder.Substring(0, firstDotIndex);
                        
                        // Convert resource-name-safe model name back to original format (underscores back to hyphens)
                        var modelName = modelNameWithUnderscores.Replace("_", "-");
                        
                        modelNames.Add(modelName);
                        _logger.LogTrace("Found embedded model: {ModelName} from resource {ResourceName}", modelName, resourceName);
                    }
                }
            }
            
            var discoveredModels = modelNames.ToList();
            _logger.LogInformation("Discovered {Count} embedded models: {Models}", discoveredModels.Count, string.Join(", ", discoveredModels));
            
            return discoveredModels;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to discover embedded models");
            // On any reflection failure nothing is extracted, and EnsureDefaultModelsAsync still
            // goes on to set the installed flag.
            return new List<string>();
        }
    }
    
    /// <summary>
    /// Check if the configured path is using the old pattern and migrate to the new location
    /// </summary>
    private async Task<bool> CheckAndMigratePathAsync(LocalModelsProviderAppSettings settings, AppSettings appSettings)
    {
        try
        {
            var currentPath = settings.ModelsDirectoryPath;
            // An empty or null stored path is returned unchanged to the caller, with no migration
            // attempted.
            if (string.IsNullOrEmpty(currentPath))
            {
                return false;
            }
            
            // Check if path matches old pattern: UserProfile/AppData/Roaming/CaldaDex/Models
            var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // A path counts as old when it equals AppData/CaldaDex/Models or just ends with
            // CaldaDex/Models using the platform separator. For example, D:\Data\CaldaDex\Models
            // matches on Windows. The new default ends in Library/Models, so a migrated path never
            // matches again.
            var oldPatternPath = Path.Combine(appDataDirectory, "CaldaDex", "Models");
            
            // Also check for other variations of the old path
            if (string.Equals(currentPath, oldPatternPath, StringComparison.OrdinalIgnoreCase) ||
                currentPath.EndsWith(Path.Combine("CaldaDex", "Models"), StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Detected old models directory path format: {OldPath}", currentPath);
                
                // Set new path
                var newPath = GetDefaultModelsDirectoryPath();
                
                // Migrate any existing files from old location
                if (Directory.Exists(currentPath))
                {
                    var hasFiles = Directory.GetFiles(currentPath, "*", SearchOption.AllDirectories).Any();
                    if (hasFiles)
                    {
                        _logger.LogInformation("Migrating existing model files from {OldPath} to {NewPath}", currentPath, newPath);
                        // Awaited before the path is switched. If the copy throws, the catch below
                        // returns false and the settings keep the old path.
                        await MigrateModelFilesAsync(currentPath, newPath);
                    }
                }
                
                // Update settings with new path
                settings.ModelsDirectoryPath = newPath;
                // Writes the updated section back into the AppSettings object. The change also
                // lands in the same settings instance that the caller then returns the path from.
                appSettings.SetProviderSettings<LocalModelsProviderAppSettings>(settings);
                
                _logger.LogInformation("Successfully migrated models directory path to: {NewPath}", newPath);
                return true;
            }
            
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to migrate models directory path");
            // Errors never reach GetModelDirectoryPathAsync. It returns whatever path the settings
            // hold at that point.
            return false;
        }
    }
    
    /// <summary>
    /// Migrate model files from old location to new location
    /// </summary>
    private Task MigrateModelFilesAsync(string oldPath, string newPath)
    {
        // The copy runs on a thread-pool thread. For that reason GetModelBasePath, which does not
        // wait, sees an unfinished task whenever files have to move.
        return Task.Run(() =>
        {
            try
            {
                // Ensure new directory exists
                Directory.CreateDirectory(newPath);
                
                _logger.LogDebug("Starting file migration from {OldPath} to {NewPath}", oldPath, newPath);
                
                // Get all files recursively from old location
                var filesToMigrate = Directory.GetFiles(oldPath, "*", SearchOption.AllDirectories);
                var migratedCount = 0;
                // The count covers every file found, including the ones skipped because the
                // destination already exists.
                var totalCount = filesToMigrate.Length;
                
                foreach (var sourceFile in filesToMigrate)
                {
                    try
                    {
                        // Calculate relative path from old root
                        var relativePath = Path.GetRelativePath(oldPath, sourceFile);
                        // Keeps the folder layout: OldRoot/a/model.onnx becomes
                        // NewRoot/a/model.onnx.
                        var destinationFile = Path.Combine(newPath, relativePath);
                        
                        // Ensure destination directory exists
                        var destinationDirectory = Path.GetDirectoryName(destinationFile);
                        if (!string.IsNullOrEmpty(destinationDirectory))
                        {
                            Directory.CreateDirectory(destinationDirectory);
                        }
                        
                        // Copy file (don't overwrite existing files in NEW location)
                        if (!File.Exists(destinationFile))
                        {
                            // Existing files in the new location are kept as they are. The source
                            // is copied, never moved, so the old folder stays whole.
                            File.Copy(sourceFile, destinationFile, overwrite: false);
                            migratedCount++;
                            _logger.LogTrace("Migrated: {SourceFile} -> {DestinationFile}", sourceFile, destinationFile);
                        }
                        else
                        {
                            _logger.LogDebug("Skipping existing file: {DestinationFile}", destinationFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A single file's failure is logged and left out of migratedCount, without
                        // stopping the others.
                        _logger.LogWarning(ex, "Failed to migrate file: {SourceFile}", sourceFile);
                    }
                }
                
                _logger.LogInformation("Migration completed: {MigratedCount}/{TotalCount} files migrated", migratedCount, totalCount);
                
                // When every file was skipped or failed, nothing beyond the completion summary is
                // logged.
                if (migratedCount > 0)
                {
                    // Note: We'll leave the old directory for safety - user can manually delete if desired
                    _logger.LogInformation("Migration successful. Old directory still exists at: {OldPath}", oldPath);
                    _logger.LogInformation("You may manually delete the old directory after verifying the migration was successful");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to migrate model files from {OldPath} to {NewPath}", oldPath, newPath);
                // Only errors outside the per-file loop, such as failing to create or list a
                // folder, reach here. They end the migration task with an exception.
                throw;
            }
        });
    }
    
    /// <summary>
    /// Get the new default path for models directory
    /// </summary>
    private static string GetDefaultModelsDirectoryPath()
    {
        // Resolves to ApplicationData/CaldaDex/Library/Models. The target of every fallback and of
        // migration is created on each call, so callers can assume it exists.
        var appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var modelsDirectory = Path.Combine(appDataDirectory, "CaldaDex", "Library", "Models");
        Directory.CreateDirectory(modelsDirectory);
        return modelsDirectory;
    }

    // CROSS-PROVIDER TRANSFER CAPABILITIES
    
    /// <summary>
    /// Transfer a model from another provider to local storage
    /// </summary>
    public async Task<bool> TransferFromAsync(MLModel source, string destinationLocator, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Source and destination are logged before dispatching, so a NotSupportedException can be
        // traced to its provider id.
        _logger.LogInformation("TransferFromAsync: source={SourceProvider}:{SourceLocator}, dest={DestLocator}", 
            source.ProviderId, source.ProviderModelLocator, destinationLocator);

        // The match is exact and case-sensitive on the source's provider id. Any id not listed
        // throws NotSupportedException straight to the caller, without returning false.
        return source.ProviderId switch
        {
            "Local" => await TransferFromLocalAsync(source, destinationLocator, progress, cancellationToken),
            "HuggingFace" => await TransferFromHuggingFaceAsync(source, destinationLocator, progress, cancellationToken),
            "Civitai" => await TransferFromCivitaiAsync(source, destinationLocator, progress, cancellationToken),
            "Instance" => await TransferFromInstanceAsync(source, destinationLocator, progress, cancellationToken),
            _ => throw new NotSupportedException($"Transfer from provider '{source.ProviderId}' is not supported")
        };
    }
    
    private async Task<bool> TransferFromLocalAsync(MLModel source, string destinationLocator, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        try
        {
            var sourcePath = source.FolderPath;
            // The destination locator is a path relative to the models folder, so "tiny-net"
            // becomes {models}/tiny-net.
            var destPath = Path.Combine(await GetModelDirectoryPathAsync(), destinationLocator);
            
            if (Directory.Exists(sourcePath))
            {
                // A source folder is copied recursively with byte-based progress. A single file is
                // copied to destPath itself, which is treated as the file's full target name.
                await CopyDirectoryAsync(sourcePath, destPath, progress, cancellationToken);
            }
            else if (File.Exists(sourcePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                // Overwrites any file already at the destination and reports 100, matching the
                // percent scale that CopyDirectoryAsync uses.
                File.Copy(sourcePath, destPath, overwrite: true);
                progress?.Report(100);
            }
            else
            {
                _logger.LogError("Source path does not exist: {SourcePath}", sourcePath);
                return false;
            }
            
            return true;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation thrown from CopyDirectoryAsync, ends up here
            // as false instead of an exception. Files copied before the failure stay in place.
            _logger.LogError(ex, "Failed to transfer from local source");
            return false;
        }
    }
    
    private async Task<bool> TransferFromHuggingFaceAsync(MLModel source, string destinationLocator, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        _logger.LogWarning("TransferFromHuggingFace not yet implemented");
        throw new NotImplementedException("HuggingFace transfer not yet implemented");
    }
    
    private async Task<bool> TransferFromCivitaiAsync(MLModel source, string destinationLocator, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        _logger.LogWarning("TransferFromCivitai not yet implemented");
        throw new NotImplementedException("Civitai transfer not yet implemented");
    }
    
    private async Task<bool> TransferFromInstanceAsync(MLModel source, string destinationLocator, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        _logger.LogWarning("TransferFromInstance not yet implemented");
        throw new NotImplementedException("Instance transfer not yet implemented");
    }
    
    private async Task CopyDirectoryAsync(string sourceDir, string destDir, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Copies every file under sourceDir to the same relative path under destDir, overwriting
        // existing files, and reports progress as a percentage of total bytes.
        var dir = new DirectoryInfo(sourceDir);
        // Files under any "brilevo_files" folder are left out, at any depth and with either
        // separator style.
        var allFiles = dir.GetFiles("*", SearchOption.AllDirectories)
            .Where(f => 
                // Exclude files in brilevo_files directory
                !f.FullName.Contains(Path.DirectorySeparatorChar + "brilevo_files" + Path.DirectorySeparatorChar) &&
                !f.FullName.Contains(Path.AltDirectorySeparatorChar + "brilevo_files" + Path.AltDirectorySeparatorChar) &&
                // Also exclude if the path ends with the directory (edge case)
                !f.FullName.EndsWith(Path.DirectorySeparatorChar + "brilevo_files") &&
                !f.FullName.EndsWith(Path.AltDirectorySeparatorChar + "brilevo_files"))
            .ToArray();
        
        // The total is summed from file lengths before copying starts. For files of 100 and 200
        // bytes, progress reports about 33.3 and then 100.
        var totalSize = allFiles.Sum(f => f.Length);
        var copiedSize = 0L;
        
        // Ensure destination directory exists
        Directory.CreateDirectory(destDir);
        
        foreach (var file in allFiles)
        {
            // Cancellation is checked before each file and passed into the copy itself, so it can
            // stop partway through a file.
            cancellationToken.ThrowIfCancellationRequested();
            
            // Calculate relative path and destination
            var relativePath = Path.GetRelativePath(sourceDir, file.FullName);
            var destFile = Path.Combine(destDir, relativePath);
            var destFileDir = Path.GetDirectoryName(destFile);
            
            // Ensure destination subdirectory exists
            if (!string.IsNullOrEmpty(destFileDir))
            {
                Directory.CreateDirectory(destFileDir);
            }
            
            // Copy file with progress tracking
            await using var sourceStream = file.OpenRead();
            // FileMode.Create truncates any existing file, so re-running a transfer replaces
            // earlier copies. Both streams are disposed at the end of each loop pass.
            await using var destStream = new FileStream(destFile, FileMode.Create, FileAccess.Write);
            
            await sourceStream.CopyToAsync(destStream, cancellationToken);
            
            copiedSize += file.Length;
            // When every file is empty the total is 0, and each file reports 100 instead of
            // dividing by zero. An empty source reports nothing at all.
            progress?.Report(totalSize > 0 ? copiedSize * 100d / totalSize : 100);
        }
    }
}
