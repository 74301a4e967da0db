/*
 * Backs the settings page. Almost every property reads and writes a field of the AppSettings
 * object taken from the settings service during construction; while that object is null, getters
 * return a fixed default and setters return without raising notifications. Setters compare before
 * writing, then notify the property and any index or network-dependent twin. Some setters also
 * start side effects: applying the theme, replacing the process-wide Serilog logger, toggling OS
 * auto-start, or saving the LLM credential to secure storage. Index properties translate combo
 * positions to stored strings or numbers. Commands drive export, import and deletion of
 * secure-storage data through modal Avalonia windows.
 */
using System;
using System.Linq;
using Serilog;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CaldaDex.Services.Storage;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using System.Collections.Generic;
using ModelContextProtocol.Server;
using System.ComponentModel.DataAnnotations;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using System.Collections.ObjectModel;
using CaldaDex.Services.Hosts;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Hosts.PrivateVM;
using CaldaDex.Services.Hosts.Docker;
using CaldaDex.Services.AutoStart;
using CaldaDex.Services;
using CaldaDex.ViewModels.Settings;
using CaldaDex.ViewModels.Dialogs;
using CaldaDex.Views.Dialogs;

namespace CaldaDex.ViewModels;

[McpServerToolType]
public partial class SettingsViewModel : ViewModelBase, IDisposable, IRefreshable, IMcpControllable
{
    /// <summary>
    /// These fields hold the services from the main constructor. The parameterless constructor
    /// leaves them null, and every use below checks for null. Without them, the settings-backed
    /// properties show defaults and their setters do nothing.
    /// </summary>
    private readonly IAppSettingsService? _appSettingsService;
    private readonly ISecureStorage? _secureStorage;
    private readonly IMasterPasswordService? _masterPasswordService;
    /// <summary>
    /// Never null here: the main constructor throws on null and the parameterless one supplies an
    /// empty list, so InitializeProviderSettings can enumerate it without a check.
    /// </summary>
    private readonly IEnumerable<IHostingProvider> _deploymentProviders;
    private readonly Services.Library.HuggingFaceHubModelProvider? _huggingFaceHubProvider;
    private readonly Services.Library.CivitaiModelProvider? _civitaiProvider;
    private readonly IAutoStartService? _autoStartService;
    private readonly IThemeService? _themeService;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// Set once by LoadAppSettingsAsync. Every settings-backed getter and setter goes through it,
    /// so while it is null each getter falls back to its literal default and each setter exits
    /// early.
    /// </summary>
    private CaldaDex.Models.App.AppSettings? _appSettings;
    
    public override string PageName => "Settings";
    public override string PageDescription => "Application configuration";
    
    // IMcpControllable implementation
    public string McpAreaId => "settings";
    public string McpDescription => "Application settings - theme, network, auto-refresh, API keys, and data management";
    public string? McpParentAreaId => "app";
    
    // Reference to master password service for displaying password state
    public bool HasPasswordSet => _masterPasswordService?.HasMasterPassword ?? false;

    /// <summary>
    /// HuggingFace registration URL.
    /// </summary>
    public string HuggingFaceRegistrationLink => "https://huggingface.co/join";

    // ============ App Settings Properties ============
    
    /// <summary>
    /// Stellar RPC server endpoint — returns network-specific server (Testnet/Mainnet).
    /// Setting it updates the current network's public endpoint.
    /// </summary>
    public string StellarRpcServer
    {
        // Reads the slot for the current network. With no settings loaded it returns the testnet
        // default, and CurrentNetworkType itself also falls back to Testnet then.
        get
        {
            if (_appSettings == null)
                return "https://soroban-testnet.stellar.org";
            return CurrentNetworkType == Models.Account.NetworkType.Testnet
                ? _appSettings.StellarRpcServerTestnet
                : _appSettings.StellarRpcServerMainnet;
        }
        // Writes only the slot of the network selected at the moment of the call, so after
        // CurrentNetworkType flips the field shows the other slot's value. The notification raised
        // here names StellarRpcServer only.
        set
        {
            if (_appSettings == null) return;
            if (CurrentNetworkType == Models.Account.NetworkType.Testnet)
            {
                if (_appSettings.StellarRpcServerTestnet != value)
                {
                    _appSettings.StellarRpcServerTestnet = value;
                    OnPropertyChanged();
                }
            }
            else
            {
                if (_appSettings.StellarRpcServerMainnet != value)
                {
                    _appSettings.StellarRpcServerMainnet = value;
                    OnPropertyChanged();
                }
            }
        }
    }

    /// <summary>
    /// Stellar RPC server endpoint (Testnet).
    /// </summary>
    public string StellarRpcServerTestnet
    {
        // Edits the testnet endpoint directly, whichever network is current, so both endpoints can
        // be edited without switching networks.
        get => _appSettings?.StellarRpcServerTestnet ?? "https://soroban-testnet.stellar.org";
        set
        {
            if (_appSettings != null && _appSettings.StellarRpcServerTestnet != value)
            {
                _appSettings.StellarRpcServerTestnet = value;
                OnPropertyChanged();
                // Raised even when Mainnet is current. StellarRpcServer's getter then returns its
                // unchanged value, so the extra notice only costs a re-read.
                OnPropertyChanged(nameof(StellarRpcServer));
            }
        }
    }

    /// <summary>
    /// Stellar RPC server endpoint (Mainnet).
    /// </summary>
    public string StellarRpcServerMainnet
    {
        get => _appSettings?.StellarRpcServerMainnet ?? "https://soroban-mainnet.stellar.org";
        set
        {
            if (_appSettings != null && _appSettings.StellarRpcServerMainnet != value)
            {
                _appSettings.StellarRpcServerMainnet = value;
                OnPropertyChanged();
                // Same pairing as the testnet setter: the per-network property and the
                // network-routed StellarRpcServer are both announced.
                OnPropertyChanged(nameof(StellarRpcServer));
            }
        }
    }
    
    /// <summary>
    /// Optional auth header name for RPC authentication — returns network-specific value.
    /// </summary>
    public string StellarRpcAuthHeader
    {
        // Uses the same per-network routing as StellarRpcServer, with an empty string as the value
        // when no settings are loaded.
        get
        {
            if (_appSettings == null)
                return "";
            return CurrentNetworkType == Models.Account.NetworkType.Testnet
                ? _appSettings.StellarRpcAuthHeaderTestnet
                : _appSettings.StellarRpcAuthHeaderMainnet;
        }
        // Writes the header name of the network that is current at the time of the call; the other
        // network keeps its own header name.
        set
        {
            if (_appSettings == null) return;
            if (CurrentNetworkType == Models.Account.NetworkType.Testnet)
            {
                if (_appSettings.StellarRpcAuthHeaderTestnet != value)
                {
                    _appSettings.StellarRpcAuthHeaderTestnet = value;
                    OnPropertyChanged();
                }
            }
            else
            {
                if (_appSettings.StellarRpcAuthHeaderMainnet != value)
                {
                    _appSettings.StellarRpcAuthHeaderMainnet = value;
                    OnPropertyChanged();
                }
            }
        }
    }
    
