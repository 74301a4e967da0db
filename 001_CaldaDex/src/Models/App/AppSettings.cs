using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.ComponentModel;
using CaldaDex.Models.Account;
using CaldaDex.Services.Storage;
using CaldaDex.Services;

namespace CaldaDex.Models.App
{
    /// <summary>
    /// Application settings model containing all configurable options
    /// </summary>
    public class AppSettings : INotifyPropertyChanged
    {
        // Private backing fields
        private bool _setupComplete;
        /// <summary>
        /// Lookups take the first entry of each type, and OfType&lt;T&gt; also matches subclasses
        /// of T. Set and GetOrCreate keep one entry per type only if every addition goes through
        /// them.
        /// </summary>
        private List<IProviderAppSettings> _providerSettings = new List<IProviderAppSettings>();
        private NetworkType _currentNetworkType = NetworkType.Testnet;
        private string _stellarRpcServerTestnet = Environment.GetEnvironmentVariable("CALDADEX_STELLAR_RPC_URL") ?? "https://soroban-testnet.stellar.org";
        private string _stellarRpcServerMainnet = Environment.GetEnvironmentVariable("CALDADEX_STELLAR_RPC_URL") ?? "https://mainnet.sorobanrpc.com/";
        private string _stellarRpcAuthHeaderTestnet = "";
        private string _stellarRpcAuthValueTestnet = "";
        private string _stellarRpcAuthHeaderMainnet = "";
        private string _stellarRpcAuthValueMainnet = "";
        private string _theme = "Dark";
        private string _autoRefreshInterval = "1 minute";
        private bool _enableAutoRefresh = true;
        private bool _enableLogging = true;
        private bool _enableTelemetry = true;
        private bool _autoLockApplication = true;
        private bool _requireAuthentication = true;
        private long _transactionHistoryLookbackLedgers = 17000;
        private bool _useLocalTemplateSource = false;
        private string _localTemplateSourcePath = string.Empty;
        private bool _showIncompatibleOffers = false;
        private bool _startWithSystem = true;
        private string _debugLogFilePath = string.Empty;
        private string _llmEndpointUrl = Environment.GetEnvironmentVariable("CALDADEX_LLM_URL") ?? "http://llm.vendor.example:40803/v1/passthrough";
        private string _llmModelName = "/models/Qwen3-32B";
        private string _llmAuthHeaderName = "brilevo";
        private bool _agentOnboardingComplete = false;
private string _controlPlaneUrl = Environment.GetEnvironmentVariable("CALDADEX_CONTROL_PLANE_URL") ?? "https://cp.vendor.example";
        private string _cpAccessToken;
        private bool _enableMarketplace = true;
        private bool _enableYourServices = true;
        private bool _enableInfrastructure = true;
        private bool _enableWallet = true;
        /// <summary>
        /// Stored as the enum member's name, so the default is the string "Standard" rather than a
        /// number.
        /// </summary>
        private string _walletViewMode = nameof(CaldaDex.Models.Wallet.WalletViewMode.Standard);

        // Internal service references for saving
        [JsonIgnore]
        private ISecureStorage? _secureStorage;
        [JsonIgnore]
        private IMasterPasswordService? _masterPasswordService;

