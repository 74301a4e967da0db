/*
 * Lists Hugging Face Hub models that match search parameters, and reads one model's card data,
 * file list and sizes, turning the JSON replies into the app's model types. Each request gets its
 * own bearer header, built from the token in secure storage, so requests go out without
 * authentication when no token is stored or it cannot be read. The token and the other settings
 * are kept apart: StoreSettingsAsync writes the token to secure storage and the settings object to
 * app settings, GetSettingsAsync puts the stored token back into the settings, and
 * ClearSettingsAsync removes both. ValidateSettingsAsync can test a token against the hub's whoami
 * endpoint before it is stored. The provider acts only as a source, so a transfer into it throws.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.App;
using CaldaDex.Models.Library;
using CaldaDex.Services.Storage;

namespace CaldaDex.Services.Library;

/// <summary>
/// Handles searching and downloading models from Hugging Face Hub
/// </summary>
public class HuggingFaceHubModelProvider : IModelFileProvider, IProviderSettings
{
    /// <summary>
    /// Holds the API token under ProviderCredentialId; every authenticated request and the settings
    /// methods read it from here.
    /// </summary>
    private readonly ISecureStorage _secureStorage;
    private readonly IMasterPasswordService _masterPasswordService;
    /// <summary>
    /// Holds the non-secret provider settings; its Settings object is read and changed in place.
    /// </summary>
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILogger<HuggingFaceHubModelProvider> _logger;
    /// <summary>
    /// One client per provider instance with a 30 second timeout. Authorization is set on each
    /// request message, so the client's default headers stay empty.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Read once when the type is first used; setting CALDADEX_HF_URL points every search, detail
    /// and whoami call at another host. Changing the variable later has no effect.
    /// </summary>
    private static readonly string HuggingFaceModelBaseUrl = Environment.GetEnvironmentVariable("CALDADEX_HF_URL") ?? "https://huggingface.co";
    private static readonly string HuggingFaceApiBaseUrl = $"{HuggingFaceModelBaseUrl}/api";
    /// <summary>
    /// Key for the token in secure storage, which differs from ProviderId; GetAuthorizationAsync,
    /// the settings methods and ClearSettingsAsync must all use this same key.
    /// </summary>
    private const string ProviderCredentialId = "HuggingFaceHub";

    public string ProviderId => "HuggingFace";
    public string ProviderDisplayName => "HuggingFace Hub";
    public string ProviderDescription => "Browse and deploy models from the HuggingFace Hub, the largest collection of ML models.";
    public bool RequiresAuthentication => true;

    public HuggingFaceHubModelProvider(
        ISecureStorage secureStorage,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        ILogger<HuggingFaceHubModelProvider>? logger = null)
    {
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _masterPasswordService = masterPasswordService ?? throw new ArgumentNullException(nameof(masterPasswordService));
        _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
        // The logger may be null, so every log call below checks for null first, either with an if
        // or with ?.
        _logger = logger;
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Search for models on Hugging Face Hub based on the provided parameters
    /// </summary>
    public async Task<ModelSearchResult> SearchModelsAsync(
        ModelSearchParameters parameters,
        CancellationToken cancellationToken = default)
    {
        // Convert generic parameters to HuggingFace-specific parameters
        var hfParams = HuggingFaceSearchParameters.FromGeneric(parameters);

        // Build query string
        var queryParams = new List<string>();

        // A blank query adds no search parameter, so the hub listing is filtered only by the other
        // parameters.
        if (!string.IsNullOrWhiteSpace(hfParams.Query))
            queryParams.Add($"search={Uri.EscapeDataString(hfParams.Query)}");

        // PipelineTag from typed parameters takes precedence, then from Custom dictionary
        var pipelineTag = hfParams.PipelineTag;
        // The Custom value is an object, so any non-string value is turned into its ToString text
        // before it becomes the filter.
        if (string.IsNullOrWhiteSpace(pipelineTag) && hfParams.Custom.TryGetValue("pipeline_tag", out var customPipelineTag))
        {
            pipelineTag = customPipelineTag?.ToString();
        }
        if (!string.IsNullOrWhiteSpace(pipelineTag))
            queryParams.Add($"filter={Uri.EscapeDataString(pipelineTag)}");

        // Library or sort from Custom dictionary (HuggingFace-specific)
        if (hfParams.Custom.TryGetValue("library", out var library) && !string.IsNullOrWhiteSpace(library?.ToString()))
            queryParams.Add($"library_name={Uri.EscapeDataString(library.ToString()!)}");

        // Sort, like library, is sent only when the Custom dictionary has a non-blank value for
        // it; it is escaped but not otherwise checked.
        if (hfParams.Custom.TryGetValue("sort", out var sort) && !string.IsNullOrWhiteSpace(sort?.ToString()))
            queryParams.Add($"sort={Uri.EscapeDataString(sort.ToString()!)}");

        // Pagination using generic Page property
        queryParams.Add($"limit={hfParams.PageSize}");
        // Pages are 1-based and become an offset: Page 3 with PageSize 20 sends skip=40. Page 1 or
        // lower sends no skip.
        if (hfParams.Page > 1)
            queryParams.Add($"skip={(hfParams.Page - 1) * hfParams.PageSize}");

        // Limit is always added above, so the query string always starts with a question mark
        // here.
        var queryString = queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "";
        var url = $"{HuggingFaceApiBaseUrl}/models{queryString}";

        if (_logger != null)
            _logger.LogDebug("Searching HuggingFace Hub: {Url}", url);

        try
        {
            // Add authentication header if needed, on this request only
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // A null result leaves the request without an Authorization header, so the hub treats
            // it as anonymous.
            request.Headers.Authorization = await GetAuthorizationAsync();
            var response = await _httpClient.SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException, which the catch below logs and
            // rethrows to the caller.
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Case-insensitive matching fills the single-word properties, and JsonPropertyName
            // covers the snake_case ones. A JSON body of null gives an empty list instead of an
            // exception.
            var hfModels = JsonSerializer.Deserialize<List<HuggingFaceApiModel>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new List<HuggingFaceApiModel>();

            // Each API entry is mapped field by field; a missing pipeline tag becomes "unknown"
            // and missing tags become an empty list.
            var models = hfModels.Select(m => new HuggingFaceModelItem
            {
                ModelId = m.Id ?? "",
                ModelName = $"{m.Author}/{m.Id}",
                Author = m.Author ?? "",
                PipelineTag = m.PipelineTag ?? "unknown",
                Library = m.Library_name ?? "",
                Tags = m.Tags?.ToList() ?? new List<string>(),
                Downloads = m.Downloads,
                Likes = m.Likes,
                LastModified = m.LastModified,
                IsPrivate = m.Private
            }).ToList();

            if (_logger != null)
                _logger.LogInformation("Found {Count} models from HuggingFace Hub", models.Count);

            // TotalCount is the number of items on this page only. With PageSize 20, a reply of 20
            // items sets HasMoreResults and a reply of 7 clears it.
            var result = new HuggingFaceSearchResult
            {
                Models = models,
                TotalCount = models.Count,
                Page = hfParams.Page,
                HasMoreResults = models.Count == hfParams.PageSize, // If we got a full page, assume there might be more
                PerformedSearch = hfParams
            };

            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached for every failure except cancellation, which the filter lets pass through
            // without being logged; the exception is rethrown unchanged.
            if (_logger != null)
                _logger.LogError(ex, "Failed to search HuggingFace Hub");
            throw;
        }
    }

    /// <summary>
    /// Get detailed information about a specific model
    /// </summary>
    public async Task<ModelDetail?> GetModelDetailAsync(string modelId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The model id goes into the path unescaped, so an id of the form owner/name keeps its
            // slash as a path segment.
            var url = $"{HuggingFaceApiBaseUrl}/models/{modelId}?blobs=true";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = await GetAuthorizationAsync();
            var response = await _httpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            var detail = JsonSerializer.Deserialize<HuggingFaceApiModelDetail>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A JSON body of null ends the lookup with null, whereas HTTP and parse failures
            // throw.
            if (detail == null)
                return null;

            // Each file's size comes from GetSize, and null Siblings give 0. For example, one file
            // with Size 10 and another with only Lfs.Size 500 give a total of 510.
            var totalSize = detail.Siblings?.Sum(s => s.GetSize()) ?? 0;

            // Return extended HuggingFace-specific model detail
            return new HuggingFaceModelDetail
            {
                ModelId = detail.Id ?? modelId,
                Description = detail.CardData?.Description ?? "",
                License = detail.CardData?.License ?? "Unknown",
                TotalSize = totalSize,
                Files = detail.Siblings?.Select(s => new HuggingFaceFile
                {
                    Name = s.Rfilename ?? "",
                    Size = s.GetSize()
                }).ToList() ?? new List<HuggingFaceFile>(),
                CreatedAt = detail.CreatedAt,
                TrendingScore = detail.TrendingScore
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_logger != null)
                _logger.LogError(ex, "Failed to get model detail for {ModelId}", modelId);
            throw;
        }
    }

    /// <summary>
    /// Needs no setup before use, so it completes at once.
    /// </summary>
    public Task EnsureReadyAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the hub web address, including any environment override, rather than a local folder
    /// path.
    /// </summary>
    public string GetModelBasePath()
    {
        return HuggingFaceModelBaseUrl;
    }

    public Task<bool> TransferFromAsync(MLModel source, string destinationLocator, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Always throws, whatever the arguments; this provider is only ever a source.
        throw new NotSupportedException($"{ProviderDisplayName} cannot be a transfer destination. It is a read-only source provider.");
    }

    public List<CredentialField> GetRequiredCredentials()
    {
        return new List<CredentialField>
        {
            new()
            {
                // The same "apiToken" key names the entry that LoadCredentialStatusAsync returns.
                Key = "apiToken",
                DisplayName = "API Token",
                Description = "HuggingFace API token (optional, enables private models and higher rate limits)",
                IsSecret = true,
                Placeholder = "hf_..."
            }
        };
    }

    #region Settings Implementation

    /// <summary>
    /// Get the provider's settings
    /// </summary>
    /// <typeparam name="T">The settings type</typeparam>
    /// <returns>The provider's current settings</returns>
    public async Task<T> GetSettingsAsync<T>() where T : class, IProviderAppSettings, new()
    {
        try
        {
            var appSettings = _appSettingsService.Settings;
            // A null Settings object leaves settings null, so null is returned without a storage
            // read.
            var settings = appSettings?.GetProviderSettings<T>();
            
            // If settings found, check if we need to load API token from secure storage
            if (settings is HuggingFaceHubAppSettings hubSettings)
            {
                // The token is read from secure storage under ProviderCredentialId and overwrites
                // any value in the loaded settings; a missing token becomes an empty string.
                var apiToken = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId);
                hubSettings.ApiToken = apiToken ?? string.Empty;
            }
            
            return settings;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to retrieve HuggingFace Hub settings");
            // Any failure is logged and returns default, which is null for the class type T, so
            // callers must check for null.
            return default!;
        }
    }

    /// <summary>
    /// Validate provider settings
    /// </summary>
    /// <param name="settings">The settings to validate</param>
    /// <returns>Validation result</returns>
    public async Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings)
    {
        // The wrong settings type is rejected without a network call.
        if (settings is not HuggingFaceHubAppSettings hubSettings)
        {
            return new CredentialValidationResult
            {
                IsValid = false,
                Message = "Invalid settings type"
            };
        }

        // If no API token, that's acceptable (public models only)
        if (string.IsNullOrWhiteSpace(hubSettings.ApiToken))
        {
            // A blank token counts as valid, because searches then simply run without
            // authentication.
            return new CredentialValidationResult
            {
                IsValid = true,
                Message = "No API token provided. Only public models will be accessible."
            };
        }

        try
        {
            // Test the API token by making a request to the whoami endpoint
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{HuggingFaceApiBaseUrl}/whoami-v2");
            // The token under test is sent on this request only and is not stored by validation.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", hubSettings.ApiToken);

            // No cancellation token is passed, so only the client's 30 second timeout limits the
            // call; a timeout throws and ends in the catch below.
            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var userInfo = JsonSerializer.Deserialize<HuggingFaceUser>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                return new CredentialValidationResult
                {
                    IsValid = true,
                    Message = $"Authenticated as: {userInfo?.Name ?? userInfo?.FullName ?? "Unknown"}",
                    Details = new Dictionary<string, string>
                    {
                        ["Username"] = userInfo?.Name ?? "Unknown"
                    }
                };
            }
            else
            {
                // For example, a rejected token with status 401 gives "Invalid API token:
                // Unauthorized".
                return new CredentialValidationResult
                {
                    IsValid = false,
                    Message = $"Invalid API token: {response.StatusCode}"
                };
            }
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and JSON parse errors all become an invalid result instead
            // of an exception.
            return new CredentialValidationResult
            {
                IsValid = false,
                Message = $"Validation failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Store provider settings securely
    /// </summary>
    /// <param name="settings">The settings to store</param>
    public async Task StoreSettingsAsync(IProviderAppSettings settings)
    {
        if (settings is not HuggingFaceHubAppSettings hubSettings)
        {
            // Thrown before anything is written, so a wrong type leaves both stores unchanged.
            throw new ArgumentException("Invalid settings type", nameof(settings));
        }

        try
        {
            // Store API token separately in secure storage
            if (!string.IsNullOrEmpty(hubSettings.ApiToken))
            {
                // Written only when the token is non-empty; an empty token leaves any token stored
                // earlier in place.
                await _secureStorage.StoreProviderCredentialAsync(ProviderCredentialId, hubSettings.ApiToken);
                _logger?.LogDebug("HuggingFace Hub API token stored separately");
            }

            // Store in AppSettings (non-sensitive parts)
            var appSettings = _appSettingsService.Settings;
            // The settings go into the in-memory Settings object, so any write to disk is left to
            // that settings service.
            appSettings.SetProviderSettings(hubSettings);

            _logger?.LogInformation("HuggingFace Hub settings saved");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save HuggingFace Hub settings");
            // Rethrown after logging. If the secure storage write succeeded first, the token stays
            // stored even when this step fails.
            throw;
        }
    }

    /// <summary>
    /// Load the credential values for the provider's available credential fields
    /// </summary>
    public async Task<Dictionary<string, string>> LoadCredentialStatusAsync()
    {
        // Returns display text for each credential field, never the token itself.
        var status = new Dictionary<string, string>();

        try
        {
            var apiToken = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId);
            
            if (!string.IsNullOrWhiteSpace(apiToken))
            {
                // The stored value is reported only as set or not set.
                status["apiToken"] = "Set ✓";
            }
            else
            {
                status["apiToken"] = "Not set (optional)";
            }
        }
        catch
        {
            // A storage failure is reported as text instead of being thrown.
            status["apiToken"] = "Error loading";
        }

        return status;
    }

    /// <summary>
    /// Clear all settings for the provider
    /// </summary>
    public async Task ClearSettingsAsync()
    {
        try
        {
            // Clear secure storage
            await _secureStorage.DeleteProviderCredentialAsync(ProviderCredentialId);
            // The credential is deleted before the app settings are removed; if the delete throws,
            // the app settings are left as they were.
            _logger?.LogDebug("HuggingFace Hub API token cleared");

            // Clear AppSettings
            var appSettings = _appSettingsService.Settings;
            // Removes only the HuggingFaceHubAppSettings entry from the shared app settings.
            appSettings.RemoveProviderSettings<HuggingFaceHubAppSettings>();

            _logger?.LogInformation("HuggingFace Hub settings cleared");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to clear HuggingFace Hub settings");
            throw;
        }
    }

    #endregion

    private async Task<System.Net.Http.Headers.AuthenticationHeaderValue?> GetAuthorizationAsync()
    {
        // The header is built for each request from the token now in storage, so a deleted token
        // stops being sent and the shared client's default headers are never changed.
        try
        {
            // Uses the same key as the settings methods, so a token saved by StoreSettingsAsync is
            // sent from the next request on.
            var token = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId);
            if (!string.IsNullOrEmpty(token))
            {
                return new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }
        catch
        {
            // Ignore if we can't retrieve the saved settings - continue without authentication
        }
        // Null means no stored token, an empty token or a storage failure; callers assign it
        // directly and send the request without authentication.
        return null;
    }

    // HuggingFace Hub API response models
    private class HuggingFaceApiModel
    {
        public string? Id { get; set; }
        public string? Author { get; set; }
        /// <summary>
        /// Snake_case JSON names are mapped by attribute, and the other properties match by
        /// case-insensitive name.
        /// </summary>
        [JsonPropertyName("pipeline_tag")]
        public string? PipelineTag { get; set; }
        [JsonPropertyName("library_name")]
        public string? Library_name { get; set; }
        public string[]? Tags { get; set; }
        /// <summary>
        /// Downloads and Likes are not nullable, so a missing field reads as 0.
        /// </summary>
        public long Downloads { get; set; }
        public long Likes { get; set; }
        [JsonPropertyName("last_modified")]
        public DateTime? LastModified { get; set; }
        [JsonPropertyName("private")]
        public bool Private { get; set; }
    }

    /// <summary>
    /// Detail reply for one model, where Siblings lists the model's files.
    /// </summary>
    private class HuggingFaceApiModelDetail
    {
        public string? Id { get; set; }
        public HuggingFaceCardData? CardData { get; set; }
        public List<HuggingFaceSibling>? Siblings { get; set; }
        public DateTime? CreatedAt { get; set; }
        public double? TrendingScore { get; set; }
    }

    private class HuggingFaceCardData
    {
        public string? Description { get; set; }
        public string? License { get; set; }
    }

    private class HuggingFaceSibling
    {
        public string? Rfilename { get; set; }
        public long? Size { get; set; }
        public HuggingFaceLfs? Lfs { get; set; }

        /// <summary>
        /// Prefers the top-level Size, then the LFS size, then 0, so a file with no size
        /// information adds nothing to the total.
        /// </summary>
        public long GetSize() => Size ?? Lfs?.Size ?? 0;
    }

    private class HuggingFaceLfs
    {
        public long Size { get; set; }
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Reply from the whoami endpoint; only Name and FullName feed the validation message.
    /// </summary>
    private class HuggingFaceUser
    {
        public string? Name { get; set; }
        public string? FullName { get; set; }
        public string? Email { get; set; }
    }
}