    /// <summary>
    /// Optional auth header value for RPC authentication — returns network-specific value.
    /// </summary>
    public string StellarRpcAuthValue
    {
        // The header value follows the same split, so Testnet and Mainnet can carry different
        // credentials. CurrentNetworkType's setter re-announces both header properties when the
        // network flips.
        get
        {
            if (_appSettings == null)
                return "";
            return CurrentNetworkType == Models.Account.NetworkType.Testnet
                ? _appSettings.StellarRpcAuthValueTestnet
                : _appSettings.StellarRpcAuthValueMainnet;
        }
        // As with the header name, an unchanged value raises nothing, and with no settings the
        // write is dropped.
        set
        {
            if (_appSettings == null) return;
            if (CurrentNetworkType == Models.Account.NetworkType.Testnet)
            {
                if (_appSettings.StellarRpcAuthValueTestnet != value)
                {
                    _appSettings.StellarRpcAuthValueTestnet = value;
                    OnPropertyChanged();
                }
            }
            else
            {
                if (_appSettings.StellarRpcAuthValueMainnet != value)
                {
                    _appSettings.StellarRpcAuthValueMainnet = value;
                    OnPropertyChanged();
                }
            }
        }
    }
    
    /// <summary>
    /// The description lists the eight canonical names. Any other string still passes through
    /// NormalizeTheme unchanged and is stored.
    /// </summary>
    [McpEditable("theme", "Application theme: Light, Dark, Amoled, Auto, Deuteranopia, Protanopia, Tritanopia, EasyView")]
    [McpState("theme", "Current application theme")]
    public string Theme
    {
        // Falls back to Dark only while settings are missing. An empty string stored in the
        // settings is returned as is.
        get => _appSettings?.Theme ?? "Dark";
        set
        {
            // Normalized before the comparison, so writing "dark" while Dark is stored is a no-op
            // rather than a casing change.
            var canonical = NormalizeTheme(value);
            if (_appSettings != null && _appSettings.Theme != canonical)
            {
                _appSettings.Theme = canonical;
                // Applied before the notifications are raised. With no theme service, the value is
                // still stored and announced, but nothing applies it.
                _themeService?.ApplyTheme(canonical);
                OnPropertyChanged();
                // ThemeIndex is derived from Theme, so it is re-announced here. The ThemeIndex
                // setter relies on this instead of raising its own notification.
                OnPropertyChanged(nameof(ThemeIndex));
            }
        }
    }

    /// <summary>
    /// Maps a theme name to its canonical casing by case-insensitive comparison with
    /// _canonicalThemes. For example, "amoled" becomes "Amoled", null or empty becomes "Dark", and
    /// an unknown name such as "Solar" is returned unchanged.
    /// </summary>
    private static string NormalizeTheme(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "Dark";
        foreach (var canonical in _canonicalThemes)
            if (string.Equals(value, canonical, StringComparison.OrdinalIgnoreCase))
                return canonical;
        return value;
    }

    /// <summary>
    /// The accepted theme names. Both ThemeIndex switches use the same order, positions 0 to 7, so
    /// all three lists must change together.
    /// </summary>
    private static readonly string[] _canonicalThemes =
    {
        "Light", "Dark", "Amoled",
        "Auto", "Deuteranopia", "Protanopia",
        "Tritanopia", "EasyView"
    };
    
    public int ThemeIndex
    {
        // A stored theme outside the eight names maps to 0, the Light position. A stored "Solar"
        // therefore shows as Light while Theme still returns "Solar".
        get => Theme switch
        {
            "Light" => 0,
            "Dark" => 1,
            "Amoled" => 2,
            "Auto" => 3,
            "Deuteranopia" => 4,
            "Protanopia" => 5,
            "Tritanopia" => 6,
            "EasyView" => 7,
            _ => 0
        };
        set
        {
            // Out-of-range indexes, such as -1, fall back to Light, so writing one of them
            // switches the theme to Light.
            var newTheme = value switch
            {
                0 => "Light",
                1 => "Dark",
                2 => "Amoled",
                3 => "Auto",
                4 => "Deuteranopia",
                5 => "Protanopia",
                6 => "Tritanopia",
                7 => "EasyView",
                _ => "Light"
            };
            // Routed through Theme, so normalization, ApplyTheme and both notifications happen in
            // one place.
            if (Theme != newTheme)
            {
                Theme = newTheme;
                // Choosing EasyView also forces the Simplified wallet view, which raises
                // FeatureToggleChanged. Choosing another theme afterwards leaves the wallet view
                // as it is.
                if (newTheme == "EasyView")
                {
                    WalletViewMode = "Simplified";
                }
            }
        }
    }
    
