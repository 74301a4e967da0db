/*
 * Connects HuggingFace Spaces to the app's hosting-provider framework by supplying its display
 * text, the single "apikey" credential it needs, and the settings lifecycle for that token.
 * ValidateSettingsAsync checks only the token's format locally. StoreSettingsAsync and
 * ClearSettingsAsync write a HuggingFaceAppSettings object into the shared app settings and update
 * the in-memory _apiKey to match. LoadCredentialStatusAsync reads that object back to report
 * whether a token is present. File operations go through the injected HuggingFaceFileService
 * exposed as FileService.
 */
using CaldaDex.Models.Hosting;
using CaldaDex.Models.App;
using CaldaDex.Models.Tasks;
using CaldaDex.Models.Templates;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using NJsonSchema;
using Newtonsoft.Json;
using System.Linq;
using System.Text.RegularExpressions;

namespace CaldaDex.Services.Hosts.HuggingFace
{
    /// <summary>
    /// HuggingFace Spaces hosting provider implementation
    /// </summary>
    public class HuggingFaceHostingProvider : HostingProviderBase
    {
        /// <summary>
        /// Holds the token in memory. It is null after construction, set by StoreSettingsAsync and
        /// cleared by ClearSettingsAsync, and only when the app settings object exists.
        /// </summary>
        private string? _apiKey;
        private readonly IHostFileService _fileService;

        /// <summary>
        /// The parameter is the concrete HuggingFaceFileService, not IHostFileService, so the
        /// dependency container must be able to resolve that exact type.
        /// </summary>
        public HuggingFaceHostingProvider(
            ISecureStorage secureStorage,
            IMasterPasswordService masterPasswordService,
            IAppSettingsService appSettingsService,
            HuggingFaceFileService fileService,
            ILogger<HostingProviderBase> logger)
            : base(secureStorage, masterPasswordService, appSettingsService, logger)
        {
            _fileService = fileService;
        }

        public override IHostFileService FileService => _fileService;

        // Provider configuration
        public override string ProviderDisplayName => "HuggingFace Spaces";
        public override string ProviderDescription => "HuggingFace Spaces provides managed hosting for ML models and applications with automatic scaling.";
        public override string ProviderType => "HuggingFace";

        /// <summary>
        /// The "apikey" key matches the key LoadCredentialStatusAsync writes, and the pattern is
        /// the same one ValidateSettingsAsync enforces.
        /// </summary>
        public override List<CredentialField> GetRequiredCredentials()
        {
            return new List<CredentialField>
            {
                new CredentialField
                {
                    Key = "apikey",
                    DisplayName = "HuggingFace API Token",
                    Description = "Your HuggingFace API token with write access",
                    IsSecret = true,
                    ValidationPattern = @"^hf_[a-zA-Z0-9]{34}$",
                    Placeholder = "hf_..."
                }
            };
        }

        // Provider Settings Methods Implementation
        public override async Task<CredentialValidationResult> ValidateSettingsAsync(IProviderAppSettings settings)
        {
            // Validation is local only and sends no request. Any exception is turned into an
            // invalid result instead of propagating.
            try
            {
                // The "as" cast yields null both for a null argument and for another provider's
                // settings type, so both cases return this result.
                var hfSettings = settings as HuggingFaceAppSettings;
                if (hfSettings == null)
                {
                    return new CredentialValidationResult
                    {
                        IsValid = false,
                        Message = "Invalid settings type"
                    };
                }

                // Basic HuggingFace API token format validation
                if (string.IsNullOrEmpty(hfSettings.ApiToken))
                {
                    return new CredentialValidationResult
                    {
                        IsValid = false,
                        Message = "API token is required"
                    };
                }

                // The null-or-empty check above keeps a null token from reaching Regex.IsMatch.
                // The anchored pattern needs "hf_" followed by exactly 34 ASCII letters or digits
                // (3 + 34 = 37 characters), so a token with 33 or 35 characters after the prefix,
                // or one containing "-", fails.
                if (!Regex.IsMatch(hfSettings.ApiToken, @"^hf_[a-zA-Z0-9]{34}$"))
                {
                    return new CredentialValidationResult
                    {
                        IsValid = false,
                        Message = "Invalid API token format (must start with 'hf_' and be 37 characters)"
                    };
                }

                // The Details initializer adds an entry to the dictionary the result object
                // already holds; it does not assign a new one.
                return new CredentialValidationResult
                {
                    IsValid = true,
                    Message = "✅ API token validated successfully",
                    Details = { ["provider"] = "HuggingFace" }
                };
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to validate HuggingFace API token");
                return new CredentialValidationResult
                {
                    IsValid = false,
                    Message = $"Validation failed: {ex.Message}"
                };
            }
        }