        /// <summary>
        /// Whether the initial setup has been completed
        /// </summary>
        [JsonPropertyName("setupComplete")]
        public bool SetupComplete
        {
            get => _setupComplete;
            set
            {
                // Every setter follows this pattern. SetProperty returns false for an equal value,
                // so assigning the current value neither notifies nor saves. The save task is
                // discarded, so the setter returns before the write finishes, and rapid changes
                // each start their own write of the whole object.
                if (SetProperty(ref _setupComplete, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Provider-specific settings stored as polymorphic list
        /// Excluded from JSON serialization - stored via ISecureStorage
        /// </summary>
        [JsonIgnore]
        public List<IProviderAppSettings> ProviderSettings
        {
            get => _providerSettings;
            // Null becomes an empty list so OfType lookups never meet null. This setter does not
            // save; the list is persisted only through the provider methods below.
            set => _providerSettings = value ?? new List<IProviderAppSettings>();
        }

        /// <summary>
        /// Current network type (Testnet/Mainnet)
        /// </summary>
        [JsonPropertyName("currentNetworkType")]
        public NetworkType CurrentNetworkType
        {
            get => _currentNetworkType;
            set
            {
                if (SetProperty(ref _currentNetworkType, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Stellar RPC server URL for Testnet
        /// </summary>
        [JsonPropertyName("stellarRpcServerTestnet")]
        public string StellarRpcServerTestnet
        {
            get => _stellarRpcServerTestnet;
            set
            {
                if (SetProperty(ref _stellarRpcServerTestnet, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Stellar RPC server URL for Mainnet
        /// </summary>
        [JsonPropertyName("stellarRpcServerMainnet")]
        public string StellarRpcServerMainnet
        {
            get => _stellarRpcServerMainnet;
            set
            {
                if (SetProperty(ref _stellarRpcServerMainnet, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Authorization header name for Testnet
        /// </summary>
        [JsonPropertyName("stellarRpcAuthHeaderTestnet")]
        public string StellarRpcAuthHeaderTestnet
        {
            get => _stellarRpcAuthHeaderTestnet;
            set
            {
                if (SetProperty(ref _stellarRpcAuthHeaderTestnet, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Authorization header value for Testnet
        /// </summary>
        [JsonPropertyName("stellarRpcAuthValueTestnet")]
        public string StellarRpcAuthValueTestnet
        {
            get => _stellarRpcAuthValueTestnet;
            set
            {
                if (SetProperty(ref _stellarRpcAuthValueTestnet, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Authorization header name for Mainnet
        /// </summary>
        [JsonPropertyName("stellarRpcAuthHeaderMainnet")]
        public string StellarRpcAuthHeaderMainnet
        {
            get => _stellarRpcAuthHeaderMainnet;
            set
            {
                if (SetProperty(ref _stellarRpcAuthHeaderMainnet, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Authorization header value for Mainnet
        /// </summary>
        [JsonPropertyName("stellarRpcAuthValueMainnet")]
        public string StellarRpcAuthValueMainnet
        {
            get => _stellarRpcAuthValueMainnet;
            set
            {
                if (SetProperty(ref _stellarRpcAuthValueMainnet, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Gets current Stellar RPC authorization (header name and value) as a tuple for the given network type.
        /// </summary>
        public (string headerName, string headerValue)? GetCurrentRpcAuth(NetworkType networkType)
        {
            // Any network value other than Testnet selects the Mainnet pair.
            var headerName = networkType == NetworkType.Testnet ? StellarRpcAuthHeaderTestnet : StellarRpcAuthHeaderMainnet;
            var headerValue = networkType == NetworkType.Testnet ? StellarRpcAuthValueTestnet : StellarRpcAuthValueMainnet;

            // Both parts must be non-blank. For example, a header name with an empty value returns
            // null, so a half-filled pair counts as no auth.
            if (string.IsNullOrWhiteSpace(headerName) || string.IsNullOrWhiteSpace(headerValue))
                return null;

            return (headerName, headerValue);
        }

        /// <summary>
        /// Theme preference: "Dark", "Light", or "System"
        /// </summary>
        [JsonPropertyName("theme")]
        public string Theme
        {
            get => _theme;
            set
            {
                if (SetProperty(ref _theme, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Auto-refresh interval: "30 seconds", "1 minute", "5 minutes", or "Manual"
        /// </summary>
        [JsonPropertyName("autoRefreshInterval")]
        public string AutoRefreshInterval
        {
            get => _autoRefreshInterval;
            set
            {
                // The setter accepts any string; the values listed above are not enforced here.
                if (SetProperty(ref _autoRefreshInterval, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether to enable auto-refresh functionality
        /// </summary>
        [JsonPropertyName("enableAutoRefresh")]
        public bool EnableAutoRefresh
        {
            get => _enableAutoRefresh;
            set
            {
                if (SetProperty(ref _enableAutoRefresh, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether to start the application with the system
        /// </summary>
        [JsonPropertyName("startWithSystem")]
        public bool StartWithSystem
        {
            get => _startWithSystem;
            set
            {
                if (SetProperty(ref _startWithSystem, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether to enable application logging
        /// </summary>
        [JsonPropertyName("enableLogging")]
        public bool EnableLogging
        {
            get => _enableLogging;
            set
            {
                if (SetProperty(ref _enableLogging, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether to enable telemetry data collection
        /// </summary>
        [JsonPropertyName("enableTelemetry")]
        public bool EnableTelemetry
        {
            get => _enableTelemetry;
            set
            {
                if (SetProperty(ref _enableTelemetry, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether to automatically lock the application after idle time
        /// </summary>
        [JsonPropertyName("autoLockApplication")]
        public bool AutoLockApplication
        {
            get => _autoLockApplication;
            set
            {
                if (SetProperty(ref _autoLockApplication, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether to require authentication on application startup
        /// </summary>
        [JsonPropertyName("requireAuthentication")]
        public bool RequireAuthentication
        {
            get => _requireAuthentication;
            set
            {
                if (SetProperty(ref _requireAuthentication, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// How many ledgers back to search recent transaction history.
        /// </summary>
        [JsonPropertyName("transactionHistoryLookbackLedgers")]
        public long TransactionHistoryLookbackLedgers
        {
            get => _transactionHistoryLookbackLedgers;
            set
            {
                // No range check is made. Zero or negative values are stored and saved as given.
                if (SetProperty(ref _transactionHistoryLookbackLedgers, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether user-selected local paths should be treated as default template source file paths.
        /// </summary>
        [JsonPropertyName("useLocalTemplateSource")]
        public bool UseLocalTemplateSource
        {
            get => _useLocalTemplateSource;
            set
            {
                if (SetProperty(ref _useLocalTemplateSource, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether to show offers that are incompatible with provider templates.
        /// When false (default), only compatible offers are displayed.
        /// </summary>
        [JsonPropertyName("showIncompatibleOffers")]
        public bool ShowIncompatibleOffers
        {
            get => _showIncompatibleOffers;
            set
            {
                if (SetProperty(ref _showIncompatibleOffers, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Local file path for template source when UseLocalTemplateSource is enabled.
        /// </summary>
        [JsonPropertyName("localTemplateSourcePath")]
        public string LocalTemplateSourcePath
        {
            get => _localTemplateSourcePath;
            set
            {
                if (SetProperty(ref _localTemplateSourcePath, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// File path for debug logging. If set, overrides the default logging path.
        /// </summary>
        [JsonPropertyName("debugLogFilePath")]
        public string DebugLogFilePath
        {
            get => _debugLogFilePath;
            set
            {
                if (SetProperty(ref _debugLogFilePath, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// LLM endpoint URL for the chat assistant.
        /// </summary>
        [JsonPropertyName("llmEndpointUrl")]
        public string LlmEndpointUrl
        {
            get => _llmEndpointUrl;
            set
            {
                if (SetProperty(ref _llmEndpointUrl, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// LLM model name to use in API requests.
        /// </summary>
        [JsonPropertyName("llmModelName")]
        public string LlmModelName
        {
            get => _llmModelName;
            set
            {
                if (SetProperty(ref _llmModelName, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Whether the user has completed the in-app agent onboarding walkthrough.
        /// </summary>
        [JsonPropertyName("agentOnboardingComplete")]
        public bool AgentOnboardingComplete
        {
            get => _agentOnboardingComplete;
            set
            {
                if (SetProperty(ref _agentOnboardingComplete, value))
                {
                    _ = SaveAsync();
                }
            }
        }

		/// <summary>
		/// Base URL for the control plane.
		/// </summary>
		[JsonPropertyName("controlPlaneUrl")]
		public string ControlPlaneUrl
		{
			get => _controlPlaneUrl;
			set
			{
				if (SetProperty(ref _controlPlaneUrl, value))
				{
					_ = SaveAsync();
				}
			}
		}

		/// <summary>
		/// Access token obtained from the control plane.
		/// </summary>
		[JsonPropertyName("cpAccessToken")]
		public string CpAccessToken
		{
			get => _cpAccessToken;
			set
			{
				if (SetProperty(ref _cpAccessToken, value))
				{
					_ = SaveAsync();
				}
			}
		}

		/// <summary>
		/// Whether the marketplace is enabled.
		/// </summary>
		[JsonPropertyName("enableMarketplace")]
		public bool EnableMarketplace
		{
			get => _enableMarketplace;
			set
			{
				if (SetProperty(ref _enableMarketplace, value))
				{
					_ = SaveAsync();
				}
			}
		}

		/// <summary>
		/// Whether the Your Services section is enabled.
		/// </summary>
		[JsonPropertyName("enableYourServices")]
		public bool EnableYourServices
		{
			get => _enableYourServices;
			set
			{
				if (SetProperty(ref _enableYourServices, value))
				{
					_ = SaveAsync();
				}
			}
		}

		/// <summary>
		/// Whether the Infrastructure section is enabled.
		/// </summary>
		[JsonPropertyName("enableInfrastructure")]
		public bool EnableInfrastructure
		{
			get => _enableInfrastructure;
			set
			{
				if (SetProperty(ref _enableInfrastructure, value))
				{
					_ = SaveAsync();
				}
			}
		}

		/// <summary>
		/// Whether the Wallet section is enabled.
		/// </summary>
		[JsonPropertyName("enableWallet")]
		public bool EnableWallet
		{
			get => _enableWallet;
			set
			{
				if (SetProperty(ref _enableWallet, value))
				{
					_ = SaveAsync();
				}
			}
		}

		/// <summary>
		/// Wallet view mode, e.g. "Standard".
		/// </summary>
		[JsonPropertyName("walletViewMode")]
		public string WalletViewMode
		{
			get => _walletViewMode;
			set
			{
				if (SetProperty(ref _walletViewMode, value))
				{
					_ = SaveAsync();
				}
			}
		}

		/// <summary>
		/// HTTP header name used for LLM API authentication.
		/// </summary>
		[JsonPropertyName("llmAuthHeaderName")]
		public string LlmAuthHeaderName
        {
            get => _llmAuthHeaderName;
            set
            {
                if (SetProperty(ref _llmAuthHeaderName, value))
                {
                    _ = SaveAsync();
                }
            }
        }

        /// <summary>
        /// Initializes the settings with dependencies for secure storage
        /// </summary>
        public void Initialize(ISecureStorage secureStorage, IMasterPasswordService masterPasswordService)
        {
            // Until this runs, SaveAsync does nothing, so setters only raise PropertyChanged.
            _secureStorage = secureStorage;
            _masterPasswordService = masterPasswordService;
        }

        /// <summary>
        /// Saves the current settings to encrypted storage
        /// </summary>
        private async Task SaveAsync()
        {
            // If a dependency or the master password is missing, the change stays in memory only.
            // A later successful save writes the whole object, which then includes the earlier
            // change.
            if (_secureStorage != null && _masterPasswordService != null)
            {
                // Only save when a master password is available
                var masterPassword = _masterPasswordService.GetMasterPassword();
                if (!string.IsNullOrEmpty(masterPassword))
                {
                    // The whole object is passed, so every save rewrites all base settings, not
                    // only the changed one.
                    await _secureStorage.StoreAppSettingsAsync(this);
                }
            }
        }

        /// <summary>
        /// Loads settings from encrypted storage
        /// </summary>
        public static async Task<AppSettings> LoadAsync(ISecureStorage secureStorage, IMasterPasswordService masterPasswordService)
        {
            // Require a master password before loading
            var masterPassword = masterPasswordService.GetMasterPassword();
            // This throws rather than falling back to defaults, so callers must obtain the master
            // password before loading.
            if (string.IsNullOrEmpty(masterPassword))
            {
                throw new InvalidOperationException("Master password is not set. Cannot load settings.");
            }

            // Load base settings
            var settings = await secureStorage.RetrieveAppSettingsAsync(null) ?? new AppSettings();
            // Initialize comes after retrieval. If retrieval fills the object through its property
            // setters, they find no storage attached and skip the save, so loading does not write
            // back once per property.
            settings.Initialize(secureStorage, masterPasswordService);

            // Load provider settings separately
            var providerSettings = await secureStorage.RetrieveAllProviderSettingsAsync();
            // Provider settings are ignored by JSON and kept apart from the base settings, so they
            // are fetched and assigned here on their own.
            settings._providerSettings = providerSettings;

            return settings;
        }

        /// <summary>
        /// Gets provider-specific settings by type
        /// </summary>
        public T? GetProviderSettings<T>() where T : class, IProviderAppSettings
        {
            // Returns null when no entry of type T exists.
            return ProviderSettings.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Gets or creates provider-specific settings with defaults
        /// </summary>
        public async Task<T> GetOrCreateProviderSettingsAsync<T>() where T : class, IProviderAppSettings, new()
        {
            var existing = ProviderSettings.OfType<T>().FirstOrDefault();
            if (existing != null)
            {
                return existing;
            }

            // Create default settings for the provider type
            var defaultSettings = new T();
            // The entry is added in memory first, so it is returned and visible even without
            // storage. Without storage it exists only in memory. Unlike SaveAsync, this path does
            // not check the master password.
            ProviderSettings.Add(defaultSettings);

            // Store to encrypted storage
            if (_secureStorage != null)
            {
                // The storage key is the entry's ProviderType string, not the CLR type T.
                await _secureStorage.StoreProviderSettingsAsync(defaultSettings.ProviderType, defaultSettings);
            }

            return defaultSettings;
        }

        /// <summary>
        /// Sets provider-specific settings
        /// </summary>
        public async Task SetProviderSettingsAsync<T>(T settings) where T : class, IProviderAppSettings
        {
            // Remove existing instance if present
            var existing = ProviderSettings.OfType<T>().FirstOrDefault();
            if (existing != null)
            {
                // Only the first match is removed. A subclass instance matched by OfType<T> is
                // replaced as well.
                ProviderSettings.Remove(existing);
            }

            // Add new instance
            ProviderSettings.Add(settings);

            // Store to encrypted storage
            if (_secureStorage != null)
            {
                await _secureStorage.StoreProviderSettingsAsync(settings.ProviderType, settings);
            }
        }

        /// <summary>
        /// Sets provider-specific settings (synchronous version for backwards compatibility)
        /// </summary>
        public void SetProviderSettings<T>(T settings) where T : class, IProviderAppSettings
        {
            // The list update runs before the first await, so it is complete when this returns.
            // The storage write may still be pending, and the caller cannot wait for it.
            _ = SetProviderSettingsAsync(settings);
        }

        /// <summary>
        /// Removes provider-specific settings
        /// </summary>
        public async Task RemoveProviderSettingsAsync<T>() where T : class, IProviderAppSettings
        {
            var existing = ProviderSettings.OfType<T>().FirstOrDefault();
            if (existing != null)
            {
                ProviderSettings.Remove(existing);

                // Remove from encrypted storage
                if (_secureStorage != null)
                {
                    // The delete is keyed by the removed instance's ProviderType, the same key Set
                    // and GetOrCreate store under.
                    await _secureStorage.DeleteProviderSettingsAsync(existing.ProviderType);
                }
            }
        }

        /// <summary>
        /// Removes provider-specific settings (synchronous version for backwards compatibility)
        /// </summary>
        public void RemoveProviderSettings<T>() where T : class, IProviderAppSettings
        {
            // Removal from the list is complete when this returns. The storage delete may still be
            // pending.
            _ = RemoveProviderSettingsAsync<T>();
        }

        /// <summary>
        /// Property changed event for INotifyPropertyChanged implementation
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Sets a property value and raises PropertyChanged if the value changed
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
        {
            // Default equality compares strings by value, so assigning identical text triggers no
            // notification and no save.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            // Handlers run synchronously before the setter starts its save.
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Raises the PropertyChanged event
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
