using CaldaDex.Models.App;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Storage;

/// <summary>
/// Application settings service that provides lazy loading from encrypted storage.
/// Acts as an in-memory cache loaded once.
/// </summary>
public class AppSettingsService : IAppSettingsService
{
  private readonly ISecureStorage _secureStorage;
  private readonly IMasterPasswordService _masterPasswordService;
  private readonly ILogger<AppSettingsService> _logger;
  private AppSettings? _settings;
  private readonly SemaphoreSlim _loadLock = new(1, 1);

  public AppSettingsService(ISecureStorage secureStorage, IMasterPasswordService masterPasswordService, ILogger<AppSettingsService> logger)
  {
    _secureStorage = secureStorage;
    _masterPasswordService = masterPasswordService;
    _logger = logger;
  }

  /// <summary>
  /// Gets the current settings instance (may be null if not loaded).
  /// </summary>
  public AppSettings? Settings => _settings;

  /// <summary>
  /// Gets a value indicating whether settings have been loaded from storage.
  /// </summary>
  public bool IsLoaded => _settings != null;

  public async Task LoadAsync()
  {
    // Serialises loads so that concurrent callers read storage only once. Later callers see the
    // cached settings and return.
    await _loadLock.WaitAsync();
    try
    {
      // A second LoadAsync never refreshes the cache. ReloadAsync is the way to pick up changes
      // from storage.
      if (_settings != null)
      {
        _logger.LogDebug("AppSettings already loaded, skipping");
        return;
      }

      _logger.LogInformation("Loading AppSettings from secure storage");
      _settings = await AppSettings.LoadAsync(_secureStorage, _masterPasswordService);
      _logger.LogInformation("AppSettings loaded successfully with {Count} provider settings", _settings?.ProviderSettings.Count ?? 0);
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to load AppSettings");
      // Rethrowing leaves _settings null, so IsLoaded stays false and a later LoadAsync tries
      // again.
      throw; // Re-throw to let caller handle it
    }
    finally
    {
      _loadLock.Release();
    }
  }

  public async Task ReloadAsync()
  {
    await _loadLock.WaitAsync();
    try
    {
      _logger.LogInformation("Reloading AppSettings from secure storage");
      // The cached instance is replaced only if loading succeeds. On failure the previous settings
      // stay in place.
      _settings = await AppSettings.LoadAsync(_secureStorage, _masterPasswordService);
      _logger.LogInformation("AppSettings reloaded successfully");
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Failed to reload AppSettings");
      throw;
    }
    finally
    {
      _loadLock.Release();
    }
  }

  public void Clear()
  {
    _logger.LogInformation("Clearing cached AppSettings");
    // The lock is not taken here, so a load running at the same time can set the settings again
    // right after this clears them.
    _settings = null;
  }
}