        public override async Task StoreSettingsAsync(IProviderAppSettings settings)
        {
            // Unlike ValidateSettingsAsync, a wrong type here throws ArgumentException instead of
            // returning a failure result.
            var hfSettings = settings as HuggingFaceAppSettings;
            if (hfSettings == null)
            {
                throw new ArgumentException("Invalid settings type", nameof(settings));
            }

            try
            {
                // Store settings in app settings strongly typed structure
                var appSettings = _appSettingsService.Settings;
                // If Settings is null, nothing is stored, _apiKey keeps its old value, nothing is
                // logged, and the method still returns normally.
                if (appSettings != null)
                {
                    // Use the strongly typed setter
                    appSettings.SetProviderSettings(hfSettings);
                    
                    // Update internal service field
                    _apiKey = hfSettings.ApiToken;
                    
                    _logger?.LogInformation("HuggingFace API token stored in provider settings");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to store HuggingFace API token in provider settings");
                // "throw;" rethrows after logging and keeps the original stack trace.
                throw;
            }
        }

        public override Task<Dictionary<string, string>> LoadCredentialStatusAsync()
        {
            var status = new Dictionary<string, string>();
            
            try
            {
                // Load from app settings strongly typed structure
                var appSettings = _appSettingsService.Settings;
                // The null-conditional chain makes both a null Settings and absent HuggingFace
                // settings give "Not set" below.
                var hfSettings = appSettings?.GetProviderSettings<HuggingFaceAppSettings>();
                
                status["apikey"] = !string.IsNullOrEmpty(hfSettings?.ApiToken) ? "Set ✓" : "Not set";
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to load HuggingFace credential status from provider settings");
                // The "apikey" entry is always present in the result, even after a failure.
                status["apikey"] = "Error loading";
            }

            // The work is synchronous, so the dictionary is wrapped in a completed task.
            return Task.FromResult(status);
        }

        public override Task ClearSettingsAsync()
        {
            try
            {
                // Clear from app settings using strongly typed structure
                var appSettings = _appSettingsService.Settings;
                if (appSettings != null)
                {
                    // Create empty settings and set them to clear
                    var emptySettings = new HuggingFaceAppSettings
                    {
                        ApiToken = null
                    };
                    
                    // Clearing overwrites the stored settings with an object whose ApiToken is
                    // null, so LoadCredentialStatusAsync then reports "Not set".
                    appSettings.SetProviderSettings(emptySettings);
                    
                    // Clear internal service fields
                    _apiKey = null;
                    
                    _logger?.LogInformation("HuggingFace settings cleared from provider settings");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to clear HuggingFace settings from provider settings");
                throw;
            }
            
            return Task.CompletedTask;
        }

        #region Provider Methods
        public override Task<List<Offer>> SearchOffersAsync(SearchCriteria criteria)
        {
            throw new NotImplementedException();
        }

        public override StatusTask<Instance> CreateInstanceAsync(Offer offer, BrileVoTemplate template, string? machineAccountPublicKey = null)
        {
            throw new NotImplementedException();
        }

        public override Task<List<Instance>> ListInstancesAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public override Task<Instance?> GetInstanceAsync(string instanceId)
        {
            throw new NotImplementedException();
        }

        public override StatusTask<Instance> StartInstanceAsync(Instance instance, string signingKey, string? machineAccountPublicKey = null)
        {
            throw new NotImplementedException();
        }

        public override StatusTask<bool> StopInstanceAsync(Instance instance)
        {
            throw new NotImplementedException();
        }

        public override StatusTask<bool> DestroyInstanceAsync(Instance instance)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
