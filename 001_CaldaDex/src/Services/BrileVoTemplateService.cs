/*
 * Loads a catalog of templates from a configured local JSON file, a remote URL, or an embedded
 * resource, and keeps the result in per-instance cache fields. GetTemplatesAsync is the one
 * loader; the lookup methods by constraint, image and id all call it and then filter its list.
 * Each load runs in order: drop the cache if the source setting changed, return the cache if not
 * expired, try the local file, try the remote catalog, then fall back to the embedded resource.
 * Remote and embedded results pass through IsValidTemplate, and all three sources share the same
 * JSON options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CaldaDex.Models.Account;
using CaldaDex.Models.Templates;
using CaldaDex.Models.Library;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.Models.App;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services;

/// <summary>
/// Service for managing BrileVo templates from remote catalog
/// </summary>
public class BrileVoTemplateService : IBrileVoTemplateService
{
    /// <summary>
    /// Lifetime of a remote or embedded cache entry; local-file loads use their own five-minute
    /// expiry.
    /// </summary>
    private const int CacheMinutes = 60;
    /// <summary>
    /// Read once when the type is initialized, so changing the environment variable afterwards has
    /// no effect on a running process.
    /// </summary>
    private static readonly string TemplatesUrl = Environment.GetEnvironmentVariable("CALDADEX_TEMPLATES_URL") ?? "https://catalog.example/servers/templates.json";

    private readonly ILogger<BrileVoTemplateService> _logger;
    private readonly IStatusService? _statusService;
    private readonly IAppSettingsService? _appSettingsService;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null means nothing is cached; otherwise it is paired with _cacheExpiry, and both are reset
    /// together.
    /// </summary>
    private List<BrileVoTemplate>? _cachedTemplates;
    private DateTime? _cacheExpiry;
    /// <summary>
    /// These two record which source filled the cache, so GetTemplatesAsync can detect a switch
    /// between local and remote, or a new local path, and drop stale data.
    /// </summary>
    private bool _cachedFromLocalSource;
    private string _cachedLocalSourcePath = string.Empty;

    /// <summary>
    /// Status and settings services are optional; without a settings service the local file source
    /// is never used and status updates are skipped.
    /// </summary>
    public BrileVoTemplateService(
        ILogger<BrileVoTemplateService> logger,
        HttpClient httpClient,
        IStatusService? statusService = null,
        IAppSettingsService? appSettingsService = null)
    {
        _logger = logger;
        _httpClient = httpClient;
        _statusService = statusService;
        _appSettingsService = appSettingsService;
    }

    /// <summary>
    /// Gets all templates that are compatible with the specified constraint
    /// </summary>
    /// <param name="constraint">The constraint to check compatibility against</param>
    /// <returns>List of compatible templates</returns>
    public async Task<List<BrileVoTemplate>> GetCompatibleTemplatesAsync(IBrileVoTemplateConstraint constraint)
    {
        _logger.LogDebug("Retrieving templates compatible with constraint: {ConstraintName}", 
            constraint.ConstraintDisplayName);

        var allTemplates = await GetTemplatesAsync();
        // Compatibility is decided entirely by the constraint; an empty result is returned as an
        // empty list, not null.
        var compatibleTemplates = allTemplates.Where(t => constraint.IsCompatibleWith(t)).ToList();

        _logger.LogDebug("Found {Count} compatible templates", compatibleTemplates.Count);
        return compatibleTemplates;
    }

    /// <summary>
    /// Tries an exact, trimmed, case-insensitive image match first, then compares both sides with
    /// the version suffix stripped. Example: a request for "ghcr.io/org/image:chat-testnet-v2"
    /// misses a template "ghcr.io/org/image:chat-testnet-v1", but both strip to
    /// "ghcr.io/org/image:chat-testnet", so that template is returned. The first match in catalog
    /// order wins.
    /// </summary>
    public async Task<BrileVoTemplate?> GetTemplateByImageIdAsync(string imageId)
    {
        var templates = await GetTemplatesAsync();
        var template = templates.FirstOrDefault(t => string.Equals(t.DockerImage.Trim(), imageId.Trim(), StringComparison.OrdinalIgnoreCase));
        if (template != null) return template;

        string baseImageId = StripVersionSuffix(imageId.Trim());
        return templates.FirstOrDefault(t => string.Equals(StripVersionSuffix(t.DockerImage.Trim()), baseImageId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets all available templates from blob (with fallback to embedded defaults)
    /// </summary>
    /// <returns>List of all valid templates</returns>
    public async Task<List<BrileVoTemplate>> GetTemplatesAsync()
    {
        _logger.LogDebug("Retrieving all BrileVo templates");

        var settings = _appSettingsService?.Settings;
        // Local mode needs both the flag and a non-empty path; the null-forgiving operator holds
        // because the flag can only be true when settings is non-null.
        var useLocal = (settings?.UseLocalTemplateSource ?? false) 
                       && !string.IsNullOrEmpty(settings!.LocalTemplateSourcePath);
        var localPath = settings?.LocalTemplateSourcePath ?? string.Empty;

        // If switched between local and blob, invalidate cache
        if (_cachedTemplates != null && (_cachedFromLocalSource != useLocal || (useLocal && _cachedLocalSourcePath != localPath)))
        {
            _logger.LogInformation("Template source setting changed, invalidating cache");
            _cachedTemplates = null;
            _cacheExpiry = null;
        }

        // Check cache first - return cached data if still valid
        if (_cachedTemplates != null && _cacheExpiry.HasValue && DateTime.UtcNow < _cacheExpiry.Value)
        {
            _logger.LogDebug("Returning {Count} templates from cache", _cachedTemplates.Count);
            // A copy is returned so callers can reorder or remove items without altering the
            // cached list.
            return _cachedTemplates.ToList();
        }

        _statusService?.SetStatus("Loading Templates", StatusType.Info);

        // Try local file if configured
        if (useLocal)
        {
            // On success LoadLocalTemplatesAsync has already filled the cache and its five-minute
            // expiry; only the source markers are set here. A missing, empty or unreadable file
            // returns null and control falls through to the remote fetch.
            var localTemplates = await LoadLocalTemplatesAsync(localPath);
            if (localTemplates != null && localTemplates.Count > 0)
            {
                _cachedFromLocalSource = true;
                _cachedLocalSourcePath = localPath;
                return localTemplates;
            }
        }

        // Only try to fetch from remote blob if we don't already have valid local templates
        try
        {
            _statusService?.SetStatus("Fetching templates from remote catalog...", StatusType.Info);
            
            // Fetch from blob using the hardcoded URL
            _logger.LogDebug("Fetching templates from {Url}", TemplatesUrl);
            
            // Network failures and timeouts throw here and are caught below, leading to the
            // embedded fallback.
            var response = await _httpClient.GetAsync(TemplatesUrl);
            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // Enums are read as strings and ServingFrameworkJsonConverter is registered; the
                // same options are repeated for the local and embedded loads, so a change must be
                // made in all three places.
                var templateResponse = JsonSerializer.Deserialize<TemplateResponse>(json, new JsonSerializerOptions
                { 
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter(), new ServingFrameworkJsonConverter() }
                });
                
                if (templateResponse?.Templates != null && templateResponse.Templates.Count > 0)
                {
                    // Templates failing validation are dropped; if none remain, control falls
                    // through to the embedded defaults.
                    var validTemplates = templateResponse.Templates.Where(IsValidTemplate).ToList();
                    
                    if (validTemplates.Count > 0)
                    {
                        _logger.LogInformation("Loaded {Count} validated templates from remote blob", validTemplates.Count);
                        _cachedTemplates = validTemplates;
                        _cacheExpiry = DateTime.UtcNow.AddMinutes(CacheMinutes);
                        _cachedFromLocalSource = false;
                        _cachedLocalSourcePath = string.Empty;
                        _statusService?.SetStatus($"Loaded {validTemplates.Count} templates from remote catalog", StatusType.Success);
                        return _cachedTemplates.ToList();
                    }
                }
            }
            
            // Reached both for a non-success status and for a successful response whose body held
            // no usable templates, so the logged code can be a success code.
            _logger.LogWarning("Failed to load templates from blob: HTTP {StatusCode}", response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch templates from blob storage, using embedded defaults");
        }

        // Fallback to embedded templates
        _logger.LogInformation("Using embedded default templates");
        // The embedded result is cached for the full hour even when it is empty, so the remote
        // catalog is not retried until that cache expires or the source setting changes.
        var embeddedTemplates = GetEmbeddedDefaultTemplates();
        _cachedTemplates = embeddedTemplates;
        _cacheExpiry = DateTime.UtcNow.AddMinutes(CacheMinutes);
        _cachedFromLocalSource = false;
        _cachedLocalSourcePath = string.Empty;
        _statusService?.SetStatus($"Using {embeddedTemplates.Count} built-in templates (remote catalog unavailable)", StatusType.Warning);
        return _cachedTemplates.ToList();
    }

    /// <summary>
    /// Returns null on a missing file, an empty or unparsable template list, or any exception,
    /// which tells the caller to try the remote catalog. On success it writes the cache and expiry
    /// itself but leaves the source markers to the caller.
    /// </summary>
    private async Task<List<BrileVoTemplate>?> LoadLocalTemplatesAsync(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("Local template file not found: {FilePath}", filePath);
                _statusService?.SetStatus("Local template file not found: " + filePath, StatusType.Warning);
                return null;
            }

            _statusService?.SetStatus("Loading templates from local file...", StatusType.Info);
            _logger.LogInformation("Loading templates from local file: {FilePath}", filePath);

            var json = await File.ReadAllTextAsync(filePath);
            var templateResponse = JsonSerializer.Deserialize<TemplateResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter(), new ServingFrameworkJsonConverter() }
            });

            if (templateResponse?.Templates == null || templateResponse.Templates.Count == 0)
            {
                _logger.LogWarning("Local template file is empty or invalid: {FilePath}", filePath);
                _statusService?.SetStatus("Local template file is empty or invalid", StatusType.Warning);
                return null;
            }

            var templates = templateResponse.Templates;
            _logger.LogInformation("Loaded {Count} templates from local file", templates.Count);
            _cachedTemplates = templates;
            _cacheExpiry = DateTime.UtcNow.AddMinutes(5); // Short cache for local files
            _statusService?.SetStatus($"Loaded {templates.Count} templates from local file", StatusType.Success);
            return templates;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load templates from local file: {FilePath}", filePath);
            _statusService?.SetStatus("Failed to load local templates: " + ex.Message, StatusType.Error);
            return null;
        }
    }

    /// <summary>
    /// Gets a specific template by ID
    /// </summary>
    /// <param name="templateId">The template identifier</param>
    /// <returns>Template if found, null otherwise</returns>
    public async Task<BrileVoTemplate?> GetTemplateAsync(string templateId)
    {
        _logger.LogDebug("Retrieving template: {TemplateId}", templateId);

        var templates = await GetTemplatesAsync();
        // Ids are matched exactly and case-sensitively, unlike the image lookup.
        return templates.FirstOrDefault(t => t.Id == templateId);
    }

    /// <summary>
    /// Validate that a template is properly structured and compatible
    /// </summary>
    /// <param name="template">Template to validate</param>
    /// <returns>True if template is valid</returns>
    private bool IsValidTemplate(BrileVoTemplate template)
    {
        // Check that the network type matches the one baked into the template docker image tag
        var imageNetwork = template.NetworkType == NetworkType.Testnet ? "testnet" : "mainnet"; 
        // The tag is taken after the last colon. Example: "ghcr.io/org/image:testnet-chat" yields
        // "testnet-chat", which passes for a Testnet template, while any other network type
        // requires a tag starting with "mainnet". An image with no colon is rejected.
        var tagStartsAt = template.DockerImage.LastIndexOf(':');
        if (tagStartsAt < 0) return false;
        if (!template.DockerImage[(tagStartsAt + 1)..].StartsWith(imageNetwork, StringComparison.OrdinalIgnoreCase)) return false; // Image tag must start with network type
        // A null configuration or null store path passes this check.
        if (template.ModelDeploymentConfiguration?.ModelStorePath?.Contains("..") == true) return false; // Prevent path traversal attempts

        return true;
    }

    /// <summary>
    /// Strips the "-vX" version suffix from an image tag, e.g. "ghcr.io/org/image:chat-testnet-v1" → "ghcr.io/org/image:chat-testnet"
    /// </summary>
    private static string StripVersionSuffix(string dockerImage)
    {
        // With no colon the image is returned unchanged. Otherwise the tag is cut at the first
        // "-v": "chat-testnet-v1" has "-v" at index 12 and becomes "chat-testnet". A "-v" at index
        // 0 is left in place because the check requires a positive index.
        var tagStartsAt = dockerImage.LastIndexOf(':');
        if (tagStartsAt < 0) return dockerImage;
        var registryPart = dockerImage[..tagStartsAt];
        var tag = dockerImage[(tagStartsAt + 1)..];
        var versionSuffixIndex = tag.IndexOf("-v", StringComparison.Ordinal);
        if (versionSuffixIndex > 0)
            tag = tag[..versionSuffixIndex];
        return registryPart + ":" + tag;
    }

    /// <summary>
    /// Load embedded default templates from resource file
    /// </summary>
    /// <returns>List of embedded templates</returns>
    private List<BrileVoTemplate> GetEmbeddedDefaultTemplates()
    {
        try
        {
            // Every failure below returns an empty list instead of throwing, so GetTemplatesAsync
            // always has a list to cache.
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("CaldaDex.Templates.templates.json");
            
            if (stream == null)
            {
                _logger.LogError("Embedded templates resource not found: {ResourceName}", 
                    "CaldaDex.Templates.templates.json");
                return new List<BrileVoTemplate>();
            }
            
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            var templateResponse = JsonSerializer.Deserialize<TemplateResponse>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter(), new ServingFrameworkJsonConverter() }
            });

            if (templateResponse?.Templates == null || templateResponse.Templates.Count == 0)
            {
                _logger.LogError("Embedded templates file is empty or invalid");
                return new List<BrileVoTemplate>();
            }

            // Embedded templates go through the same validation as remote ones, so an invalid
            // entry in the resource is silently dropped.
            var validTemplates = templateResponse.Templates.Where(IsValidTemplate).ToList();
            _logger.LogInformation("Loaded {Count} templates from embedded resource", validTemplates.Count);
            return validTemplates;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load embedded templates from {ResourceName}", 
                "CaldaDex.Templates.templates.json");
            return new List<BrileVoTemplate>();
        }
    }
}

/// <summary>
/// Internal class for deserializing TemplateResponse
/// </summary>
internal class TemplateResponse
{
    /// <summary>
    /// Maps the catalog's lowercase JSON keys. Templates starts as an empty list, but a JSON null
    /// replaces it with null, which is why each loader checks for null before counting.
    /// </summary>
    [JsonPropertyName("lastUpdated")]
    public DateTime LastUpdated { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("templates")]
    public List<BrileVoTemplate> Templates { get; set; } = new();
}
