/*
 * Connects the app's model library to the Civitai web API. It searches and fetches models over
 * HTTP, maps the JSON into the app's CivitaiModel and CivitaiModelDetail types, and manages the
 * provider's settings and API key. Every request goes through one shared HttpClient and takes its
 * bearer key from secure storage at send time via GetAuthorizationAsync, so a key saved by
 * StoreSettingsAsync is used by the next search without any reinitialization. Settings are kept in
 * app settings and the key in secure storage under the same credential id, and GetSettingsAsync
 * joins the two on each read. The provider refuses to act as a transfer destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaldaDex.Models.App;
using CaldaDex.Models.Library;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;

namespace CaldaDex.Services.Library;

/// <summary>
/// Model file provider implementation for Civitai models
/// </summary>
public class CivitaiModelProvider : IModelFileProvider, IProviderSettings
{
    /// <summary>
    /// Holds the API key under ProviderCredentialId; every key read, write and delete in this class
    /// goes through it.
    /// </summary>
    private readonly ISecureStorage _secureStorage;
    private readonly IMasterPasswordService _masterPasswordService;
    /// <summary>
    /// Supplies the shared app settings object on which provider settings are read, set and
    /// removed.
    /// </summary>
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILogger<CivitaiModelProvider>? _logger;
    /// <summary>
    /// One client is shared by every call, so the Authorization header is set on each request
    /// rather than on the client.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Read once when the type is first used, so changing CALDADEX_CIVITAI_URL later has no effect
    /// until restart; it is declared before the two URLs below because static initializers run in
    /// text order and those fields read this value.
    /// </summary>
    private static readonly string CivitaiBaseUrl = Environment.GetEnvironmentVariable("CALDADEX_CIVITAI_URL") ?? "https://civitai.com";
    private static readonly string CivitaiApiBaseUrl = $"{CivitaiBaseUrl}/api/v1";
    private static readonly string CivitaiModelBaseUrl = $"{CivitaiBaseUrl}/models";
    /// <summary>
    /// Serves at once as provider id, display name and secure-storage key, so renaming it also
    /// changes where the API key is looked up, and a key stored under the old name is no longer
    /// found.
    /// </summary>
    private const string ProviderCredentialId = "Civitai";

    public string ProviderId => ProviderCredentialId;
    public string ProviderDisplayName => ProviderCredentialId;
    public string ProviderDescription =>
        "Browse and deploy AI art models including Stable Diffusion checkpoints, LoRAs, and embeddings.";
    public bool RequiresAuthentication => true;

    public CivitaiModelProvider(
        ISecureStorage secureStorage,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        ILogger<CivitaiModelProvider>? logger = null)
    {
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _masterPasswordService = masterPasswordService ?? throw new ArgumentNullException(nameof(masterPasswordService));
        _appSettingsService = appSettingsService ?? throw new ArgumentNullException(nameof(appSettingsService));
        _logger = logger;

        // The 30-second timeout applies to every request, including validation; when it elapses
        // SendAsync throws TaskCanceledException, which each caller handles in its own catch
        // block.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Search for Civitai models
    /// </summary>
    public async Task<ModelSearchResult> SearchModelsAsync(
        ModelSearchParameters parameters,
        CancellationToken cancellationToken = default)
    {
        // Created before the try so SearchTime records when the call started, not when the
        // response arrived.
        var civitaiResult = new CivitaiSearchResult
        {
            SearchTime = DateTime.UtcNow
        };

        try
        {
            // Null, or any parameter object that is not CivitaiSearchParameters, is replaced by a
            // fresh default instance, so a plain ModelSearchParameters is searched with those
            // defaults rather than with its own values.
            var civitaiParams = parameters as CivitaiSearchParameters ?? new CivitaiSearchParameters();
            // Each entry is one name=value pair later joined with '&'; the limit entry is capped
            // by Math.Min, so a PageSize of 250 is sent as limit=100, while 0 or a negative size
            // passes through unchanged.
            var queryParams = new List<string>();

            // Add Civitai-specific parameters
            if (!string.IsNullOrWhiteSpace(civitaiParams.SearchTerm))
            {
                queryParams.Add($"query={Uri.EscapeDataString(civitaiParams.SearchTerm)}");
            }
            if (civitaiParams.Nsfw.HasValue)
            {
                // A nullable bool prints as True or False, so this sends nsfw=True or nsfw=False;
                // when Nsfw is null the parameter is left out.
                queryParams.Add($"nsfw={civitaiParams.Nsfw.Value}");
            }

            // Add generic parameters from the parameters object
            queryParams.Add($"limit={Math.Min(civitaiParams.PageSize, 100)}");
            
            if (!string.IsNullOrWhiteSpace(civitaiParams.SortOrder))
            {
                queryParams.Add($"sort={Uri.EscapeDataString(civitaiParams.SortOrder)}");
            }

            // Handle pagination - use cursor if available, otherwise use page
            if (!string.IsNullOrEmpty(civitaiParams.Cursor))
            {
                // A cursor takes precedence over Page; with a search term and no cursor, neither
                // is sent, so the request asks for the first page.
                queryParams.Add($"cursor={Uri.EscapeDataString(civitaiParams.Cursor)}");
            }
            else if (string.IsNullOrWhiteSpace(civitaiParams.SearchTerm))
            {
                // Page is sent as given, with no lower bound checked here. Civitai refuses a page
                // number together with a query, so a text search pages by cursor only.
                queryParams.Add($"page={civitaiParams.Page}");
            }

            // For "All" type, don't filter by type
            if (civitaiParams.ModelTypes?.Contains("All") != true && 
                civitaiParams.ModelTypes?.Count > 0)
            {
                // Reached only for a non-empty list without "All": ["Checkpoint","LORA"] gives
                // types=Checkpoint,LORA, while ["All","LORA"] sends no type filter at all.
                queryParams.Add($"types={string.Join(",", civitaiParams.ModelTypes)}");
            }

            // Build the search URL
            var searchUrl = $"{CivitaiApiBaseUrl}/models?{string.Join("&", queryParams)}";
            _logger?.LogDebug("Searching Civitai models with URL: {Url}", searchUrl);

            // The key currently in storage is read for each request and set on that request only.
            using var request = new HttpRequestMessage(HttpMethod.Get, searchUrl);
            // A null value, returned when no key is stored or reading it failed, leaves the
            // request with no Authorization header.
            request.Headers.Authorization = await GetAuthorizationAsync();

            var response = await _httpClient.SendAsync(request, cancellationToken);

            // Any non-2xx status, such as 401 or 429, becomes an exception naming the status and
            // reason, which the catch below logs and rethrows.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Civitai API error: {response.StatusCode} {response.ReasonPhrase}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            _logger?.LogDebug("Civitai response: {Response}", responseContent);

            // Case-insensitive matching lets camelCase names such as downloadCount fill the
            // PascalCase classes below; malformed JSON throws JsonException into the catch block.
            var civitaiResponse = JsonSerializer.Deserialize<CivitaiModelsResponse>(
                responseContent,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A body of JSON null, or one with no items array, counts as a failed call; an empty
            // items array still succeeds and returns no models.
            if (civitaiResponse?.Items == null)
            {
                throw new Exception("Invalid response from Civitai API");
            }

            // Map pagination metadata
            if (civitaiResponse.Metadata != null)
            {
                // Without metadata these fields are not set, so NextCursor stays empty and the
                // caller has no cursor for the next page.
                civitaiResult.TotalCount = civitaiResponse.Metadata.TotalItems;
                civitaiResult.Page = civitaiResponse.Metadata.CurrentPage;
                civitaiResult.PageSize = civitaiResponse.Metadata.PageSize;
                civitaiResult.NextCursor = civitaiResponse.Metadata.NextCursor;
                // Rounds up so a partial last page counts: 205 items at 20 per page gives 10.25,
                // so 11 pages; a page size of 0 is guarded to 0 pages instead of dividing by it.
                civitaiResult.TotalPages = civitaiResult.PageSize > 0
                    ? (int)Math.Ceiling((double)civitaiResult.TotalCount / civitaiResult.PageSize)
                    : 0;
            }

            // Populate both the base Models list and CivitaiModels for provider-specific access
            foreach (var model in civitaiResponse.Items)
            {
                // A model with no versions still maps, with no base model, no trained words, size
                // 0, an empty download URL and no preview images.
                var versions = model.ModelVersions ?? new List<CivitaiModelVersion>();
                // The first version in response order supplies base model and trained words; the
                // versions are not sorted here.
                var latestVersion = versions.FirstOrDefault();
                var allFiles = versions.SelectMany(v => v.Files ?? new List<CivitaiFile>()).ToList();
                // Files are flattened across all versions before taking the first, so if the first
                // version has none, a later version's file is used: versions [v1: none, v2:
                // a.ckpt] yield a.ckpt beside v1's base model.
                var primaryFile = allFiles.FirstOrDefault();
                // Preview images are gathered from every version, not only the first.
                var allImages = versions.SelectMany(v => v.Images ?? Enumerable.Empty<CivitaiImage>()).ToList();

                // Id holds the numeric id as text, 123 becoming "123"; the file format is the text
                // after the last dot, so "x.v2.safetensors" gives "safetensors" and a name with no
                // dot gives the whole name.
                var civitaiModel = new CivitaiModel
                {
                    Id = model.Id.ToString(),
                    CivitaiId = model.Id,
                    Name = model.Name ?? "Unnamed Model",
                    Description = model.Description,
                    IsNsfw = model.Nsfw,
                    
                    TotalDownloads = model.Stats?.DownloadCount ?? 0,
                    TotalRatings = model.Stats?.RatingCount ?? 0,
                    Rating = model.Stats?.Rating ?? 0,
                    
                    Tags = model.Tags?.Select(t => new ModelTag { Name = t }).ToList()
                        ?? new List<ModelTag>(),
                    
                    Author = model.Creator?.Username ?? "Unknown",
                    AuthorAvatarUrl = model.Creator?.Image,
                    
                    // Map Civitai-specific properties
                    CivitaiType = model.Type ?? "Unknown",
                    CivitaiBaseModel = latestVersion?.BaseModel,
                    CivitaiFileSizeKb = primaryFile?.SizeKb ?? 0,
                    CivitaiModelUrl = $"{CivitaiModelBaseUrl}/{model.Id}",
                    CivitaiDownloadUrl = primaryFile?.DownloadUrl ?? string.Empty,
                    CivitaiTrainedWords = latestVersion?.TrainedWords ?? Array.Empty<string>(),
                    CivitaiFileFormat = primaryFile?.Name?.Split('.').LastOrDefault(),
                    CivitaiStats = new CivitaiModelStats
                    {
                        DownloadCount = model.Stats?.DownloadCount ?? 0,
                        FavoriteCount = model.Stats?.FavoriteCount ?? 0,
                        CommentCount = model.Stats?.CommentCount ?? 0,
                        Rating = model.Stats?.Rating ?? 0,
                        RatingCount = model.Stats?.RatingCount ?? 0
                    },
                    CivitaiPreviewImages = allImages.Select(i => new CivitaiPreviewImage
                    {
                        Url = i.Url ?? string.Empty,
                        Width = i.Width,
                        Height = i.Height,
                        IsNsfw = i.Nsfw
                    }).ToList()
                };

                // The same instance goes into both lists, so a change made through one is seen
                // through the other.
                civitaiResult.CivitaiModels.Add(civitaiModel);
                civitaiResult.Models.Add(civitaiModel);
            }

            _logger?.LogInformation("Found {Count} Civitai models", civitaiResult.Models.Count);
            return civitaiResult;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is logged once here and rethrown unchanged, so
            // callers still see the original exception type.
            _logger?.LogError(ex, "Failed to search Civitai models");
            throw;
        }
    }

    /// <summary>
    /// Get detailed information about a specific Civitai model
    /// </summary>
    public async Task<ModelDetail> GetModelDetailAsync(string modelId, CancellationToken cancellationToken = default)
    {
        try
        {
            // modelId goes into the path as given; the Id string produced by SearchModelsAsync
            // fits here directly.
            var modelUrl = $"{CivitaiApiBaseUrl}/models/{modelId}";
            _logger?.LogDebug("Getting model details from: {Url}", modelUrl);

            using var request = new HttpRequestMessage(HttpMethod.Get, modelUrl);
            // The key is fetched per request just as in search, so both calls use whatever key is
            // stored at that moment.
            request.Headers.Authorization = await GetAuthorizationAsync();

            var response = await _httpClient.SendAsync(request, cancellationToken);

            // Non-success statuses throw here before any parsing, with status and reason in the
            // message.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Civitai API error: {response.StatusCode} {response.ReasonPhrase}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var model = JsonSerializer.Deserialize<CivitaiModelApiResponse>(
                responseContent,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Null only when the body is the JSON literal null; other unusable bodies fail inside
            // Deserialize instead.
            if (model == null)
            {
                throw new Exception("Model not found");
            }

            // Version, file and image selection follow the same rules as in SearchModelsAsync, so
            // list and detail agree on the file and base model shown; the detail also takes
            // VersionName from that first version.
            var versions = model.ModelVersions ?? new List<CivitaiModelVersion>();
            var latestVersion = versions.FirstOrDefault();
            var allFiles = versions.SelectMany(v => v.Files ?? new List<CivitaiFile>()).ToList();
            var primaryFile = allFiles.FirstOrDefault();
            var allImages = versions.SelectMany(v => v.Images ?? Enumerable.Empty<CivitaiImage>()).ToList();

            // Build detailed model info
            var detail = new CivitaiModelDetail
            {
                Id = model.Id.ToString(),
                Name = model.Name ?? "Unnamed Model",
                Description = model.Description,
                IsNsfw = model.Nsfw,
                TotalDownloads = model.Stats?.DownloadCount ?? 0,
                TotalRatings = model.Stats?.RatingCount ?? 0,
                Rating = model.Stats?.Rating ?? 0,
                Tags = model.Tags?.Select(t => new ModelTag { Name = t }).ToList()
                    ?? new List<ModelTag>(),
                Author = model.Creator?.Username ?? "Unknown",
                AuthorAvatarUrl = model.Creator?.Image,
                VersionName = latestVersion?.Name,
                // Civitai-specific properties
                CivitaiType = model.Type ?? "Unknown",
                CivitaiBaseModel = latestVersion?.BaseModel,
                CivitaiFileSizeKb = primaryFile?.SizeKb ?? 0,
                CivitaiModelUrl = $"{CivitaiModelBaseUrl}/{model.Id}",
                CivitaiDownloadUrl = primaryFile?.DownloadUrl ?? string.Empty,
                CivitaiTrainedWords = latestVersion?.TrainedWords ?? Array.Empty<string>(),
                CivitaiFileFormat = primaryFile?.Name?.Split('.').LastOrDefault(),
                CivitaiStats = model.Stats != null ? new CivitaiModelStats
                {
                    DownloadCount = model.Stats.DownloadCount,
                    FavoriteCount = model.Stats.FavoriteCount,
                    CommentCount = model.Stats.CommentCount,
                    Rating = model.Stats.Rating,
                    RatingCount = model.Stats.RatingCount
                } : new CivitaiModelStats(),
                CivitaiPreviewImages = allImages.Select(i => new CivitaiPreviewImage
                {
                    Url = i.Url ?? string.Empty,
                    Width = i.Width,
                    Height = i.Height,
                    IsNsfw = i.Nsfw
                }).ToList()
            };

            _logger?.LogInformation("Retrieved details for model {ModelId} ({Type}): {Name}",
                modelId, model.Type, model.Name);
            return detail;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get Civitai model details");
            throw;
        }
    }

    /// <summary>
    /// Ensure the provider is ready for downloading model files
    /// </summary>
    public Task EnsureReadyAsync()
    {
        // Completes at once: each request fetches its key on demand, so no preparation is done
        // before downloads.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Get the base path for Civitai models
    /// </summary>
    public string GetModelBasePath()
    {
        // Returns the web prefix for model pages, the same one CivitaiModelUrl is built from, not
        // a local folder.
        return CivitaiModelBaseUrl;
    }

    /// <summary>
    /// Copy a model from one provider to this provider
    /// </summary>
    public Task<bool> TransferFromAsync(
        MLModel source,
        string destinationLocator,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The method is not async, so this throws at the call itself rather than through the
        // returned Task.
        throw new NotSupportedException(
            $"{ProviderDisplayName} cannot be a transfer destination. It is a read-only source provider.");
    }

    /// <summary>
    /// Returns the list of credentials this provider requires
    /// </summary>
    public List<CredentialField> GetRequiredCredentials()
    {
        return new List<CredentialField>
        {
            new CredentialField
            {
                // The same key LoadCredentialStatusAsync uses for its entry in the status
                // dictionary.
                Key = "apiKey",
                DisplayName = "API Key",
                Description = "Civitai API key for downloading models and accessing the API",
                IsSecret = true,
                Placeholder = "Your Civitai API key"
            }
        };
    }

    /// <summary>
    /// Attempts to retrieve Civitai provider settings from AppSettings
    /// </summary>
    public async Task<T?> GetSettingsAsync<T>() where T : class, IProviderAppSettings, new()
    {
        try
        {
            // Check if we have Civitai settings stored directly
            var appSettings = _appSettingsService.Settings;
            // If app settings are absent, settings is null and null is returned without touching
            // secure storage.
            var settings = appSettings?.GetProviderSettings<T>();

            // Only a CivitaiAppSettings instance gets its key filled: the stored key replaces any
            // ApiKey the settings object held, and becomes an empty string when none is stored.
            if (settings is CivitaiAppSettings civitaiSettings)
            {
                // Load API key from separate storage
                var storedApiKey = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId) ?? string.Empty;
                civitaiSettings.ApiKey = storedApiKey;
            }

            return settings;
        }
        catch (Exception ex)
        {
            // Any failure, including a secure-storage read error, yields null rather than an
            // exception, so callers must treat null as either missing or unreadable settings.
            _logger?.LogError(ex, "Failed to retrieve Civitai settings");
            return null;
        }
    }

    /// <summary>
    /// Validates that Civitai connection settings are valid using CivitaiAppSettings object
    /// </summary>
    public async Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings)
    {
        if (settings is not CivitaiAppSettings civitaiSettings)
        {
            return new CredentialValidationResult { IsValid = false, Message = "Invalid settings type" };
        }

        // A blank key is rejected locally, without sending any request.
        if (string.IsNullOrWhiteSpace(civitaiSettings.ApiKey))
        {
            return new CredentialValidationResult { IsValid = false, Message = "API key is required to access Civitai models" };
        }

        try
        {
            // Tests the key passed in settings, not the stored one, by asking the API for the
            // current user; a success status counts as valid.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{CivitaiApiBaseUrl}/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", civitaiSettings.ApiKey);
            var response = await _httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // If the body has no username the key still counts as valid and "Unknown" is
                // shown.
                var userInfo = JsonSerializer.Deserialize<CivitaiUser>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return new CredentialValidationResult
                {
                    IsValid = true,
                    Message = $"Authenticated as: {userInfo?.Username ?? "Unknown"}",
                    Details = new Dictionary<string, string>
                    {
                        ["Username"] = userInfo?.Username ?? "Unknown"
                    }
                };
            }

            // Any other status, such as 401, marks the key invalid and names that status.
            return new CredentialValidationResult
            {
                IsValid = false,
                Message = $"Invalid API key: {response.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            // Network errors and the 30-second timeout land here, so this method reports them as a
            // result instead of throwing.
            return new CredentialValidationResult { IsValid = false, Message = $"Validation failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Stores Civitai settings in AppSettings using CivitaiAppSettings
    /// </summary>
    public async Task StoreSettingsAsync(IProviderAppSettings settings)
    {
        if (settings is not CivitaiAppSettings civitaiSettings)
        {
            throw new ArgumentException("Invalid settings type", nameof(settings));
        }

        try
        {
            // Store API key in separate secure storage
            if (!string.IsNullOrEmpty(civitaiSettings.ApiKey))
            {
                await _secureStorage.StoreProviderCredentialAsync(ProviderCredentialId, civitaiSettings.ApiKey);
                _logger?.LogDebug("Civitai API key stored separately");
            }

            // Store settings directly in AppSettings (no conversion needed)
            var appSettings = _appSettingsService.Settings;
            // Runs after the key is stored, so if storing the key throws, app settings are left
            // unchanged.
            appSettings.SetProviderSettings(civitaiSettings);

            _logger?.LogInformation("Civitai settings saved");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save Civitai settings");
            throw;
        }
    }

    /// <summary>
    /// Loads credential status information for UI display using CivitaiAppSettings
    /// </summary>
    public async Task<Dictionary<string, string>> LoadCredentialStatusAsync()
    {
        var status = new Dictionary<string, string>();

        try
        {
            // Check if API key is set
            var apiKey = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId);
            // Whitespace-only keys count as not set, the same test ValidateSettingsAsync applies.
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                status["apiKey"] = "Set";
            }
            else
            {
                status["apiKey"] = "Not set (required)";
            }
        }
        catch
        {
            // Read failures become a status value instead of an exception, so the dictionary
            // always holds an apiKey entry.
            status["apiKey"] = "Error loading";
        }

        return status;
    }

    /// <summary>
    /// Clears stored Civitai settings
    /// </summary>
    public async Task ClearSettingsAsync()
    {
        // The key is deleted first; if that throws, the app settings entry is left in place and
        // the exception is rethrown.
        try
        {
            // Clear API key from secure storage
            await _secureStorage.DeleteProviderCredentialAsync(ProviderCredentialId);
            _logger?.LogDebug("Civitai API key cleared");

            // Reset Civitai settings in AppSettings to default
            var appSettings = _appSettingsService.Settings;
            appSettings.RemoveProviderSettings<CivitaiAppSettings>();

            _logger?.LogInformation("Civitai settings cleared");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to clear Civitai settings");
            throw;
        }
    }

    /// <summary>
    /// Returns a Bearer header for the stored key, or null when the key is empty, missing or
    /// unreadable; callers assign the result directly, so null sends no Authorization header.
    /// </summary>
    private async Task<AuthenticationHeaderValue?> GetAuthorizationAsync()
    {
        try
        {
            var apiKey = await _secureStorage.RetrieveProviderCredentialAsync(ProviderCredentialId);
            if (!string.IsNullOrEmpty(apiKey))
            {
                return new AuthenticationHeaderValue("Bearer", apiKey);
            }
        }
        catch
        {
            // No credential or password not set; proceed unauthenticated
        }
        return null;
    }

    // Civitai API response models
    private class CivitaiModelsResponse
    {
        /// <summary>
        /// Null when the response has no items array, which SearchModelsAsync treats as an invalid
        /// response.
        /// </summary>
        public List<CivitaiApiModel>? Items { get; set; }
        public CivitaiMetadata? Metadata { get; set; }
    }

    // CivitaiModelApiResponse uses the base CivitaiApiModel structure
    // GET /models/{id} returns the same structure as items in GET /models
    private class CivitaiModelApiResponse : CivitaiApiModel
    {
    }

    /// <summary>
    /// SearchModelsAsync copies all four fields and derives TotalPages from TotalItems and
    /// PageSize.
    /// </summary>
    private class CivitaiMetadata
    {
        public int TotalItems { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public string? NextCursor { get; set; }
    }

    // Base model from Civitai API (used in both search and detail endpoints)
    private class CivitaiApiModel
    {
        /// <summary>
        /// Numeric id; mapping turns it into the string Id and into the model page URL.
        /// </summary>
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Type { get; set; }
        public bool Nsfw { get; set; }
        public string[]? Tags { get; set; }
        public CivitaiCreator? Creator { get; set; }
        public CivitaiStats? Stats { get; set; }
        public List<CivitaiModelVersion>? ModelVersions { get; set; }
    }

    private class CivitaiCreator
    {
        public string? Username { get; set; }
        public string? Image { get; set; }
    }

    private class CivitaiStats
    {
        public int DownloadCount { get; set; }
        public int FavoriteCount { get; set; }
        public int CommentCount { get; set; }
        public double Rating { get; set; }
        public int RatingCount { get; set; }
    }

    /// <summary>
    /// Only the first version in the list feeds base model, version name and trained words, while
    /// Files and Images are taken from every version.
    /// </summary>
    private class CivitaiModelVersion
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? BaseModel { get; set; }
        public string[]? TrainedWords { get; set; }
        public List<CivitaiFile>? Files { get; set; }
        public List<CivitaiImage>? Images { get; set; }
    }

    private class CivitaiFile
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Size in kilobytes, copied unchanged into CivitaiFileSizeKb.
        /// </summary>
        public double SizeKb { get; set; }
        public string? DownloadUrl { get; set; }
    }

    private class CivitaiImage
    {
        public string? Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Nsfw { get; set; }
    }

    /// <summary>
    /// Filled from the validation request; only Username is read.
    /// </summary>
    private class CivitaiUser
    {
        public int Id { get; set; }
        public string? Username { get; set; }
        public string? Image { get; set; }
    }
}
