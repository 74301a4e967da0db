/*
 * Runs a five-step wizard that turns a running instance into a managed cluster registered with the
 * control plane at ControlPlaneUrl. Step 1 checks that the chosen subdomain is free. Step 2 buys a
 * management access token, or reuses a valid stored one. Step 3 collects the scaling and
 * marketplace options, step 4 shows progress while the tenant is registered, and step 5 shows
 * success or the error. ProceedAsync or PurchaseSelectedQuotesAsync must build Result before
 * RegisterAndCreateClusterAsync runs, because every later stage reads and fills that shared
 * object. CurrentStep drives the step flags and the CanExecute state of each Proceed command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using CaldaDex.Models.Access;
using CaldaDex.Models.ControlPlane;
using CaldaDex.Models.Hosting;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.ControlPlane;
using CaldaDex.Services.Mcp;
using CaldaDex.Services.Mcp.Attributes;
using CaldaDex.Services.Status;
using CaldaDex.Services.Storage;
using CaldaDex.Services.Hosts.Vast;
using CaldaDex.Services.Ssh;
using CaldaDex.ViewModels.Controls;
using ServerClients.Models;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace CaldaDex.ViewModels.Dialogs;

/// <summary>
/// Dialog for upgrading a standalone BrileVo instance to a managed infer.host cluster.
/// Purchases tokens, configures cluster settings, and registers the tenant.
/// </summary>
[McpServerToolType]
public partial class UpgradeToControlPlaneDialogViewModel : ViewModelBase, IMcpControllable
{
    #region IMcpControllable

    /// <summary>
    /// Identity of this dialog within the IMcpControllable contract, with McpParentAreaId linking
    /// it under the "servers" area.
    /// </summary>
    public string McpAreaId => "dialog.upgrade_to_control_plane";
    public string McpDescription => "Create an infer.host cluster — purchases tokens, configures cluster, registers tenant";
    public string McpParentAreaId => "servers";

    #endregion

    /// <summary>Management quote currently selected for purchase (Step 2).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProceedStep2))]
    [NotifyCanExecuteChangedFor(nameof(ProceedFromStep2Command))]
    [McpState("selected_management_quote_route", "Route ID of the selected management quote (null if existing token reused)")]
    private SignedEntityOfRouteQuote? _selectedManagementQuote;

    /// <summary>
    /// A payment account is always required, plus either a reusable stored token or a selected
    /// quote. If LoadQuotesAndExistingTokenAsync finds no quotes but a valid stored token, the user
    /// can still proceed.
    /// </summary>
    public bool CanProceedStep2 =>
        CurrentStep == 2 && SelectedAccount != null &&
        (ExistingManagementToken != null || SelectedManagementQuote != null);

    /// <summary>
    /// Null until ProceedAsync (when a stored token is reused) or PurchaseSelectedQuotesAsync
    /// builds it. RegisterAndCreateClusterAsync and RegisterTenantAsync dereference it without a
    /// check.
    /// </summary>
    public ControlPlaneUpgradeConfig? Result { get; private set; }
    public string ControlPlaneUrl => _appSettings.ControlPlaneUrl;
    /// <summary>
    /// Built from Subdomain, which is why the Subdomain property also raises change notification
    /// for this text.
    /// </summary>
    public string SuccessMessage => $"Cluster '{Subdomain}' is being created. Your dev instance data is being published in the background — do not stop the instance until publishing completes. Go to the Clusters page to monitor progress.";

    /// <summary>
    /// View flags for each step. CurrentStep's attributes raise change notification for all five
    /// whenever the step changes.
    /// </summary>
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool IsStep4 => CurrentStep == 4;
    public bool IsStep5 => CurrentStep == 5;
    /// <summary>
    /// The setters only act when given true, so clearing one bound radio option never changes
    /// ScalingMode. Setting the other option to true does that.
    /// </summary>
    public bool IsManualMode { get => ScalingMode == 0; set { if (value) ScalingMode = 0; } }
    public bool IsAutoScaleMode { get => ScalingMode == 1; set { if (value) ScalingMode = 1; } }

    [ObservableProperty]
    private Instance _targetInstance = null!;

    [ObservableProperty]
    [McpState("subdomain", "Desired subdomain for {subdomain}.infer.host")]
    [McpEditable("subdomain", "Set the desired subdomain")]
    [NotifyPropertyChangedFor(nameof(SuccessMessage))]
    private string _subdomain = string.Empty;

    [ObservableProperty]
    private bool _isCheckingSubdomain;

    [ObservableProperty]
    private string _subdomainStatus;

    [ObservableProperty]
    private bool _isSubdomainAvailable;

    /// <summary>
    /// Requires a successful availability check for the current text. OnSubdomainChanged clears
    /// IsSubdomainAvailable, so any edit forces a new check.
    /// </summary>
    public bool CanProceedStep1 => CurrentStep == 1 && IsSubdomainAvailable && !string.IsNullOrWhiteSpace(Subdomain);

    /// <summary>
    /// Values 1 to 5 map to the steps listed in the McpState text. Step 4 is only set inside
    /// RegisterAndCreateClusterAsync while registration runs.
    /// </summary>
    [ObservableProperty]
    [McpState("current_step", "1=subdomain, 2=tokens, 3=cluster config, 4=setup, 5=done")]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(IsStep5))]
    [NotifyPropertyChangedFor(nameof(CanProceedStep1), nameof(CanProceedStep2), nameof(CanProceedStep3))]
    [NotifyCanExecuteChangedFor(nameof(ProceedCommand), nameof(ProceedFromStep2Command), nameof(ProceedFromClusterConfigCommand))]
    private int _currentStep;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [McpState("provider_api_key_status", "Status of the auto-created restricted API key")]
    private string _providerApiKeyStatus = string.Empty;

    [ObservableProperty]
    private string _purchaseStatus;

    [ObservableProperty]
    private string _reconfigStatus;

    [ObservableProperty]
    private bool _isReconfiguring;

    [ObservableProperty]
    private bool _isUpgradeComplete;

    // Account selection
    [ObservableProperty]
    private bool _isLoadingAccounts;

    /// <summary>
    /// Pays for the management token in step 2. Defaults to the first loaded account that has a
    /// secret key.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProceedStep2))]
    [NotifyCanExecuteChangedFor(nameof(ProceedFromStep2Command))]
    private AccountInfo _selectedAccount;

    /// <summary>
    /// Holds only accounts on the current network that have a secret key, since buying a token
    /// needs a key pair for signing.
    /// </summary>
    public ObservableCollection<AccountInfo> AvailableAccounts { get; } = new();

    /// <summary>Cluster scaling mode: 0 = Manual, 1 = AutoScale (Autoscaler-backed).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualMode), nameof(IsAutoScaleMode))]
    [NotifyPropertyChangedFor(nameof(CanProceedStep3))]
    [NotifyCanExecuteChangedFor(nameof(ProceedFromClusterConfigCommand))]
    [McpState("scaling_mode", "0=Manual, 1=AutoScale")]
    [McpEditable("scaling_mode", "0 for Manual cluster, 1 for AutoScale cluster")]
    private int _scalingMode = 0;

    // Signing key account selection
    [ObservableProperty]
    private AccountInfo _selectedSigningAccount;

    // Marketplace publication
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProceedStep3))]
    [NotifyCanExecuteChangedFor(nameof(ProceedFromClusterConfigCommand))]
    [McpState("publish_to_marketplace", "Whether to list this cluster in the public marketplace at creation time")]
    [McpEditable("publish_to_marketplace", "true to list publicly, false to keep private")]
    private bool _publishToMarketplace;

    // Management quote selection (Step 2: Buy Tokens)
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProceedStep2))]
    [NotifyCanExecuteChangedFor(nameof(ProceedFromStep2Command))]
    private PurchasedSubscriptionViewModel? _existingManagementToken;

    /// <summary>
    /// Holds only quotes whose route id equals InferHostDomainRouteId.
    /// LoadQuotesAndExistingTokenAsync refills it each time step 2 is entered.
    /// </summary>
    public ObservableCollection<SignedEntityOfRouteQuote> ManagementQuotes { get; } = new();
    /// <summary>
    /// Seeded from the instance specs in Initialize. RegisterTenantAsync later converts it into the
    /// search criteria sent with the registration.
    /// </summary>
    public SearchCriteriaFilterViewModel FilterViewModel { get; } = new();

    [ObservableProperty]
    private bool _isLoadingQuotes;

    [ObservableProperty]
    private string? _quotesLoadError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanProceedStep3))]
    [NotifyCanExecuteChangedFor(nameof(ProceedFromClusterConfigCommand))]
    [McpState("marketplace_name", "Display name for the marketplace listing (required when publish_to_marketplace is true)")]
    [McpEditable("marketplace_name", "Set the marketplace display name")]
    private string _marketplaceName = string.Empty;

    [ObservableProperty]
    [McpState("marketplace_description", "Short service description for the marketplace listing")]
    [McpEditable("marketplace_description", "Set the marketplace description")]
    private string _marketplaceDescription = string.Empty;

    /// <summary>
    /// A marketplace name is needed only when publishing. With PublishToMarketplace false, step 3
    /// can always proceed.
    /// </summary>
    public bool CanProceedStep3 => CurrentStep == 3 && (!PublishToMarketplace || !string.IsNullOrWhiteSpace(MarketplaceName));

    /// <summary>Route ID of the infer.host management access.</summary>
    public const string InferHostDomainRouteId = "infer-host-domain";

    private readonly AppSettings _appSettings;
    private readonly IBrileVoService _brileVoService;
    private readonly IWalletService _walletService;
    private readonly ISecureStorage _secureStorage;
    private readonly SshFileService _sshFileService;
    private readonly ControlPlaneApiService _cpService;
    private readonly IAppSettingsService _appSettingsService;
    private readonly IStatusService _statusService;
    private readonly ILogger _logger;
    /// <summary>
    /// Shared by the subdomain check and the tenant registration. The restricted provider key
    /// request uses a separate client.
    /// </summary>
    private readonly HttpClient _httpClient;

    public UpgradeToControlPlaneDialogViewModel(
        AppSettings appSettings,
        IBrileVoService brileVoService,
        IWalletService walletService,
        ISecureStorage secureStorage,
        SshFileService sshFileService,
        ControlPlaneApiService cpService,
        IAppSettingsService appSettingsService,
        IStatusService statusService,
        ILogger logger)
    {
        _appSettings = appSettings;
        _appSettingsService = appSettingsService;
        _brileVoService = brileVoService;
        _walletService = walletService;
        _secureStorage = secureStorage;
        _sshFileService = sshFileService;
        _cpService = cpService;
        _statusService = statusService;
        _logger = logger;
        // A 120 second timeout applies to both the availability check and the registration POST. A
        // timeout surfaces as an exception, which each caller handles.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        CurrentStep = 1;
    }

    /// <summary>
    /// Call once after construction and before the dialog is shown. It sets the target instance,
    /// suggests a subdomain, seeds the filters and starts loading accounts.
    /// </summary>
    public void Initialize(Instance instance)
    {
        TargetInstance = instance;

        // Only default the subdomain; do not dump the instance name into search criteria fields
        // (which are restricted enum sets, e.g. vast.ai request_geolocation only accepts ISO codes).
        var defaultSubdomain = instance.Name?.ToLowerInvariant().Replace(" ", "-").Replace("_", "-");
        // Example: an instance named "My Node_1" suggests "my-node-1". A null or empty name leaves
        // Subdomain unchanged.
        if (!string.IsNullOrEmpty(defaultSubdomain))
        {
            Subdomain = defaultSubdomain;
        }

        FilterViewModel.FromInstanceSpecs(instance);

        // Not awaited. Loading finishes in the background, and its exceptions are caught and
        // logged inside LoadAvailableAccountsAsync.
        _ = LoadAvailableAccountsAsync();
    }

    private async Task LoadAvailableAccountsAsync()
    {
        IsLoadingAccounts = true;
        try
        {
            // Falls back to the enum's default network when settings are unavailable.
            var currentNetwork = _appSettingsService?.Settings?.CurrentNetworkType ?? default;
            var networkAccounts = await _walletService.LoadAccountsByNetworkAsync(currentNetwork);
            var managedAccounts = networkAccounts.Where(a => a.HasSecretKey).ToList();

            AvailableAccounts.Clear();
            foreach (var account in managedAccounts)
            {
                AvailableAccounts.Add(account);
            }
            // Both the payment account and the signing account default to the first entry. With no
            // accounts, both stay unset and step 2 cannot proceed.
            if (AvailableAccounts.Count > 0)
            {
                SelectedAccount = AvailableAccounts[0];
                SelectedSigningAccount = AvailableAccounts[0];
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to load accounts for upgrade dialog");
        }
        finally
        {
            IsLoadingAccounts = false;
        }
    }

    [RelayCommand]
    private async Task CheckSubdomainAsync()
    {
        // Blank input returns before any request, leaving the previous status and availability in
        // place.
        if (string.IsNullOrWhiteSpace(Subdomain))
            return;

        IsCheckingSubdomain = true;
        SubdomainStatus = "Checking...";
        // Cleared first so step 1 stays blocked while the request is in flight or if it fails.
        IsSubdomainAvailable = false;

        try
        {
            // The subdomain is inserted into the path exactly as typed.
            var checkUrl = $"{ControlPlaneUrl}/management/subdomains/check/{Subdomain}";
            var response = await _httpClient.GetAsync(checkUrl);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                // Expects a JSON body with a boolean "available" property. If it is missing or of
                // another type, the exception goes to the catch below and the status reads "Check
                // failed: …".
                var available = doc.RootElement.GetProperty("available").GetBoolean();
                IsSubdomainAvailable = available;
                SubdomainStatus = available ? $"{Subdomain}.infer.host is available" : $"{Subdomain}.infer.host is already taken";
            }
            else
            {
                SubdomainStatus = "Could not check availability";
            }
        }
        catch (Exception ex)
        {
            SubdomainStatus = $"Check failed: {ex.Message}";
            _logger?.LogWarning(ex, "Subdomain check failed for {Subdomain}", Subdomain);
        }
        finally
        {
            IsCheckingSubdomain = false;
            // IsSubdomainAvailable carries no notification attribute for CanProceedStep1, so both
            // the flag and the command state are refreshed here by hand.
            OnPropertyChanged(nameof(CanProceedStep1));
            ProceedCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Generated hook for every Subdomain change. It resets the check result so a name that was
    /// verified earlier cannot be used after an edit.
    /// </summary>
    partial void OnSubdomainChanged(string value)
    {
        IsSubdomainAvailable = false;
        SubdomainStatus = null;
        OnPropertyChanged(nameof(CanProceedStep1));
        ProceedCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanProceedStep1))]
    private async Task ProceedAsync()
    {
        ErrorMessage = null;

        // Check for existing infer.host management access token for this server
        var existing = await _secureStorage.FindByServerAndRouteAsync(ControlPlaneUrl, InferHostDomainRouteId);
        // A stored token for this control plane and route that passes AccessTokenExpiry.IsValid
        // lets the purchase step be skipped entirely.
        if (existing != null && AccessTokenExpiry.IsValid(existing.EncodedAccessToken))
        {
            ExistingManagementToken = new PurchasedSubscriptionViewModel(existing, _secureStorage);
            // On this path the buyer address is read from the token itself rather than from
            // SelectedAccount.
            Result = new ControlPlaneUpgradeConfig
            {
                ControlPlaneUrl = ControlPlaneUrl,
                Subdomain = Subdomain,
                CpAccessToken = existing.EncodedAccessToken,
                BuyerStellarAddress = AccessTokenExpiry.ExtractClientAccount(existing.EncodedAccessToken),
            };
            // Skip step 2 (purchase), go straight to cluster config
            CurrentStep = 3;
            return;
        }

        // The step changes before loading starts, so the step-2 view shows the loading state while
        // quotes arrive.
        CurrentStep = 2;
        await LoadQuotesAndExistingTokenAsync();
    }

    [RelayCommand(CanExecute = nameof(CanProceedStep2))]
    private async Task ProceedFromStep2Async()
    {
        ErrorMessage = null;
        try
        {
            await PurchaseSelectedQuotesAsync();
            CurrentStep = 3; // → Step 3: Cluster Configuration
        }
        catch (Exception ex)
        {
            // Jump straight to the error state (step 5). We skip step 3
            // (cluster config) and step 4 (automated registration) on
            // purpose -- there's nothing the user can usefully configure
            // or observe there if the purchase itself already failed.
            // Also clear IsUpgradeComplete so the step-5 result reads
            // as a failure.
            CurrentStep = 5;
            IsUpgradeComplete = false;
            ErrorMessage = ex.Message;
            _logger?.LogError(ex, "Purchase failed for {Subdomain}", Subdomain);
            _statusService.SetStatus("Purchase failed", StatusType.Error);
        }
    }

    [RelayCommand(CanExecute = nameof(CanProceedStep3))]
    private async Task ProceedFromClusterConfigAsync()
    {
        ErrorMessage = null;
        try
        {
            // RegisterAndCreateClusterAsync sets step 4 itself, then this method moves to step 5
            // on success. On failure it jumps to step 5 with the exception message.
            await RegisterAndCreateClusterAsync();
            CurrentStep = 5; // → Step 5: Done
            IsUpgradeComplete = true;
            _statusService.SetStatus($"Cluster '{Subdomain}' created! Snapshot publishing in background.", StatusType.Success);
        }
        catch (Exception ex)
        {
            CurrentStep = 5; // Show error in the done step
            IsUpgradeComplete = false;
            ErrorMessage = ex.Message;
            _logger?.LogError(ex, "Cluster creation failed for {Subdomain}", Subdomain);
            _statusService.SetStatus("Cluster creation failed", StatusType.Error);
        }
    }

    [RelayCommand]
    private void BackToStep1()
    {
        // Only the step is reset. Result and the token selection stay as they are until
        // ProceedAsync runs again and rebuilds them.
        CurrentStep = 1;
    }

    /// <summary>
    /// Loads any existing management access token and the management quotes offered
    /// by the control plane. Route ID filtering is done client-side.
    /// </summary>
    private async Task LoadQuotesAndExistingTokenAsync()
    {
        // All selections are cleared before the fetch so quotes and tokens from an earlier visit
        // to step 2 never remain.
        IsLoadingQuotes = true;
        QuotesLoadError = null;
        ManagementQuotes.Clear();
        ExistingManagementToken = null;
        SelectedManagementQuote = null;

        try
        {
            // Management endpoints (subdomains, tenants, tokens) are served from the
            // bare control plane host.
            var cpApiUrl = ControlPlaneUrl;

            // Load any existing infer.host management access token
            var existing = await _secureStorage.FindByServerAndRouteAsync(cpApiUrl, InferHostDomainRouteId);
            if (existing != null && AccessTokenExpiry.IsValid(existing.EncodedAccessToken))
            {
                ExistingManagementToken = new PurchasedSubscriptionViewModel(existing, _secureStorage);
            }

            // Request quotes live
            var quoteResp = await _brileVoService.RequestQuoteAsync(cpApiUrl);
            // With no quotes, the method returns early with an error shown. A valid stored token
            // found above still leaves step 2 able to proceed.
            if (quoteResp?.Quotes is null || quoteResp.Quotes.Count == 0)
            {
                QuotesLoadError = "No quotes returned by infer.host";
                return;
            }

            foreach (var q in quoteResp.Quotes)
            {
                var routeId = q.SignableEntity?.RouteId;
                // Quotes for other routes are dropped. Quotes with a null signable entity also
                // fail this comparison and are skipped.
                if (routeId == InferHostDomainRouteId)
                    ManagementQuotes.Add(q);
            }

            // Pre-select the cheapest management option.
            SelectedManagementQuote = ManagementQuotes
                .OrderBy(GetMicroUnitPrice)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            QuotesLoadError = ex.Message;
            _logger?.LogError(ex, "Failed to load quotes / existing token for {Subdomain}", Subdomain);
        }
        finally
        {
            IsLoadingQuotes = false;
            OnPropertyChanged(nameof(CanProceedStep2));
            ProceedFromStep2Command.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Quotes with no price sort as long.MaxValue, so they come last. Example: prices 500, null and
    /// 200 give the order 200, 500, null.
    /// </summary>
    private static long GetMicroUnitPrice(SignedEntityOfRouteQuote q) =>
        (long?)q.SignableEntity?.MicroUnitPrice ?? long.MaxValue;

    private static string DescribeQuoteTier(SignedEntityOfRouteQuote q)
    {
        // Label the tier by the quote's duration in seconds.
        var duration = (int?)q.SignableEntity?.PricingStrategy?.Duration ?? 0;
        // Duration is in seconds: 86_400 is one day, 604_800 one week, 2_419_200 is 28 days, and
        // 31_000_000 is just under a year. Example: 2_592_000 (30 days) gives "Monthly". A missing
        // duration gives "0s".
        return duration switch
        {
            >= 31_000_000 => "Annual",
            >= 2_419_200 => "Monthly",
            >= 604_800 => "Weekly",
            >= 86_400 => "Daily",
            _ => $"{duration}s"
        };
    }

    /// <summary>
    /// Purchases (or reuses) the infer.host management token. Runs on step 2.
    /// </summary>
    private async Task PurchaseSelectedQuotesAsync()
    {
        var cpApiUrl = ControlPlaneUrl;

        // The guards repeat the CanProceedStep2 rule because this method is also reached through
        // the command. The step-2 handler turns their exceptions into the step-5 error.
        if (SelectedAccount == null)
            throw new InvalidOperationException("No payment account selected");
        if (ExistingManagementToken == null && SelectedManagementQuote == null)
            throw new InvalidOperationException("No management quote selected");

        // The key pair is fetched even when a stored token is reused. A missing key pair stops
        // step 2 either way.
        var stellarKeyPair = await _walletService.GetKeyPairAsync(SelectedAccount.PublicKey);
        if (stellarKeyPair == null)
            throw new InvalidOperationException("Could not retrieve key pair for selected account");

        var buyerKeyPair = new KeyPair(stellarKeyPair.AccountId, stellarKeyPair.SecretSeed);

        string managementToken;
        // A reused token skips payment and storage. The else branch pays with the selected quote
        // and then stores the new token.
        if (ExistingManagementToken != null)
        {
            managementToken = ExistingManagementToken.OriginalAccess.EncodedAccessToken;
            PurchaseStatus = "Reusing existing management access";
        }
        else
        {
            PurchaseStatus = "Purchasing management access...";

            managementToken = await _brileVoService.PurchaseRouteAccessTokenAsync(cpApiUrl, SelectedManagementQuote!, buyerKeyPair);

            // Persist the purchased token so it's reusable
            var purchased = new BrileVoAccess
            {
                ServerUrl = cpApiUrl,
                RouteId = InferHostDomainRouteId,
                EncodedAccessToken = managementToken,
                ServiceName = "infer.host Management",
                PricingTier = DescribeQuoteTier(SelectedManagementQuote!),
                PurchasedAt = DateTime.UtcNow
            };
            // Stored under the same server URL and route id that ProceedAsync and
            // LoadQuotesAndExistingTokenAsync search, so a later run can reuse this token.
            await _secureStorage.StoreBrileVoAccessAsync(purchased);
        }

        // Unlike the reuse path in ProceedAsync, this Result takes the buyer address from the
        // selected account's public key.
        PurchaseStatus = "Purchase complete!";

        // Build upgrade config
        Result = new ControlPlaneUpgradeConfig
        {
            ControlPlaneUrl = ControlPlaneUrl,
            Subdomain = Subdomain,
            CpAccessToken = managementToken,
            BuyerStellarAddress = SelectedAccount!.PublicKey
        };
    }

    /// <summary>
    /// Step 3 → Step 5: register the tenant and publish the snapshot.
    /// </summary>
    private async Task RegisterAndCreateClusterAsync()
    {
        // Step 4 is set here, not by the caller, so the spinner shows for the whole registration.
        // Any exception still leaves through the finally block to the caller, which moves to step
        // 5.
        CurrentStep = 4; // Show spinner
        IsReconfiguring = true;
        ReconfigStatus = "Registering cluster with infer.host...";

        try
        {
            // Assumes Result was built in step 1 or 2. The scaling mode is copied at this point,
            // so changes made in step 3 are captured.
            Result!.ScalingMode = ScalingMode;

            // Always forward the source instance's snapshot ID so the tenant record
            // shows the actual image UUID.
            Result.SnapshotId = TargetInstance.ImageUuid;

            // Create a dedicated provider API key for this restricted cluster
            ReconfigStatus = "Creating dedicated API key...";
            // Returns null when no key is configured or the request fails. Registration then
            // continues, and the payload carries a null providerApiKey.
            Result.ProviderApiKey = await CreateRestrictedVastApiKeyAsync(Subdomain);

            // Retrieve signing key from selected signing account
            if (SelectedSigningAccount != null)
            {
                ReconfigStatus = "Retrieving signing key...";
                var signingKeyPair = await _walletService.GetKeyPairAsync(SelectedSigningAccount.PublicKey);
                Result.SigningKey = signingKeyPair?.SecretSeed;
            }

            // Build port mappings from target instance
            var portMappings = new Dictionary<string, int>();
            // Only the first host mapping for container ports 80 and 443 is used. Example:
            // "80/tcp" mapped to host port "41022" gives api=41022. Non-numeric host ports are
            // skipped.
            if (TargetInstance.PortMappings.TryGetValue("80/tcp", out var httpMappings) && httpMappings.Count > 0)
            {
                if (int.TryParse(httpMappings[0].HostPort, out var httpPort))
                    portMappings["api"] = httpPort;
            }
            if (TargetInstance.PortMappings.TryGetValue("443/tcp", out var httpsMappings) && httpsMappings.Count > 0)
            {
                if (int.TryParse(httpsMappings[0].HostPort, out var httpsPort))
                    portMappings["https"] = httpsPort;
            }
            Result.PortMappings = portMappings;

            // Register tenant with control plane
            await RegisterTenantAsync();

            // Upload snapshot data (if the control plane service is available)
            if (_cpService != null && !string.IsNullOrEmpty(Result.CpAccessToken))
            {
                await PublishSnapshotDataAsync();
            }
        }
        finally
        {
            IsReconfiguring = false;
        }
    }


    /// <summary>
    /// Registers the tenant with the control plane.
    /// </summary>
    private async Task RegisterTenantAsync()
    {
        // An empty dictionary stands in for missing mappings so the payload never carries null
        // here.
        var portMappings = Result!.PortMappings ?? new Dictionary<string, int>();
        var searchCriteria = FilterViewModel.ToClusterSearchCriteriaDto();

        // Fetch devAppSettings from the dev instance via SSH
        string devAppSettings = null;
        if (_sshFileService != null)
        {
            ReconfigStatus = "Reading instance configuration...";
            var hostname = TargetInstance.SshHost ?? TargetInstance.PublicIpAddress;
            // Uses SshHost when set, otherwise the public IP, and port 22 when no positive SSH
            // port is known.
            var port = TargetInstance.SshPort > 0 ? TargetInstance.SshPort!.Value : 22;
            var (ok, output, _) = await _sshFileService.ExecuteCommandAsync(
                TargetInstance.Id, hostname, "cat /app/config/appsettings.json", port, null, RetryProfile.Provisioning);
            // A failed or empty read leaves devAppSettings null, and registration still goes ahead
            // without it.
            if (ok && !string.IsNullOrWhiteSpace(output))
                devAppSettings = output;
        }

        string? signingKey = Result!.SigningKey;

        ReconfigStatus = "Registering cluster with infer.host...";

        // Extract load unit name from template (e.g., "Request", "GPU", "Tx")
        string? loadUnitName = TargetInstance.BrileVoTemplate?.LoadUnitName;

        // An anonymous object serialised with default System.Text.Json settings, so the property
        // names are sent exactly as written here. autoScale is sent only when ScalingMode is 1,
        // and the marketplace fields only when publishing.
        var registrationPayload = new
        {
            subdomain = Subdomain,
            buyerStellarAddress = Result.BuyerStellarAddress,
            scalingMode = ScalingMode,
            searchCriteria = searchCriteria,
            autoScale = ScalingMode == 1 ? new {
                // Fixed autoscaler bounds.
                minClients = 0,
                maxClients = 3,
                backlogPerClient = 10,
                provisionDelaySeconds = 5
            } : null,
            providerApiKey = Result.ProviderApiKey,
            snapshotId = Result.SnapshotId,
            portMappings = portMappings,
            cpAccessToken = Result.CpAccessToken,
            clientPort = "api",
            devAppSettings = devAppSettings,
            signingKey = signingKey,
            loadUnitName = loadUnitName,
            publishToMarketplace = PublishToMarketplace,
            marketplaceName = PublishToMarketplace ? MarketplaceName : null,
            marketplaceDescription = PublishToMarketplace ? MarketplaceDescription : null
        };

        var json = JsonSerializer.Serialize(registrationPayload);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        // Registration is authorized by the management access token on the bare CP host.
        var registerUrl = $"{ControlPlaneUrl}/management/tenants";
        var request = new HttpRequestMessage(HttpMethod.Post, registerUrl)
        {
            Content = content
        };
        // The management token goes in the "brilevo" header. TryAddWithoutValidation sends the
        // value as given, without header format checks.
        request.Headers.TryAddWithoutValidation("brilevo", Result.CpAccessToken);

        var response = await _httpClient.SendAsync(request);
        // Any non-success status throws with its code and body, for example "Registration failed:
        // HTTP 409: …". ProceedFromClusterConfigAsync shows this message in step 5.
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"Registration failed: HTTP {(int)response.StatusCode}: {errorBody}");
        }

        _logger?.LogInformation("Tenant {Subdomain} registered with CP (ScalingMode={Mode})", Subdomain, ScalingMode);
    }

    /// <summary>
    /// Starts the snapshot publish against the new tenant. The control plane
    /// accepts the job and the upload continues in the background, so a slow
    /// upload does not block the dialog or count as a failed upgrade.
    /// </summary>
    private async Task PublishSnapshotDataAsync()
    {
        // Called only after registration succeeds, because the publish targets the tenant that was
        // just created.
        ReconfigStatus = "Starting snapshot publish...";

        try
        {
            // Delegate to ControlPlaneApiService which uses PublishSnapshotAsync (202 async).
            var (accepted, jobId, error) = await _cpService.PublishSnapshotAsync(
                Subdomain, TargetInstance, Result!.CpAccessToken);

            // Neither a rejection nor an exception propagates. The caller still reports the
            // cluster as created, and only ReconfigStatus and the log record the publish outcome.
            if (accepted)
            {
                ReconfigStatus = "Snapshot publish started — uploading in the background";
                _logger?.LogInformation(
                    "Snapshot publish accepted for {Subdomain}, jobId={JobId}",
                    Subdomain, jobId);
            }
            else
            {
                ReconfigStatus = "Snapshot publish failed — you can retry from the Clusters page";
                _logger?.LogWarning(
                    "Snapshot publish rejected for {Subdomain}: {Error}", Subdomain, error);
            }
        }
        catch (Exception ex)
        {
            ReconfigStatus = "Snapshot publish failed — you can retry from the Clusters page";
            _logger?.LogWarning(ex, "Snapshot publish threw for {Subdomain}", Subdomain);
        }
    }

    /// <summary>
    /// Raised with true only when Close runs after a successful upgrade. Cancel always raises it
    /// with false.
    /// </summary>
    public event Action<bool>? RequestClose;

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    [RelayCommand]
    private void Close()
    {
        // Passes IsUpgradeComplete so a close after a failed step 5 reports the same result as a
        // cancel.
        RequestClose?.Invoke(IsUpgradeComplete);
    }

    /// <summary>
    /// Creates a restricted Vast API key scoped to this cluster.
    /// </summary>
    private async Task<string?> CreateRestrictedVastApiKeyAsync(string clusterName)
    {
        try
        {
            // The key from the provider's app settings authorises creation of the narrower key.
            // Without it, no request is made.
            var masterKey = _appSettingsService.Settings?.GetProviderSettings<VastAiAppSettings>()?.ApiKey;
            if (string.IsNullOrEmpty(masterKey))
            {
                _logger?.LogWarning("No Vast.ai API key configured — cannot create restricted key");
                ProviderApiKeyStatus = "No Vast.ai API key in settings";
                return null;
            }

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", masterKey);

            // Restricted key permissions
            var body = new
            {
                name = $"infer-host-{clusterName}",
                permissions = new
                {
                    user = new { _vn = new { }, _br = new { }, _biu = new { } }
                }
            };

            // The CALDADEX_VAST_URL environment variable, when set, replaces the default console
            // base URL. The request body names the key after the cluster, for example
            // "infer-host-demo" for subdomain "demo".
            var response = await client.PostAsJsonAsync($"{Environment.GetEnvironmentVariable("CALDADEX_VAST_URL") ?? "https://console.vast.ai"}/api/v0/auth/apikeys/", body);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<JsonElement>();
                // Reads the new key from the response's "key" property. A missing property throws
                // and falls to the catch below, which records a generic failure status.
                var key = result.GetProperty("key").GetString();
                ProviderApiKeyStatus = $"Dedicated key created: infer-host-{clusterName}";
                _logger?.LogInformation("Created restricted Vast API key: infer-host-{ClusterName}", clusterName);
                return key;
            }
            else
            {
                var err = await response.Content.ReadAsStringAsync();
                _logger?.LogWarning("Failed to create restricted Vast API key: {Status} {Error}", response.StatusCode, err);
                ProviderApiKeyStatus = "Key creation failed — add manually in Clusters settings";
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to create restricted Vast API key");
            ProviderApiKeyStatus = "Key creation failed";
        }

        // Reached after a non-success response or a caught exception, so the caller receives null
        // in both cases.
        return null;
    }

}
