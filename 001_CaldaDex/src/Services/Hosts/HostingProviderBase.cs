using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using CaldaDex.Models.Hosting;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services.Storage;
using CaldaDex.Models.App;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Hosts;

/// <summary>
/// Base class for hosting provider implementations containing common logic
/// </summary>
public abstract class HostingProviderBase(
    ISecureStorage secureStorage,
    IMasterPasswordService masterPasswordService,
    IAppSettingsService appSettingsService,
    ILogger<HostingProviderBase>? logger)
    : IHostingProvider, IProviderSettings
{
    /// <summary>
    /// Secure storage service for encrypted settings
    /// </summary>
    protected readonly ISecureStorage _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
    
    /// <summary>
    /// Master password service for authentication
    /// </summary>
    protected readonly IMasterPasswordService _masterPasswordService = masterPasswordService ?? throw new ArgumentNullException(nameof(masterPasswordService));
    
    /// <summary>
    /// App settings service for configuration
    /// </summary>
    protected readonly IAppSettingsService _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
    
    /// <summary>
    /// Logger for provider operations
    /// </summary>
    protected readonly ILogger<HostingProviderBase>? _logger = logger;

    /// <summary>
    /// The unique identifier for this provider type
    /// </summary>
    public abstract string ProviderType { get; }

    /// <summary>
    /// Searches for available hosting offers
    /// </summary>
    public abstract Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria);

    /// <summary>
    /// Creates a hosting instance from an offer and template
    /// </summary>
    public abstract StatusTask<Instance> CreateInstanceAsync(Offer offer, BrileVoTemplate template, string? machineAccountPublicKey = null);

    /// <summary>
    /// Lists the hosting instances of this provider
    /// </summary>
    public abstract Task<List<Instance>> ListInstancesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves a hosting instance by ID
    /// </summary>
    public abstract Task<Instance> GetInstanceAsync(string instanceId);

    /// <summary>
    /// Starts a stopped hosting instance
    /// </summary>
    public abstract StatusTask<Instance> StartInstanceAsync(Instance instance, string signingKey, string? machineAccountPublicKey = null);

    /// <summary>
    /// Stops a hosting instance
    /// </summary>
    public abstract StatusTask<bool> StopInstanceAsync(Instance instance);

    /// <summary>
    /// Destroys a hosting instance
    /// </summary>
    public abstract StatusTask<bool> DestroyInstanceAsync(Instance instance);

    /// <summary>
    /// File service implementation for this provider
    /// </summary>
    public abstract IHostFileService FileService { get; }

    /// <summary>
    /// Display name for UI selection (e.g., "Primary Provider", "Testing Provider")
    /// </summary>
    public abstract string ProviderDisplayName { get; }

    /// <summary>
    /// Brief description of the provider for tooltips/help text
    /// </summary>
    public abstract string ProviderDescription { get; }

    /// <summary>
    /// Gets the required credential fields for this provider.
    /// </summary>
    /// <returns>List of required credential fields with metadata for UI rendering.</returns>
    public abstract List<CredentialField> GetRequiredCredentials();

    /// <summary>
    /// Validates that all required settings are configured for this provider.
    /// </summary>
    /// <param name="settings">Provider settings instance containing key-value pairs for credentials.</param>
    public abstract Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings);

    /// <summary>
    /// Stores credentials securely for this provider.
    /// </summary>
    /// <param name="settings">Provider settings instance to store.</param>
    public abstract Task StoreSettingsAsync(IProviderAppSettings settings);

    /// <summary>
    /// Loads current credential status for UI display.
    /// </summary>
    public abstract Task<Dictionary<string, string>> LoadCredentialStatusAsync();

    /// <summary>
    /// Clears all stored credentials for this provider.
    /// </summary>
    public abstract Task ClearSettingsAsync();

    /// <summary>
    /// Gets provider settings from in-memory AppSettings
    /// </summary>
    public Task<T?> GetSettingsAsync<T>() where T : class, IProviderAppSettings, new()
    {
        try
        {
            var settings = _appSettingsService.Settings?.GetProviderSettings<T>();
            return Task.FromResult(settings);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to retrieve provider settings");
            return Task.FromResult<T?>(null);
        }
    }
}