    /// <summary>
    /// Each of the four Enable* toggles raises FeatureToggleChanged after its own notification, so
    /// listeners that re-read all toggles see the new value.
    /// </summary>
    [McpEditable("enable_marketplace", "Enable or disable the Marketplace navigation section")]
    [McpState("enable_marketplace", "Whether the Marketplace navigation section is enabled")]
    public bool EnableMarketplace
    {
        get => _appSettings?.EnableMarketplace ?? true;
        set
        {
            if (_appSettings != null && _appSettings.EnableMarketplace != value)
            {
                _appSettings.EnableMarketplace = value;
                OnPropertyChanged();
                // The event carries no data; handlers must read the toggle properties themselves.
                FeatureToggleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    [McpEditable("enable_your_services", "Enable or disable the Your Services navigation section")]
    [McpState("enable_your_services", "Whether the Your Services navigation section is enabled")]
    public bool EnableYourServices
    {
        get => _appSettings?.EnableYourServices ?? true;
        set
        {
            if (_appSettings != null && _appSettings.EnableYourServices != value)
            {
                _appSettings.EnableYourServices = value;
                OnPropertyChanged();
                FeatureToggleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    [McpEditable("enable_infrastructure", "Enable or disable the Infrastructure navigation section")]
    [McpState("enable_infrastructure", "Whether the Infrastructure navigation section is enabled")]
    public bool EnableInfrastructure
    {
        get => _appSettings?.EnableInfrastructure ?? true;
        set
        {
            if (_appSettings != null && _appSettings.EnableInfrastructure != value)
            {
                _appSettings.EnableInfrastructure = value;
                OnPropertyChanged();
                FeatureToggleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    [McpEditable("enable_wallet", "Enable or disable the Wallet navigation section")]
    [McpState("enable_wallet", "Whether the Wallet navigation section is enabled")]
    public bool EnableWallet
    {
        get => _appSettings?.EnableWallet ?? true;
        set
        {
            if (_appSettings != null && _appSettings.EnableWallet != value)
            {
                _appSettings.EnableWallet = value;
                OnPropertyChanged();
                FeatureToggleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    [McpEditable("wallet_view_mode", "Wallet view mode: 'Standard' or 'Simplified'")]
    [McpState("wallet_view_mode", "Current wallet view mode: 'Standard' or 'Simplified'")]
    public string WalletViewMode
    {
        get => _appSettings?.WalletViewMode ?? "Standard";
        set
        {
            // Matches the two known modes case-insensitively and stores their canonical spelling.
            // Any other text, such as "Compact", is stored verbatim; WalletViewModeIndex then
            // reads it as Standard, and the simplified flag is set to false.
            var normalized = string.Equals(value, "Simplified", System.StringComparison.OrdinalIgnoreCase) ? "Simplified" : string.Equals(value, "Standard", System.StringComparison.OrdinalIgnoreCase) ? "Standard" : value;
            if (_appSettings != null && _appSettings.WalletViewMode != normalized)
            {
                _appSettings.WalletViewMode = normalized;
                // The static ViewLocator flag is set before both notifications, so their handlers
                // already see the new mode.
                ViewLocator.IsSimplifiedMode = normalized == "Simplified";
                OnPropertyChanged();
                FeatureToggleChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public int WalletViewModeIndex
    {
        // Only the exact string "Simplified" yields 1; every other stored value reads as 0.
        get => WalletViewMode == "Simplified" ? 1 : 0;
        set
        {
            // Any index other than 1, including -1, selects Standard.
            var mode = value == 1 ? "Simplified" : "Standard";
            if (WalletViewMode != mode)
            {
                WalletViewMode = mode;
                // WalletViewMode's setter announces only itself, so the index notification is
                // raised here.
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Raised by the four Enable* setters, by the WalletViewMode setter and by
    /// LoadAppSettingsAsync.
    /// </summary>
    public event EventHandler? FeatureToggleChanged;
    
    [McpState("auto_refresh_interval", "Auto-refresh interval setting (30 seconds, 1 minute, 5 minutes, Never)")]
    public string AutoRefreshInterval
    {
        // Stored as display text. The index property below maps exactly four strings.
        get => _appSettings?.AutoRefreshInterval ?? "1 minute";
        set
        {
            if (_appSettings != null && _appSettings.AutoRefreshInterval != value)
            {
                _appSettings.AutoRefreshInterval = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AutoRefreshIntervalIndex));
            }
        }
    }
    
    public int AutoRefreshIntervalIndex
    {
        // Unknown text falls back to index 1, which matches the default "1 minute".
        get => AutoRefreshInterval switch
        {
            "30 seconds" => 0,
            "1 minute" => 1,
            "5 minutes" => 2,
            "Never" => 3,
            _ => 1
        };
        set
        {
            // Index 3 stores the string "Never" as the interval. EnableAutoRefresh is a separate
            // flag and is not changed here.
            var newInterval = value switch
            {
                0 => "30 seconds",
                1 => "1 minute",
                2 => "5 minutes",
                3 => "Never",
                _ => "1 minute"
            };
            if (AutoRefreshInterval != newInterval)
            {
                // AutoRefreshInterval's setter raises both its own notification and the index
                // notification, so none is needed here.
                AutoRefreshInterval = newInterval;
            }
        }
    }

    [McpState("enable_auto_refresh", "Whether auto-refresh is enabled")]
    public bool EnableAutoRefresh
    {
        get => _appSettings?.EnableAutoRefresh ?? true;
        set
        {
            if (_appSettings != null && _appSettings.EnableAutoRefresh != value)
            {
                _appSettings.EnableAutoRefresh = value;
                OnPropertyChanged();
            }
        }
    }
    
    [McpState("start_with_system", "Whether the app launches on OS startup")]
    public bool StartWithSystem
    {
        get => _appSettings?.StartWithSystem ?? true;
        set
        {
            if (_appSettings != null && _appSettings.StartWithSystem != value)
            {
                _appSettings.StartWithSystem = value;
                OnPropertyChanged();
                // Started without awaiting. The stored flag changes at once while the OS
                // registration runs in the background; a failure there is only logged and the
                // stored flag is not reverted.
                _ = ApplyAutoStartSettingAsync(value);
            }
        }
    }

    /// <summary>
    /// Returns at once when no auto-start service was given, so the preference is then stored
    /// without any change to the system.
    /// </summary>
    private async Task ApplyAutoStartSettingAsync(bool enabled)
    {
        if (_autoStartService == null)
            return;

        try
        {
            if (enabled)
                await _autoStartService.EnableAutoStartAsync();
            else
                await _autoStartService.DisableAutoStartAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply auto-start setting");
        }
    }
    
    public bool EnableLogging
    {
        get => _appSettings?.EnableLogging ?? true;
        set
        {
            if (_appSettings != null && _appSettings.EnableLogging != value)
            {
                _appSettings.EnableLogging = value;
                OnPropertyChanged();
            }
        }
    }
    
    public bool EnableTelemetry
    {
        get => _appSettings?.EnableTelemetry ?? true;
        set
        {
            if (_appSettings != null && _appSettings.EnableTelemetry != value)
            {
                _appSettings.EnableTelemetry = value;
                OnPropertyChanged();
            }
        }
    }
    
    public bool AutoLockApplication
    {
        get => _appSettings?.AutoLockApplication ?? true;
        set
        {
            if (_appSettings != null && _appSettings.AutoLockApplication != value)
            {
                _appSettings.AutoLockApplication = value;
                OnPropertyChanged();
            }
        }
    }
    
    public bool RequireAuthentication
    {
        get => _appSettings?.RequireAuthentication ?? true;
        set
        {
            if (_appSettings != null && _appSettings.RequireAuthentication != value)
            {
                _appSettings.RequireAuthentication = value;
                OnPropertyChanged();
            }
        }
    }
    
    public long TransactionHistoryLookbackLedgers
    {
        // The 17000 default applies only while settings are missing. It is not one of the five
        // preset values that the index setter writes.
        get => _appSettings?.TransactionHistoryLookbackLedgers ?? 17000L;
        set
        {
            if (_appSettings != null && _appSettings.TransactionHistoryLookbackLedgers != value)
            {
                _appSettings.TransactionHistoryLookbackLedgers = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TransactionHistoryLookbackIndex));
            }
        }
    }

    public int TransactionHistoryLookbackIndex
    {
        // Buckets any ledger count into five positions by upper bound. The default 17000 falls
        // under 20000 and shows as 2, 5001 shows as 1, and anything above 40000 shows as 4.
        get => TransactionHistoryLookbackLedgers switch
        {
            <= 5000 => 0,
            <= 10000 => 1,
            <= 20000 => 2,
            <= 40000 => 3,
            _ => 4
        };
        set
        {
            // Each preset lands inside its own bucket, so a round trip holds: index 2 writes
            // 17280, which the getter reads back as 2 because 17280 <= 20000, and index 3 writes
            // 34560, which reads back as 3. Unknown indexes write 17280.
            long newValue = value switch
            {
                0 => 4320,
                1 => 8640,
                2 => 17280,
                3 => 34560,
                4 => 120960,
                _ => 17280
            };
            // The ledger setter compares before writing and raises both notifications, so
            // selecting the current preset again changes nothing.
            TransactionHistoryLookbackLedgers = newValue;
        }
    }

    [McpEditable("use_local_template_source", "Enable loading templates from a local file instead of remote catalog (for development)")]
    public bool UseLocalTemplateSource
    {
        get => _appSettings?.UseLocalTemplateSource ?? false;
        set
        {
            if (_appSettings != null && _appSettings.UseLocalTemplateSource != value)
            {
                _appSettings.UseLocalTemplateSource = value;
                OnPropertyChanged();
            }
        }
    }
    
    [McpEditable("local_template_source_path", "Path to local templates.json file for development testing")]
    public string LocalTemplateSourcePath
    {
        get => _appSettings?.LocalTemplateSourcePath ?? string.Empty;
        set
        {
            if (_appSettings != null && _appSettings.LocalTemplateSourcePath != value)
            {
                _appSettings.LocalTemplateSourcePath = value;
                OnPropertyChanged();
            }
        }
    }

    [McpEditable("control_plane_url", "URL of the Control Plane API for cluster.example cluster management (e.g. https://admin.cluster.example)")]
    public string ControlPlaneUrl
    {
        get => _appSettings?.ControlPlaneUrl ?? string.Empty;
        set
        {
            if (_appSettings != null && _appSettings.ControlPlaneUrl != value)
            {
                _appSettings.ControlPlaneUrl = value;
                OnPropertyChanged();
            }
        }
    }
    
    [McpEditable("debug_log_file_path", "Path to an additional debug log file")]
    public string DebugLogFilePath
    {
        get => _appSettings?.DebugLogFilePath ?? string.Empty;
        set
        {
            if (_appSettings != null && _appSettings.DebugLogFilePath != value)
            {
                _appSettings.DebugLogFilePath = value;
                OnPropertyChanged();
                // Every change to this value rebuilds the process-wide logger at once. Clearing
                // the path also triggers a rebuild, which leaves only the default sinks.
                ReconfigureDebugLogging(value);
            }
        }
    }
    
    /// <summary>
    /// Default log directory path
    /// </summary>
    public string DefaultLogDirectory => System.IO.Path.GetFullPath("logs");
    
    /// <summary>
    /// Opens the log directory in the system's file explorer
    /// </summary>
    [RelayCommand]
    private void OpenLogDirectory()
    {
        try
        {
            // DefaultLogDirectory resolves "logs" against the current working directory. That is
            // the same relative folder the rolling file sink in ReconfigureDebugLogging writes to.
            var logDir = DefaultLogDirectory;
            if (!System.IO.Directory.Exists(logDir))
            {
                // Created first, so the shell has a folder to open even before any log file
                // exists.
                System.IO.Directory.CreateDirectory(logDir);
            }
            // UseShellExecute makes the OS shell open the folder in its file browser. Without it,
            // Process.Start would try to run the directory as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(logDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the user sees no message.
            _logger?.LogError(ex, "Failed to open log directory");
        }
    }
    
    // The logger the last ReconfigureDebugLogging made, disposed when the next one replaces it.
    private static Serilog.Core.Logger? _reconfiguredLogger;

    /// <summary>
    /// Reconfigures Serilog logging with the new debug path while preserving the default log dir
    /// </summary>
    private void ReconfigureDebugLogging(string debugLogPath)
    {
        try
        {
            // The base configuration writes every level to the console, debugger output and a
            // daily rolling file under the relative logs folder. Each file is capped at 1024 *
            // 1024 * 1024 bytes, which is 1 GiB, and at most 31 files are kept.
            var loggerConfig = new Serilog.LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    "logs/brilevo-.txt",
                    rollingInterval: Serilog.RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    retainedFileCountLimit: 31);
            
            // A blank path adds no extra sink, so the rebuilt logger has the default sinks only.
            if (!string.IsNullOrWhiteSpace(debugLogPath))
            {
                // GetDirectoryName returns an empty string for a bare file name such as debug.txt.
                // The directory step is then skipped, and the file goes into the working
                // directory.
                var dir = System.IO.Path.GetDirectoryName(debugLogPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    // CreateDirectory does nothing if the folder already exists. If it throws, the
                    // catch below runs before Log.Logger is assigned, so the current logger stays
                    // installed.
                    System.IO.Directory.CreateDirectory(dir);
                }
                // The extra sink has no rolling interval, so debug output goes to the single named
                // file. It uses the same size and retention limits as the default sink.
                loggerConfig = loggerConfig.WriteTo.File(
                    debugLogPath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    retainedFileCountLimit: 31);
            }
            
            // This replaces the static Serilog logger for the whole process, not just for this
            // view model.
            // Only a logger made by an earlier reconfigure is disposed: the startup logger stays
            // open, since the app's ILogger provider writes through it.
            var previous = _reconfiguredLogger;
            // The new logger is installed before the old one is disposed, so Log.Logger never
            // points at a disposed logger. _reconfiguredLogger is static, so every instance of
            // this view model shares this chain.
            Serilog.Log.Logger = _reconfiguredLogger = loggerConfig.CreateLogger();
            // Disposing a Serilog logger flushes and closes the file sinks of the replaced
            // configuration.
            previous?.Dispose();
            _logger?.LogInformation("Debug logging reconfigured. Path: {DebugLogPath}", string.IsNullOrWhiteSpace(debugLogPath) ? "(default only)" : debugLogPath);
        }
        catch (Exception ex)
        {
            // The earlier logger remains in place, and the failing path is recorded with the
            // exception.
            _logger?.LogError(ex, "Failed to reconfigure debug logging to {Path}", debugLogPath);
        }
    }
    
    [McpEditable("llm_endpoint_url", "LLM API endpoint URL")]
    public string LlmEndpointUrl
    {
        get => _appSettings?.LlmEndpointUrl ?? "";
        set
        {
            if (_appSettings != null && _appSettings.LlmEndpointUrl != value)
            {
                _appSettings.LlmEndpointUrl = value;
                OnPropertyChanged();
            }
        }
    }
    
    [McpEditable("llm_model_name", "LLM model identifier")]
    public string LlmModelName
    {
        get => _appSettings?.LlmModelName ?? "Qwen/Qwen2.5-72B-Instruct";
        set
        {
            if (_appSettings != null && _appSettings.LlmModelName != value)
            {
                _appSettings.LlmModelName = value;
                OnPropertyChanged();
            }
        }
    }
    
    [McpEditable("llm_auth_header_name", "Auth header name for LLM endpoint")]
    public string LlmAuthHeaderName
    {
        get => _appSettings?.LlmAuthHeaderName ?? "brilevo";
        set
        {
            if (_appSettings != null && _appSettings.LlmAuthHeaderName != value)
            {
                _appSettings.LlmAuthHeaderName = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Written to secure storage by LoadLlmAuthValueAsync whenever no credential is stored there,
    /// so it becomes the stored value the first time settings load without one.
    /// </summary>
    private const string DefaultLlmAuthHeaderValue = "<LLM_AUTH_TOKEN>";
    
    /// <summary>
    /// Held in this field rather than in AppSettings; the value persists in secure storage under
    /// the key LlmAgent.
    /// </summary>
    private string _llmAuthHeaderValue = "";
    public string LlmAuthHeaderValue
    {
        get => _llmAuthHeaderValue;
        set
        {
            if (_llmAuthHeaderValue != value)
            {
                _llmAuthHeaderValue = value;
                OnPropertyChanged();
                // Each change starts its own save without awaiting it, and a failure is only
                // logged, so after an error the field and storage can differ.
                _ = SaveLlmAuthValueAsync(value);
            }
        }
    }

    private async Task SaveLlmAuthValueAsync(string value)
    {
        if (_secureStorage == null) return;
        try
        {
            // Blank or whitespace input deletes the stored credential instead of storing
            // whitespace. The next LoadLlmAuthValueAsync then finds nothing and writes
            // DefaultLlmAuthHeaderValue back.
            if (string.IsNullOrWhiteSpace(value))
                await _secureStorage.DeleteProviderCredentialAsync("LlmAgent");
            else
                await _secureStorage.StoreProviderCredentialAsync("LlmAgent", value);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to save LLM auth value to secure storage");
        }
    }

    private async Task LoadLlmAuthValueAsync()
    {
        if (_secureStorage == null) return;
        try
        {
            var value = await _secureStorage.RetrieveProviderCredentialAsync("LlmAgent");
            if (string.IsNullOrWhiteSpace(value))
            {
                // An absent or blank credential is replaced by the default constant, which is also
                // written back so storage and the field agree.
                value = DefaultLlmAuthHeaderValue;
                await _secureStorage.StoreProviderCredentialAsync("LlmAgent", value);
            }
            // Assigned to the field directly, bypassing the setter, so loading does not start a
            // save back to secure storage.
            _llmAuthHeaderValue = value;
            OnPropertyChanged(nameof(LlmAuthHeaderValue));
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load LLM auth value from secure storage");
        }
    }
    
    /// <summary>
    /// Gets or sets the current network type (Testnet or Mainnet)
    /// </summary>
    [McpState("current_network", "Current Stellar network type (Testnet or Mainnet)")]
    public NetworkType CurrentNetworkType
    {
        // Testnet is the fallback when settings are missing. That fallback also decides which
        // slots the per-network RPC properties read.
        get => _appSettings?.CurrentNetworkType ?? Models.Account.NetworkType.Testnet;
        set
        {
            if (_appSettings != null && _appSettings.CurrentNetworkType != value)
            {
                _appSettings.CurrentNetworkType = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CurrentNetworkTypeIndex));
                // Every property whose getter branches on the network is re-announced, so bound
                // fields swap to the other network's stored values.
                OnPropertyChanged(nameof(StellarRpcServer));
                OnPropertyChanged(nameof(StellarRpcAuthHeader));
                OnPropertyChanged(nameof(StellarRpcAuthValue));
                // Raised last, after all notifications, and carries the new network.
                NetworkTypeChanged?.Invoke(this, value);
            }
        }
    }
    
    /// <summary>
    /// Event fired when network type changes
    /// </summary>
    public event EventHandler<NetworkType>? NetworkTypeChanged;
    
    /// <summary>
    /// Network type index for UI binding (0 = Testnet, 1 = Mainnet)
    /// </summary>
    public int CurrentNetworkTypeIndex
    {
        // Any value other than Testnet reads as 1.
        get => CurrentNetworkType == Models.Account.NetworkType.Testnet ? 0 : 1;
        set
        {
            // Only 0 selects Testnet. Index 1, and any other index including -1, selects Mainnet.
            var newValue = value == 0 ? Models.Account.NetworkType.Testnet : Models.Account.NetworkType.Mainnet;
            if (CurrentNetworkType != newValue)
            {
                // The CurrentNetworkType setter raises the CurrentNetworkTypeIndex notification
                // itself.
                CurrentNetworkType = newValue;
            }
        }
    }

    // Provider Settings (observable collection for UI binding)
    [McpState("provider_settings", "List of hosting provider settings (Vast.ai, Private VM, Docker)")]
    public ObservableCollection<ProviderSettingsViewModelBase> ProviderSettings { get; } = new();

    // Model Provider Settings (observable collection for UI binding)
    [McpState("model_provider_settings", "List of model provider settings (HuggingFace, Civitai)")]
    public ObservableCollection<ViewModelBase> ModelProviderSettings { get; } = new();

    // Password Visibility Control
    [ObservableProperty]
    private bool _isPasswordVisible = false;
    
    /// <summary>
    /// Leaves every service null and the provider list empty. Neither collection is filled and no
    /// settings are loaded, so all settings-backed properties show their defaults.
    /// </summary>
    public SettingsViewModel()
    {
        _deploymentProviders = new List<IHostingProvider>();
    }

    public SettingsViewModel(
        IAppSettingsService appSettingsService,
        ISecureStorage secureStorage,
        IMasterPasswordService masterPasswordService,
        IEnumerable<IHostingProvider> deploymentProviders,
        IAutoStartService? autoStartService = null,
        IThemeService? themeService = null,
        Services.Library.HuggingFaceHubModelProvider? huggingFaceHubProvider = null,
        Services.Library.CivitaiModelProvider? civitaiProvider = null,
        ILogger<SettingsViewModel>? logger = null)
    {
        _appSettingsService = appSettingsService;
        _secureStorage = secureStorage;
        _masterPasswordService = masterPasswordService;
        // Only a null provider list is rejected; the other services are stored as given and
        // null-checked where they are used.
        _deploymentProviders = deploymentProviders ?? throw new ArgumentNullException(nameof(deploymentProviders));
        _autoStartService = autoStartService;
        _huggingFaceHubProvider = huggingFaceHubProvider;
        _civitaiProvider = civitaiProvider;
        _themeService = themeService;
        _logger = logger;
        
        // Subscribe to master password changes to update UI
        if (_masterPasswordService != null)
        {
            // Keeps HasPasswordSet in step when the password is set or cleared outside this page.
            // Dispose removes this handler.
            _masterPasswordService.MasterPasswordChanged += OnMasterPasswordChanged;
        }

        // Initialize provider settings ViewModels
        InitializeProviderSettings();
        
        // Initialize model provider settings ViewModels
        InitializeModelProviderSettings();
        
        // Runs last, after both collections are filled. The returned Task is already complete,
        // because the method works synchronously apart from the credential load it starts.
        LoadAppSettingsAsync();
    }
    
    /// <summary>
    /// Refresh hook; only waits briefly
    /// </summary>
    public async Task RefreshAsync()
    {
        // Delays one second and re-reads nothing, so settings changed elsewhere after construction
        // are not picked up by this call.
        await Task.Delay(1000);
    }
    
    /// <summary>
    /// Returns a completed Task. All work is synchronous except LoadLlmAuthValueAsync, which is
    /// started and not awaited.
    /// </summary>
    private Task LoadAppSettingsAsync()
    {
        try
        {
            // Get settings from the singleton service
            _appSettings = _appSettingsService?.Settings;
            
            if (_appSettings == null)
            {
                // With no settings at this point, every property keeps its default from then on,
                // because nothing else in this class reads Settings again.
                _logger?.LogDebug("App settings not yet loaded in singleton");
                return Task.CompletedTask;
            }
            
            // Apply loaded theme to UI
            if (!string.IsNullOrEmpty(_appSettings.Theme))
            {
                // Applies the stored theme without NormalizeTheme. An empty theme skips the call,
                // leaving the current UI theme in place.
                _themeService?.ApplyTheme(_appSettings.Theme);
            }
            
            _logger?.LogDebug("App settings loaded from singleton service");
            
            // Notify all properties changed
            OnPropertyChanged(nameof(CurrentNetworkType));
            OnPropertyChanged(nameof(CurrentNetworkTypeIndex));
            OnPropertyChanged(nameof(StellarRpcServer));
            OnPropertyChanged(nameof(StellarRpcServerTestnet));
            OnPropertyChanged(nameof(StellarRpcServerMainnet));
            OnPropertyChanged(nameof(StellarRpcAuthHeader));
            OnPropertyChanged(nameof(StellarRpcAuthValue));
            OnPropertyChanged(nameof(Theme));
            OnPropertyChanged(nameof(ThemeIndex));
            OnPropertyChanged(nameof(AutoRefreshInterval));
            OnPropertyChanged(nameof(AutoRefreshIntervalIndex));
            OnPropertyChanged(nameof(EnableAutoRefresh));
            OnPropertyChanged(nameof(StartWithSystem));
            OnPropertyChanged(nameof(EnableLogging));
            OnPropertyChanged(nameof(EnableTelemetry));
            OnPropertyChanged(nameof(AutoLockApplication));
            OnPropertyChanged(nameof(RequireAuthentication));
            OnPropertyChanged(nameof(UseLocalTemplateSource));
            OnPropertyChanged(nameof(LocalTemplateSourcePath));
            OnPropertyChanged(nameof(ControlPlaneUrl));
            OnPropertyChanged(nameof(DebugLogFilePath));
            OnPropertyChanged(nameof(LlmEndpointUrl));
            OnPropertyChanged(nameof(LlmModelName));
            OnPropertyChanged(nameof(LlmAuthHeaderName));
            OnPropertyChanged(nameof(EnableMarketplace));
            OnPropertyChanged(nameof(EnableYourServices));
            OnPropertyChanged(nameof(EnableInfrastructure));
            OnPropertyChanged(nameof(EnableWallet));
            OnPropertyChanged(nameof(WalletViewMode));

            // The static simplified-view flag is set from the loaded mode here, because the
            // WalletViewMode setter that normally sets it does not run during load.
            ViewLocator.IsSimplifiedMode = WalletViewMode == "Simplified";
            // Raised once for all toggles together. When this runs from the constructor it reaches
            // no handlers, since no outside code holds the instance until construction returns.
            FeatureToggleChanged?.Invoke(this, EventArgs.Empty);
            
            // Started without awaiting, so LlmAuthHeaderValue reads empty until the load finishes
            // and raises its notification.
            _ = LoadLlmAuthValueAsync();
            
            if (!string.IsNullOrWhiteSpace(_appSettings?.DebugLogFilePath))
            {
                // Logging is rebuilt only when a debug path is stored; with no path, the startup
                // logger stays in place.
                ReconfigureDebugLogging(_appSettings.DebugLogFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading app settings from singleton service");
        }
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Opens the bug report page in the system browser.
    /// </summary>
    [RelayCommand]
    [Description("Open the bug report page in the browser")]
    private void ReportBug()
    {
        try
        {
            // UseShellExecute lets the OS open the address in the default browser. Without it,
            // Process.Start would treat the address as an executable name.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://bugs.example/issues",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to open bug report URL");
        }
    }

    /// <summary>
    /// Toggles password visibility
    /// </summary>
    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        // IsPasswordVisible is generated by the toolkit from the _isPasswordVisible field and
        // raises its own change notification.
        IsPasswordVisible = !IsPasswordVisible;
    }
    
    /// <summary>
    /// Clears the stored master password
    /// </summary>
    [RelayCommand]
    private void ClearPassword()
    {
        // With no password service the clear is skipped, but the notification is still raised;
        // HasPasswordSet then reads false.
        _masterPasswordService?.ClearMasterPassword();
        // Notify UI of change
        OnPropertyChanged(nameof(HasPasswordSet));
    }
    
    /// <summary>
    /// Called when master password is changed in the service
    /// </summary>
    private void OnMasterPasswordChanged(object? sender, MasterPasswordChangedEventArgs e)
    {
        // The event args are not inspected; the getter re-reads the service state.
        OnPropertyChanged(nameof(HasPasswordSet));
    }
    
    /// <summary>
    /// Exports all application data to an encrypted file
    /// </summary>
    [RelayCommand]
    [Description("Export all application data to an encrypted file")]
    private async Task ExportDataAsync()
    {
        try
        {
            // The steps run in order: warning, file choice, export, write, success window. A false
            // or null result at either dialog stops the command before any data is read.
            _logger?.LogInformation("User requested data export");
            
            // Guard against null secure storage
            if (_secureStorage == null)
            {
                _logger?.LogError("Secure storage not available for data export");
                return;
            }
            
            // First, show warning dialog
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            // Without a classic desktop lifetime there is no main window to own the dialogs, so
            // the command returns without logging.
            if (lifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                return;
            }
            
            var warningDialog = new ExportDataWarningDialog();
            // ShowDialog returns null when the window is closed without a result, which counts as
            // a cancel just like false.
            var result = await warningDialog.ShowDialog<bool?>(desktop.MainWindow);
            
            if (result != true)
            {
                _logger?.LogInformation("User cancelled data export");
                return;
            }
            
            // Show save file dialog
            var saveDialog = new Avalonia.Controls.SaveFileDialog
            {
                Title = "Save Export File",
                DefaultExtension = ".brilevo",
                Filters = new List<Avalonia.Controls.FileDialogFilter>
                {
                    new Avalonia.Controls.FileDialogFilter { Name = "BrileVo Export", Extensions = new List<string> { "brilevo" } },
                    new Avalonia.Controls.FileDialogFilter { Name = "All Files", Extensions = new List<string> { "*" } }
                }
            };
            
            var filePath = await saveDialog.ShowAsync(desktop.MainWindow);
            
            // ShowAsync gives null or an empty path on cancel; both end the command.
            if (string.IsNullOrEmpty(filePath))
            {
                _logger?.LogInformation("User cancelled file selection");
                return;
            }
            
            // Storage is read only after the user has confirmed the warning and chosen a file.
            var exportedData = await _secureStorage!.ExportAllAsync();
            
            // WriteAllBytesAsync creates the file or overwrites an existing one.
            await System.IO.File.WriteAllBytesAsync(filePath, exportedData);
            
            _logger?.LogInformation("Data exported successfully to {FilePath}", filePath);
            
            // Show success dialog
            var successDialog = new Avalonia.Controls.Window
            {
                Title = "Export Successful",
                Width = 400,
                Height = 150,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                Content = new Avalonia.Controls.StackPanel
                {
                    Margin = new Avalonia.Thickness(20),
                    Spacing = 10,
                    Children =
                    {
                        new Avalonia.Controls.TextBlock
                        {
                            Text = "✅ Data exported successfully!",
                            FontSize = 16,
                            FontWeight = Avalonia.Media.FontWeight.Bold
                        },
                        new Avalonia.Controls.TextBlock
                        {
                            Text = $"File saved to: {filePath}",
                            FontSize = 12,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new Avalonia.Controls.Button
                        {
                            Content = "OK",
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            Width = 80,
                            Margin = new Avalonia.Thickness(0, 10, 0, 0)
                        }
                    }
                }
            };
            
            // The OK button is found by position as the third child of the panel. If the children
            // are reordered, the cast yields null and the next line throws; the catch below then
            // shows the failure window.
            var okButton = (successDialog.Content as Avalonia.Controls.StackPanel)!.Children[2] as Avalonia.Controls.Button;
            okButton!.Click += (s, e) => successDialog.Close();
            
            // Awaited, so the command finishes only once the window is closed.
            await successDialog.ShowDialog(desktop.MainWindow);
        }
        catch (Exception ex)
        {
            // Any exception from the steps above lands here, including a failed write, and the
            // user sees its message.
            _logger?.LogError(ex, "Error during data export");
            
            // Show error dialog
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            // Without a desktop lifetime the error is only logged.
            if (lifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var errorDialog = new Avalonia.Controls.Window
                {
                    Title = "Export Failed",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    Content = new Avalonia.Controls.StackPanel
                    {
                        Margin = new Avalonia.Thickness(20),
                        Spacing = 10,
                        Children =
                        {
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "❌ Failed to export data",
                                FontSize = 16,
                                FontWeight = Avalonia.Media.FontWeight.Bold
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                Text = ex.Message,
                                FontSize = 12,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            },
                            new Avalonia.Controls.Button
                            {
                                Content = "OK",
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                Width = 80
                            }
                        }
                    }
                };
                
                var okButton = (errorDialog.Content as Avalonia.Controls.StackPanel)!.Children[2] as Avalonia.Controls.Button;
                okButton!.Click += (s, e) => errorDialog.Close();
                
                // An exception while showing this window is not caught here and leaves the command
                // with that exception.
                await errorDialog.ShowDialog(desktop.MainWindow);
            }
        }
    }
    
    /// <summary>
    /// Imports application data from an encrypted file
    /// </summary>
    [RelayCommand]
    [Description("Import application data from an encrypted file")]
    private async Task ImportDataAsync()
    {
        try
        {
            // The import order is: choose the file, read it, ask for the password, then hand the
            // bytes and password to secure storage.
            _logger?.LogInformation("User requested data import");
            
            // Guard against null secure storage
            if (_secureStorage == null)
            {
                _logger?.LogError("Secure storage not available for data import");
                return;
            }
            
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                return;
            }
            
            // Show open file dialog
            var openDialog = new Avalonia.Controls.OpenFileDialog
            {
                Title = "Select Import File",
                Filters = new List<Avalonia.Controls.FileDialogFilter>
                {
                    new Avalonia.Controls.FileDialogFilter { Name = "BrileVo Export", Extensions = new List<string> { "brilevo" } },
                    new Avalonia.Controls.FileDialogFilter { Name = "All Files", Extensions = new List<string> { "*" } }
                }
            };
            
            var filePaths = await openDialog.ShowAsync(desktop.MainWindow);
            
            if (filePaths == null || filePaths.Length == 0)
            {
                _logger?.LogInformation("User cancelled file selection");
                return;
            }
            
            // Only the first selected file is used.
            var filePath = filePaths[0];
            
            // The file is read before the password is asked for, so an unreadable file fails at
            // once through the general catch.
            var encryptedData = await System.IO.File.ReadAllBytesAsync(filePath);
            
            // Show password entry dialog
            var passwordDialog = new Avalonia.Controls.Window
            {
                Title = "Enter Master Password",
                Width = 400,
                Height = 200,
                WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                Content = new Avalonia.Controls.StackPanel
                {
                    Margin = new Avalonia.Thickness(20),
                    Spacing = 15,
                    Children =
                    {
                        new Avalonia.Controls.TextBlock
                        {
                            Text = "Enter the master password used to encrypt this export:",
                            FontSize = 14,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        },
                        new Avalonia.Controls.TextBox
                        {
                            Name = "PasswordTextBox",
                            PasswordChar = '●',
                            MinHeight = 35
                        },
                        new Avalonia.Controls.StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Spacing = 10,
                            Children =
                            {
                                new Avalonia.Controls.Button
                                {
                                    Content = "Cancel",
                                    Tag = false,
                                    Width = 80
                                },
                                new Avalonia.Controls.Button
                                {
                                    Content = "Import",
                                    Tag = true,
                                    Width = 80
                                }
                            }
                        }
                    }
                }
            };
            
            // The controls are fetched by position: child 1 is the text box and child 2 is the
            // button row.
            var passwordTextBox = (passwordDialog.Content as Avalonia.Controls.StackPanel)!.Children[1] as Avalonia.Controls.TextBox;
            var buttons = (passwordDialog.Content as Avalonia.Controls.StackPanel)!.Children[2] as Avalonia.Controls.StackPanel;
            
            foreach (var button in buttons!.Children.OfType<Avalonia.Controls.Button>())
            {
                // Each button closes the window with its Tag, true for Import and false for
                // Cancel, and that becomes the bool? result below. foreach gives each lambda its
                // own button variable.
                button.Click += (s, e) => passwordDialog.Close(button.Tag);
            }
            
            var passwordResult = await passwordDialog.ShowDialog<bool?>(desktop.MainWindow);
            
            // Closing the window any other way yields null, which is treated as a cancel.
            if (passwordResult != true)
            {
                _logger?.LogInformation("User cancelled password entry");
                return;
            }
            
            var password = passwordTextBox!.Text;
            
            // A blank password stops the import with only a warning in the log; the user sees no
            // message.
            if (string.IsNullOrWhiteSpace(password))
            {
                _logger?.LogWarning("User provided empty password");
                return;
            }
            
            // An InvalidPasswordException raised here goes to the first catch below. A false
            // result ends the command with no dialog and no log entry; only true reaches the
            // success window.
            var success = await _secureStorage!.ImportAllAsync(encryptedData, password);
            
            if (success)
            {
                _logger?.LogInformation("Data imported successfully from {FilePath}", filePath);
                
                // Show success dialog
                var successDialog = new Avalonia.Controls.Window
                {
                    Title = "Import Successful",
                    Width = 400,
                    Height = 180,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    Content = new Avalonia.Controls.StackPanel
                    {
                        Margin = new Avalonia.Thickness(20),
                        Spacing = 10,
                        Children =
                        {
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "✅ Data imported successfully!",
                                FontSize = 16,
                                FontWeight = Avalonia.Media.FontWeight.Bold
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "Your data has been merged with existing data. Duplicate items were skipped.",
                                FontSize = 12,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            },
                            new Avalonia.Controls.Button
                            {
                                Content = "OK",
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                Width = 80,
                                Margin = new Avalonia.Thickness(0, 10, 0, 0)
                            }
                        }
                    }
                };
                
                var okButton = (successDialog.Content as Avalonia.Controls.StackPanel)!.Children[2] as Avalonia.Controls.Button;
                okButton!.Click += (s, e) => successDialog.Close();
                
                await successDialog.ShowDialog(desktop.MainWindow);
            }
        }
        catch (InvalidPasswordException)
        {
            // This catch sits before the general one, so a wrong password gets its own fixed
            // message instead of the exception text.
            _logger?.LogWarning("Import failed: invalid password");
            
            // Show error dialog for invalid password
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var errorDialog = new Avalonia.Controls.Window
                {
                    Title = "Import Failed",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    Content = new Avalonia.Controls.StackPanel
                    {
                        Margin = new Avalonia.Thickness(20),
                        Spacing = 10,
                        Children =
                        {
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "❌ Invalid Password",
                                FontSize = 16,
                                FontWeight = Avalonia.Media.FontWeight.Bold
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "The password you entered is incorrect. Please try again.",
                                FontSize = 12,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            },
                            new Avalonia.Controls.Button
                            {
                                Content = "OK",
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                Width = 80
                            }
                        }
                    }
                };
                
                var okButton = (errorDialog.Content as Avalonia.Controls.StackPanel)!.Children[2] as Avalonia.Controls.Button;
                okButton!.Click += (s, e) => errorDialog.Close();
                
                await errorDialog.ShowDialog(desktop.MainWindow);
            }
        }
        catch (Exception ex)
        {
            // Every other failure, including a file read error, shows the exception message.
            _logger?.LogError(ex, "Error during data import");
            
            // Show error dialog
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var errorDialog = new Avalonia.Controls.Window
                {
                    Title = "Import Failed",
                    Width = 400,
                    Height = 150,
                    WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
                    Content = new Avalonia.Controls.StackPanel
                    {
                        Margin = new Avalonia.Thickness(20),
                        Spacing = 10,
                        Children =
                        {
                            new Avalonia.Controls.TextBlock
                            {
                                Text = "❌ Failed to import data",
                                FontSize = 16,
                                FontWeight = Avalonia.Media.FontWeight.Bold
                            },
                            new Avalonia.Controls.TextBlock
                            {
                                Text = ex.Message,
                                FontSize = 12,
                                TextWrapping = Avalonia.Media.TextWrapping.Wrap
                            },
                            new Avalonia.Controls.Button
                            {
                                Content = "OK",
                                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                                Width = 80
                            }
                        }
                    }
                };
                
                var okButton = (errorDialog.Content as Avalonia.Controls.StackPanel)!.Children[2] as Avalonia.Controls.Button;
                okButton!.Click += (s, e) => errorDialog.Close();
                
                await errorDialog.ShowDialog(desktop.MainWindow);
            }
        }
    }
    
    /// <summary>
    /// Deletes all application data with confirmation
    /// </summary>
    [RelayCommand]
    [McpTool("delete_all_data", "Delete all application data (requires confirmation)", false, NavigatesTo = "dialog.confirm_data_deletion")]
    [Description("Delete all application data (requires confirmation)")]
    private async Task DeleteAllDataAsync()
    {
        try
        {
            // This method only shows the confirmation dialog, passing it secure storage, and logs
            // its result; nothing here deletes data directly.
            _logger?.LogInformation("User requested complete data deletion");
            
            // Guard against null secure storage
            if (_secureStorage == null)
            {
                _logger?.LogError("Secure storage not available for data deletion");
                return;
            }
            
            // Show confirmation dialog
            var dialogViewModel = new ConfirmDataDeletionDialogViewModel(_logger as ILogger<ConfirmDataDeletionDialogViewModel> 
                ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ConfirmDataDeletionDialogViewModel>.Instance, _secureStorage);
            // The dialog view model gets the logger only if _logger also implements
            // ILogger<ConfirmDataDeletionDialogViewModel>; otherwise it gets NullLogger. The
            // dialog is built before the lifetime check, so without a desktop lifetime it is
            // created but never shown.
            var dialog = new ConfirmDataDeletionDialog(dialogViewModel);
            
            // Show dialog and wait for result
            var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
            if (lifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                var result = await dialog.ShowDialog<bool?>(desktop.MainWindow);
                
                // Only true counts as confirmed. False, and null from a closed window, are logged
                // as cancelled.
                if (result == true)
                {
                    _logger?.LogInformation("Data deletion confirmed and completed");
                }
                else
                {
                    _logger?.LogInformation("Data deletion cancelled by user");
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error during data deletion process");
        }
    }
    
    public void Dispose()
    {
        // Unsubscribe from events to prevent memory leaks
        if (_masterPasswordService != null)
        {
            _masterPasswordService.MasterPasswordChanged -= OnMasterPasswordChanged;
        }
    }

    /// <summary>
    /// Initializes provider settings ViewModels from hosting providers
    /// </summary>
    private void InitializeProviderSettings()
    {
        // One try covers the whole loop. An exception from one settings view model's constructor
        // stops the loop, but entries added before it stay in the collection.
        try
        {
            foreach (var provider in _deploymentProviders)
            {
                // The switch matches the provider's runtime type, so subclasses of the three known
                // provider types also get a settings view model. Any other provider yields null
                // and is skipped without a log entry.
                ProviderSettingsViewModelBase? settingsViewModel = provider switch
                {
                    VastAiHostingProvider => new VastAiSettingsViewModel(
                        provider, _appSettingsService, _logger),
                    PrivateVMHostingProvider => new PrivateVMSettingsViewModel(
                        provider, _appSettingsService, _logger),
                    DockerHostingProvider => new DockerSettingsViewModel(
                        provider, _appSettingsService, _logger),
                    _ => null
                };

                if (settingsViewModel != null)
                {
                    // Entries are added in the enumeration order of the injected providers, which
                    // sets the order the page shows them in.
                    ProviderSettings.Add(settingsViewModel);
                    _logger?.LogDebug("Added settings ViewModel for provider {Provider}", provider.ProviderDisplayName);
                }
            }
            
            _logger?.LogInformation("Initialized {Count} provider settings ViewModels", ProviderSettings.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to initialize provider settings ViewModels");
        }
    }

    /// <summary>
    /// Initializes model provider settings ViewModels
    /// </summary>
    private void InitializeModelProviderSettings()
    {
        try
        {
            // Each model provider is optional, so the collection ends with zero, one or two
            // entries, with HuggingFace first when both are present.
            if (_huggingFaceHubProvider != null)
            {
                // These settings view models receive secure storage and the settings service, but
                // no logger.
                var hfViewModel = new HuggingFaceHubSettingsViewModel(
                    _huggingFaceHubProvider,
                    _appSettingsService,
                    _secureStorage);
                ModelProviderSettings.Add(hfViewModel);
                _logger?.LogDebug("Added settings ViewModel for HuggingFace Hub model provider");
            }

            if (_civitaiProvider != null)
            {
                var civitaiViewModel = new CivitaiSettingsViewModel(
                    _civitaiProvider,
                    _appSettingsService,
                    _secureStorage);
                ModelProviderSettings.Add(civitaiViewModel);
                _logger?.LogDebug("Added settings ViewModel for Civitai model provider");
            }

            _logger?.LogInformation("Initialized {Count} model provider settings ViewModels", ModelProviderSettings.Count);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to initialize model provider settings ViewModels");
        }
    }
}
