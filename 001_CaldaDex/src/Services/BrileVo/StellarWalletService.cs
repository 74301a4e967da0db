using CaldaDex.Models;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using Stellar.RPC;
using System.Linq;
using static Stellar.SCVal.ScvAddress;
using CaldaDex.ViewModels;
using static Stellar.Operation.bodyUnion;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Stellar Network wallet service implementation optimized for single-user desktop environment
/// Supports XLM, USDC, EURC on Stellar testnet and mainnet
/// </summary>
public class StellarWalletService : IWalletService
{
    private readonly ISecureStorage _secureStorage;
    private readonly ILogger<StellarWalletService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMasterPasswordService _masterPasswordService;
    private readonly IAppSettingsService _appSettingsService;

    // Token contract addresses (Stellar asset contract addresses)
    private const string USDC_CONTRACT_TESTNET = "CBIELTK6YBZJU5UP2WWQEUCYKLPU6AUNZ2BQ4WWFEIE3USCIHMXQDAMA";
    private const string EURC_CONTRACT_TESTNET = "CCUUDM434BMZMYWYDITHFXHDMIVTGGD6T2I5UKNX5BSLXLW7HVR4MCGZ";

    // Mainnet contract addresses
    private const string USDC_CONTRACT_MAINNET = "CCW67TSZV3SSS2HXMBQ5JFGCKJNXKZM7UQUWUZPUTHXSTZLEO7SJMI75";
    private const string EURC_CONTRACT_MAINNET = "CDTKPWPLOURQA2SGTKTUQOWRCBZEORB4BWBOMJ3D3ZTQQSGE5F6JBQLV";

    // Asset issuer addresses
    private const string USDC_ISSUER_TESTNET = "GBBD47IF6LWK7P7MDEVSCWR7DPUWV3NY3DTQEVFL4NAT4AQH3ZLLFLA5";
    private const string EURC_ISSUER_TESTNET = "GB3Q6QDZYTHWT7E5PVS3W7FUT5GVAFC5KSZFFLPU25GO7VTC3NM2ZTVO";
    private const string USDC_ISSUER_MAINNET = "GA5ZSEJYB37JRC5AVCIA5MOP4RHTM335X2KGX3IHOJAPP5RE34K4KZVN";
    private const string EURC_ISSUER_MAINNET = "GDHU6WRG4IEQXM5NZ4BMPKOXHW76MZM4Y2IEMFDVXBSDP6SJY4ITNPP2";

    // Friendbot API for funding testnet accounts
    private static readonly string FRIENDBOT_URL = Environment.GetEnvironmentVariable("CALDADEX_FRIENDBOT_URL") ?? "https://friendbot.stellar.org/";

    public StellarWalletService(
        ISecureStorage secureStorage,
        IHttpClientFactory httpClientFactory,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        ILogger<StellarWalletService> logger)
    {
        _secureStorage = secureStorage;
        _httpClientFactory = httpClientFactory;
        _masterPasswordService = masterPasswordService;
        _appSettingsService = appSettingsService;
        _logger = logger;
    }

    /// <summary>
    /// Create Stellar RPC client with proper HTTP client configuration
    /// </summary>
    private async Task<Stellar.RPC.StellarRPCClient> CreateStellarClient()
    {
        try
        {
            // Get RPC URL from app settings
            var rpcUrl = await GetCurrentRpcUrl();
            _logger.LogDebug("Creating Stellar RPC client with endpoint: {RpcUrl}", rpcUrl);

            // Create named HTTP client optimized for long-running RPC operations
            var httpClient = _httpClientFactory.CreateClient("StellarClient");
            // BaseAddress and Timeout may only be set before the first request, so a new factory
            // client is built per call rather than kept.
            httpClient.BaseAddress = new Uri(rpcUrl);
            httpClient.Timeout = TimeSpan.FromSeconds(30); // 30 second timeout for RPC calls

            // Add RPC authentication headers if configured for current network
            var appSettings = _appSettingsService.Settings;
            if (appSettings != null)
            {
                var auth = appSettings.GetCurrentRpcAuth(appSettings.CurrentNetworkType);
                if (auth.HasValue)
                {
                    // TryAddWithoutValidation lets header values that fail strict HTTP format
                    // checks still be sent as they are.
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation(auth.Value.headerName, auth.Value.headerValue);
                }
            }

            // The Stellar SDK takes a client factory; this one hands out the client built above
            var clientFactory = new SharedHttpClientFactory(httpClient);

            // Create Stellar RPC client with proper configuration
            var client = new Stellar.RPC.StellarRPCClient(clientFactory);

            _logger.LogDebug("Stellar RPC client created successfully ");
            return client;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create Stellar RPC client");
            throw;
        }
    }

    /// <summary>
    /// Get RPC URL for current network
    /// </summary>
    private async Task<string> GetCurrentRpcUrl()
    {
        try
        {
            var appSettings = _appSettingsService.Settings;
            if (appSettings != null)
            {
                var url = appSettings.CurrentNetworkType switch
                {
                    NetworkType.Testnet => appSettings.StellarRpcServerTestnet,
                    NetworkType.Mainnet => appSettings.StellarRpcServerMainnet,
                    _ => throw new ArgumentException($"Unsupported network type: {appSettings.CurrentNetworkType}")
                };
                // The switch itself is synchronous; Task.FromResult only fits the async signature.
                return await Task.FromResult(url);
            }

            throw new InvalidOperationException("App settings not loaded");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not get RPC URL from settings");

            // Every failure, including the unsupported-network ArgumentException, is rethrown as
            // the same "not loaded" message; the original is kept only in the log.
            throw new InvalidOperationException("App settings not loaded");
        }
    }

    /// <summary>
    /// Get Stellar KeyPair for account signing operations
    /// </summary>
    public async Task<Stellar.MuxedAccount.KeyTypeEd25519?> GetKeyPairAsync(string publicKey)
    {
        _logger.LogDebug("Getting KeyPair for account {PublicKey}",
            publicKey.Substring(0, 8) + "...");

        try
        {
            // Retrieve private key from secure storage
            var secretKey = await _secureStorage.RetrieveAccountSecretAsync(publicKey);
            if (string.IsNullOrEmpty(secretKey))
            {
                _logger.LogWarning("No secret key found for account {PublicKey}",
                    publicKey.Substring(0, 8) + "...");
                return null;
            }

            // Create signing account from secret key
            var keyPair = Stellar.MuxedAccount.FromSecretSeed(secretKey);

            _logger.LogDebug("Successfully retrieved KeyPair for account {PublicKey}",
                publicKey.Substring(0, 8) + "...");

            return keyPair;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get KeyPair for account {PublicKey}",
                publicKey.Substring(0, 8) + "...");
            return null;
        }
    }

    /// <summary>
    /// Create a new non-custodial wallet account
    /// </summary>
    public async Task<AccountInfo> CreateAccountAsync(string accountName)
    {
        _logger.LogInformation("Creating new wallet account: {AccountName}", accountName);

        var appSettings = _appSettingsService.Settings;

        try
        {
            // Generate new Stellar keypair directly (no seed phrases)
            var keyPair = Stellar.MuxedAccount.Random();

            var accountInfo = new AccountInfo
            {
                PublicKey = keyPair.AccountId,
                Alias = accountName,
                HasSecretKey = true,
                IsDefault = false,
                StoredAt = DateTime.UtcNow,
                NetworkType = appSettings.CurrentNetworkType,
                IsActive = false, // New accounts are not funded
                Metadata = new Dictionary<string, string>
                {
                    ["Icon"] = "\uF275" // Default icon
                }
            };

            // Store in secure storage
            await _secureStorage.CreateAccountAsync(accountInfo, keyPair.SecretSeed);

            // Check if account needs funding on testnet
            try
            {
                // A freshly generated account is not on the ledger, so this normally just records
                // IsActive = false and a zero XLM balance.
                await RefreshAccountInfoFromBlockchain(accountInfo);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Account not yet funded on blockchain: {PublicKey}", accountInfo.PublicKey);
            }

            return accountInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create account: {AccountName}", accountName);
            throw;
        }
    }

    /// <summary>
    /// Import existing wallet from private key
    /// </summary>
    public async Task<AccountInfo> ImportAccountAsync(string accountName, string privateKey)
    {
        _logger.LogInformation("Importing wallet account: {AccountName}", accountName);

        try
        {
            var appSettings = _appSettingsService.Settings;

            // Create keypair from private key
            var keyPair = Stellar.MuxedAccount.FromSecretSeed(privateKey);


            var accountInfo = new AccountInfo
            {
                PublicKey = keyPair.AccountId,
                Alias = accountName,
                HasSecretKey = true,
                IsDefault = false,
                StoredAt = DateTime.UtcNow,
                NetworkType = appSettings.CurrentNetworkType,
                Metadata = new Dictionary<string, string>
                {
                    ["Icon"] = "\uF019" // Icon for imported wallet
                }
            };

            // Store in secure storage
            await _secureStorage.CreateAccountAsync(accountInfo, privateKey);

            // Unlike CreateAccountAsync, this refresh is not guarded, so a storage update failure
            // after the account was stored still fails the import.
            await RefreshAccountBalancesAsync(accountInfo);

            return accountInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to import account: {AccountName}", accountName);
            throw;
        }
    }

    /// <summary>
    /// Add public key as watch-only account
    /// </summary>
    public async Task<AccountInfo> AddWatchOnlyAccountAsync(string accountName, string publicKey)
    {
        _logger.LogInformation("Adding watch-only account: {AccountName}", accountName);

        try
        {
            var appSettings = _appSettingsService.Settings;

            var accountInfo = new AccountInfo
            {
                PublicKey = publicKey,
                Alias = accountName,
                HasSecretKey = false,
                IsDefault = false,
                StoredAt = DateTime.UtcNow,
                NetworkType = appSettings.CurrentNetworkType,
                Metadata = new Dictionary<string, string>
                {
                    ["Icon"] = "\uF06E" // Eye/visibility icon for watch-only account
                }
            };

            // Store in secure storage (no private key)
            await _secureStorage.CreateAccountAsync(accountInfo, null);

            await RefreshAccountBalancesAsync(accountInfo);

            return accountInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add watch-only account: {AccountName}", accountName);
            throw;
        }
    }

    /// <summary>
    /// Load all configured accounts from database
    /// </summary>
    public async Task<List<AccountInfo>> LoadAccountsAsync()
    {
        try
        {
            _logger.LogDebug("Loading all accounts");

            return await _secureStorage.ListAccountsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load accounts");
            return new List<AccountInfo>();
        }
    }

    /// <summary>
    /// Load accounts for specific network
    /// </summary>
    public async Task<List<AccountInfo>> LoadAccountsByNetworkAsync(NetworkType networkType)
    {
        try
        {
            _logger.LogDebug("Loading accounts for network: {NetworkType}", networkType);

            return await _secureStorage.ListAccountsByNetworkAsync(networkType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load accounts for network: {NetworkType}", networkType);
            return new List<AccountInfo>();
        }
    }

    /// <summary>
    /// Get account information and refresh from blockchain
    /// </summary>
    public async Task<AccountInfo> GetAccountInfoAsync(string publicKey)
    {
        try
        {
            // Stored accounts only; an address that is not stored throws even when it exists on
            // chain.
            var accountInfo = await RefreshAccountBalancesAsync(publicKey);
            if (accountInfo == null)
            {
                throw new InvalidOperationException($"Account not found: {publicKey}");
            }

            return accountInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get account info: {PublicKey}", publicKey);
            throw;
        }
    }

    /// <summary>
    /// Get account balance for specific currency
    /// </summary>
    public async Task<decimal> GetBalanceAsync(string publicKey, Currency currency)
    {
        try
        {
            _logger.LogDebug("Getting {Currency} balance for account: {PublicKey}", currency, publicKey);


            var appSettings = _appSettingsService.Settings;

            switch (currency)
            {
                case Currency.XLM:
                    // XLM uses the native Stellar asset
                    return await GetXlmBalanceAsync(publicKey);

                case Currency.USDC:
                    return await GetTokenBalanceAsync(publicKey, GetUsdcContractAddress(appSettings));

                case Currency.EURC:
                    return await GetTokenBalanceAsync(publicKey, GetEurcContractAddress(appSettings));

                default:
                    throw new ArgumentException($"Unsupported currency: {currency}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get {Currency} balance for account: {PublicKey}", currency, publicKey);
            // Errors and unsupported currencies return 0 instead of throwing, so a zero balance
            // can also mean the read failed.
            return 0;
        }
    }

    /// <summary>
    /// Refresh account balance from blockchain
    /// </summary>
    public async Task<AccountInfo> RefreshAccountBalancesAsync(string publicKey)
    {

        try
        {
            // Get account info from storage
            var accountInfo = await _secureStorage.RetrieveAccountAsync(publicKey);
            if (accountInfo == null)
            {
                throw new InvalidOperationException($"Account not found: {publicKey}");
            }

            // Update blockchain data
            await RefreshAccountBalancesAsync(accountInfo);

            return accountInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh balances for account: {PublicKey}", publicKey);
            throw;
        }
    }

    private async Task RefreshAccountBalancesAsync(AccountInfo accountInfo)
    {
        // First, discover any new trustlines that might exist
        await DiscoverNewTrustlinesAsync(accountInfo);

        // Then refresh balances for all known activated currencies
        await RefreshAccountInfoFromBlockchain(accountInfo);

        // Update storage with refreshed data
        await _secureStorage.UpdateAccountAsync(accountInfo);

        _logger.LogDebug("Account balances refreshed for {PublicKey}: {CurrencyCount} currencies tracked",
            accountInfo.PublicKey.Substring(0, 8) + "...", accountInfo.ActivatedCurrencies.Count);
    }

    #region Payment Transaction Methods

    /// <summary>
    /// Transfer assets between accounts via blockchain
    /// </summary>
    public async Task<TransactionResult> TransferAsync(string fromPublicKey, string toPublicKey, decimal amount, Currency currency, string memo = "")
    {
        _logger.LogInformation("Initiating transfer: {Amount} {Currency} from {From} to {To}",
            amount, currency, fromPublicKey.Substring(0, 8) + "...", toPublicKey.Substring(0, 8) + "...");

        try
        {
            // First validate the payment
            var validation = await ValidatePaymentAsync(fromPublicKey, toPublicKey, amount, currency);
            if (!validation.IsValid)
            {
                return new TransactionResult
                {
                    Status = TransactionStatus.Failed,
                    ErrorMessage = string.Join("; ", validation.Errors),
                    FromPublicKey = fromPublicKey,
                    ToPublicKey = toPublicKey,
                    Amount = amount
                };
            }

            // Get private key for signing
            var privateKey = await _secureStorage.RetrieveAccountSecretAsync(fromPublicKey);
            if (string.IsNullOrEmpty(privateKey))
            {
                return new TransactionResult
                {
                    Status = TransactionStatus.Failed,
                    ErrorMessage = "Private key not available for source account",
                    FromPublicKey = fromPublicKey,
                    ToPublicKey = toPublicKey,
                    Amount = amount
                };
            }

            // Create and submit the payment transaction
            var result = await CreateAndSubmitPaymentAsync(privateKey, toPublicKey, amount, currency, memo);

            _logger.LogInformation("Transfer completed: {TransactionId} with status {Status}",
                result.TransactionId, result.Status);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to transfer {Amount} {Currency} from {From} to {To}",
                amount, currency, fromPublicKey.Substring(0, 8) + "...", toPublicKey.Substring(0, 8) + "...");

            return new TransactionResult
            {
                Status = TransactionStatus.Failed,
                ErrorMessage = ex.Message,
                FromPublicKey = fromPublicKey,
                ToPublicKey = toPublicKey,
                Amount = amount
            };
        }
    }

    /// <summary>
    /// Validate payment parameters before transaction
    /// </summary>
    public async Task<PaymentValidationResult> ValidatePaymentAsync(string fromPublicKey, string toPublicKey, decimal amount, Currency currency)
    {
        try
        {
            _logger.LogDebug("Validating payment: {Amount} {Currency} from {From} to {To}",
                amount, currency, fromPublicKey.Substring(0, 8) + "...", toPublicKey.Substring(0, 8) + "...");

            var result = new PaymentValidationResult();

            // Validate basic parameters
            if (amount <= 0)
            {
                result.AddError("Amount must be greater than zero");
            }

            if (string.IsNullOrEmpty(fromPublicKey) || fromPublicKey == toPublicKey)
            {
                result.AddError("Invalid source or destination account");
            }

            // Check if source account has private key (required for signing)
            var hasPrivateKey = await HasPrivateKeyAsync(fromPublicKey);
            if (!hasPrivateKey)
            {
                result.AddError("Source account is not managed (no private key available)");
            }

            // Get source account balance
            var sourceBalance = await GetBalanceAsync(fromPublicKey, currency);
            var estimatedFee = await EstimateTransactionFeeAsync(fromPublicKey, toPublicKey, amount, currency);
            result.EstimatedFee = estimatedFee;

            // Check if destination account exists (for account creation vs payment)
            var destinationExists = false;
            try
            {
                destinationExists = await CheckDestinationAccountExistsAsync(toPublicKey);
            }
            catch (Exception ex)
            {
                // If we can't check destination existence (e.g., RPC timeout), assume it needs creation with CreateAccount
                _logger.LogDebug(ex, "Could not check destination account existence during validation");
                // Don't fail validation just because destination check failed - we'll try CreateAccount operation if needed
            }
            if (currency == Currency.XLM)
            {

                // XLM-specific validation with account creation logic
                decimal totalRequired;


                if (destinationExists)
                {
                    // Direct payment - destination account exists
                    totalRequired = amount + estimatedFee + 1.0m;
                    result.SourceBalanceAfter = sourceBalance - amount - estimatedFee;
                }
                else
                {
                    // Account creation - destination account doesn't exist
                    totalRequired = amount + estimatedFee + 1.0m;

                    // Calculate source balance after transaction
                    result.SourceBalanceAfter = sourceBalance - amount - estimatedFee;

                    // Warn that the amount becomes the new account's minimum balance
                    if (amount >= 1.0m)
                    {
                        result.AddWarning(
                            $"Creating account will lock {amount} XLM as minimum balance in destination account");
                    }
                }


                if (sourceBalance < totalRequired)
                {
                    result.AddError($"Insufficient balance. Required: {totalRequired} XLM, Available: {sourceBalance} XLM");
                }
            }
            else
            {
                if (sourceBalance < amount)
                {
                    result.AddError($"Insufficient {currency} balance. Required: {amount}, Available: {sourceBalance}");
                }

                // Also check XLM balance for fees
                var xlmBalance = await GetBalanceAsync(fromPublicKey, Currency.XLM);
                // Token payments still need XLM in the source for the fee plus the same 1 XLM
                // margin. At the 5000-stroop fallback fee that is 1.0005 XLM.
                if (xlmBalance < estimatedFee + 1.0m)
                {
                    result.AddError($"Insufficient XLM for transaction fee. Required: {estimatedFee + 1.0m}, Available: {xlmBalance}");
                }

                result.SourceBalanceAfter = sourceBalance - amount;
            }

            // Check destination account status
            if (currency == Currency.XLM)
            {
                // XLM can create accounts on-demand, so mark as valid even if account doesn't exist
                result.DestinationAccountExists = destinationExists;

                if (!destinationExists)
                {
                    // XLM minimum is 1 XLM (10000000 stroops = 1 XLM in Stellar)
                    if (amount < 1.0m)
                    {
                        result.AddError("Creating new accounts requires at least 1 XLM");
                    }
                }
            }
            else
            {
                // Token transfers require the destination account to exist as Stellar accounts can't receive tokens without trustlines
                try
                {
                    result.DestinationAccountExists = await CheckDestinationAccountExistsAsync(toPublicKey);
                    if (!result.DestinationAccountExists)
                    {
                        result.AddError("Destination account does not exist and is required for token payments");
                    }
                }
                catch
                {
                    result.DestinationAccountExists = false;
                    result.AddError("Destination account does not exist and is required for token payments");
                }
            }

            // Check if trustline is required and exists for non-XLM currencies
            if (currency != Currency.XLM)
            {
                result.RequiresTrustline = true;

                try
                {
                    var appSettings = _appSettingsService.Settings;
                    string contractAddress = currency == Currency.USDC
                        ? GetUsdcContractAddress(appSettings)
                        : GetEurcContractAddress(appSettings);

                    // Trustline presence is inferred from whether the destination's balance()
                    // contract call simulates to an integer result; any failure counts as no
                    // trustline.
                    bool hasTrustline = await HasTokenBalance(toPublicKey, contractAddress);
                    if (!hasTrustline)
                    {
                        result.AddError($"Destination account does not have a trustline for {currency}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not verify destination trustline for {Currency}", currency);
                    result.AddError($"Could not verify destination trustline for {currency}");
                }
            }


            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate payment: {From} to {To}",
                fromPublicKey.Substring(0, 8) + "...", toPublicKey.Substring(0, 8) + "...");

            return PaymentValidationResult.Failure($"Validation error: {ex.Message}");
        }
    }

    public async Task<List<TransactionResult>> GetTransactionHistoryAsync(string publicKey, int limit = 50)
    {
        _logger.LogInformation("Getting transaction history for {PublicKey} (limit: {Limit})", publicKey, limit);

        try
        {
            var stellarClient = await CreateStellarClient();
            var transactions = new List<TransactionResult>();

            // Get latest ledger to determine time range
            var latestLedger = await stellarClient.GetLatestLedgerAsync();
            if (latestLedger?.Sequence == null)
            {
                _logger.LogWarning("Could not determine latest ledger, returning empty history");
                return transactions;
            }

            _logger.LogInformation("Latest ledger: {Ledger}", latestLedger.Sequence);

            // Search from a reasonable historical point
            // 500 ledgers back (~40 minutes at 5 sec/ledger) to be safe
            long startLedger = Math.Max(1, latestLedger.Sequence - 500);
            _logger.LogInformation("Searching from ledger {Start} to {End}", startLedger, latestLedger.Sequence);

            int totalTransactionsScanned = 0;

            // Get transactions from the ledger range
            var getTransactionsParams = new GetTransactionsParams
            {
                StartLedger = startLedger,
                Pagination = new Pagination { Limit = 200 } // Get up to 200 transactions per call
            };

            // Only one page of up to 200 transactions is read, so busy periods can drop matches
            // past that page.
            var response = await stellarClient.GetTransactionsAsync(getTransactionsParams);

            if (response?.Transactions != null)
            {
                totalTransactionsScanned = response.Transactions.Count;
                _logger.LogInformation("RPC returned {Count} transactions", totalTransactionsScanned);

                foreach (var transaction in response.Transactions)
                {
                    try
                    {
                        var transactionResult = await ParseTransactionForAccount(transaction, publicKey);
                        if (transactionResult != null)
                        {
                            _logger.LogInformation("Found matching transaction: {Direction} {Amount} {Currency}",
                                transactionResult.Metadata.GetValueOrDefault("Direction"),
                                transactionResult.Amount,
                                transactionResult.Metadata.GetValueOrDefault("Currency"));
                            transactions.Add(transactionResult);
                            if (transactions.Count >= limit)
                            {
                                break; // Stop when we reach the limit
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to parse transaction");
                        // Continue processing other transactions
                    }
                }
            }
            else
            {
                _logger.LogWarning("RPC returned null or no transactions");
            }

            // Sort by timestamp descending (newest first)
            transactions.Sort((a, b) => (b.ProcessedAt ?? DateTime.MinValue).CompareTo(a.ProcessedAt ?? DateTime.MinValue));

            _logger.LogInformation("Found {Count} transactions for account {PublicKey} (scanned {Total})",
                transactions.Count, publicKey.Substring(0, 8) + "...", totalTransactionsScanned);

            // The loop already stops at the limit, so Take only guards against a later change to
            // the loop.
            return transactions.Take(limit).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get transaction history for {PublicKey}", publicKey.Substring(0, 8) + "...");
            return new List<TransactionResult>();
        }
    }

    /// <summary>
    /// Returns the latest ledger sequence number from the connected RPC.
    /// </summary>
    public async Task<long?> GetCurrentLedgerAsync()
    {
        try
        {
            var stellarClient = await CreateStellarClient();
            var latestLedger = await stellarClient.GetLatestLedgerAsync();
            return latestLedger?.Sequence;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get current ledger");
            return null;
        }
    }

    /// <summary>
    /// Polls for confirmed transactions since a given ledger, filtered to the provided wallet public keys.
    /// This is an efficient low-rate background call (single RPC per interval).
    /// </summary>
    /// <param name="fromLedger">Start ledger sequence.</param>
    /// <param name="accountPublicKeys">Wallet public keys to match against.</param>
    /// <returns>
    /// A tuple of (recent matching transactions, ledger to poll from next, number of transactions scanned).
    /// </returns>
    public async Task<(List<TransactionResult> Transactions, long NewFromLedger, int TransactionsScanned)> GetTransactionsSinceLedgerAsync(
        long fromLedger, IEnumerable<string> accountPublicKeys)
    {
        var allResults = new List<TransactionResult>();
        // Keys are compared case-insensitively here, but ParseOperationForAccount compares with
        // ==, which is case-sensitive.
        var accountSet = new HashSet<string>(accountPublicKeys, StringComparer.OrdinalIgnoreCase);

        try
        {
            var stellarClient = await CreateStellarClient();

            // Get current latest ledger
            var latestLedger = await stellarClient.GetLatestLedgerAsync();
            if (latestLedger?.Sequence == null)
            {
                _logger.LogWarning("Could not determine latest ledger");
                return (allResults, fromLedger, 0);
            }

            long currentLedger = latestLedger.Sequence;

            // Don't poll if we're already up to date
            if (fromLedger >= currentLedger)
            {
                return (allResults, currentLedger, 0);
            }

            _logger.LogDebug("Polling ledgers {From} to {To} for {Count} accounts",
                fromLedger, currentLedger, accountSet.Count);

            var getTransactionsParams = new GetTransactionsParams
            {
                StartLedger = fromLedger,
                Pagination = new Pagination { Limit = 200 }
            };

            var response = await stellarClient.GetTransactionsAsync(getTransactionsParams);

            int totalTransactionsScanned = response?.Transactions?.Count ?? 0;
            long maxLedgerWithTransactions = fromLedger;

            if (totalTransactionsScanned > 0)
            {
                _logger.LogInformation("RPC returned {Count} txns from ledger {From}. Looking for accounts: {Accounts}",
                    totalTransactionsScanned, fromLedger, string.Join(", ", accountSet.Select(a => a.Substring(0, 8) + "...")));
            }
            else
            {
                _logger.LogWarning("RPC returned 0 transactions for ledger {From}!", fromLedger);
            }

            if (response?.Transactions != null)
            {
                // Log first 3 raw transactions to debug parsing
                foreach (var transaction in response.Transactions.Take(3))
                {
                    try
                    {
                        // Log raw structure
                        var env = transaction.TransactionEnvelope;
                        Stellar.Transaction? tx = env is Stellar.TransactionEnvelope.EnvelopeTypeTx envTx ? envTx.v1?.tx : null;
                        var txSource = tx?.sourceAccount != null ? GetAccountId(tx.sourceAccount) : "?";
                        _logger.LogInformation("Sample tx in ledger {Ledger}: source={Source}",
                            transaction.Ledger, txSource?.Length > 8 ? txSource.Substring(0, 8) : txSource ?? "null");
                    }
                    catch { }
                }

                foreach (var transaction in response.Transactions)
                {
                    // Track highest ledger seen
                    if (transaction.Ledger > maxLedgerWithTransactions)
                        maxLedgerWithTransactions = transaction.Ledger;

                    foreach (var accountKey in accountSet)
                    {
                        try
                        {
                            var transactionResult = await ParseTransactionForAccount(transaction, accountKey);
                            if (transactionResult != null)
                            {
                                // Tag with which account key matched so the caller can route it
                                transactionResult.Metadata["AccountPublicKey"] = accountKey;
                                allResults.Add(transactionResult);
                                _logger.LogInformation("*** MATCH! Ledger {Ledger}, account {Account} ***",
                                    transaction.Ledger, accountKey.Substring(0, 8) + "...");
                                // A transaction is reported for the first matching account only; a
                                // transfer between two watched accounts appears once, tagged with
                                // the set's iteration order.
                                break; // matched this account, no need to check other accounts for same tx
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Failed to parse transaction");
                        }
                    }
                }
            }

            // Advance the poll window
            long newFromLedger;
            if (totalTransactionsScanned > 0)
            {
                // Start after the highest ledger we've seen, unless the page came back full and that
                // ledger is past fromLedger: then its rest may be unread, so start at it again
                newFromLedger = totalTransactionsScanned >= getTransactionsParams.Pagination.Limit && maxLedgerWithTransactions > fromLedger
                    ? maxLedgerWithTransactions : maxLedgerWithTransactions + 1;
                _logger.LogDebug("Scanned ledgers {From} to {To} (max ledger in batch: {Max})",
                    fromLedger, newFromLedger, maxLedgerWithTransactions);
            }
            else
            {
                // No transactions at all - advance by a reasonable amount
                newFromLedger = Math.Min(fromLedger + 360, currentLedger); // ~30 minutes
                _logger.LogDebug("No transactions from ledger {From}, advancing to {To} (current: {Current})",
                    fromLedger, newFromLedger, currentLedger);
            }

            if (allResults.Count > 0)
            {
                _logger.LogInformation("Found {Count} transactions for monitored accounts in ledgers {From}-{To}",
                    allResults.Count, fromLedger, maxLedgerWithTransactions);
            }
            return (allResults, newFromLedger, totalTransactionsScanned);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scan transactions since ledger {Ledger}", fromLedger);
            // On failure the cursor is not moved, so the next poll retries the same range.
            return (allResults, fromLedger, 0);
        }
    }

    /// <summary>
    /// Parse a transaction envelope to extract transaction details relevant to an account
    /// </summary>
    private async Task<TransactionResult?> ParseTransactionForAccount(Stellar.RPC.Transactions transaction, string publicKey)
    {
        try
        {
            if (transaction.TransactionEnvelope == null) return null;

            // Handle different envelope types
            Stellar.Transaction? tx = transaction.TransactionEnvelope switch
            {
                Stellar.TransactionEnvelope.EnvelopeTypeTx envTx => envTx.v1?.tx,
                Stellar.TransactionEnvelope.EnvelopeTypeTxV0 => null,
                Stellar.TransactionEnvelope.EnvelopeTypeTxFeeBump => null,
                _ => null
            };

            if (tx?.operations == null) return null;

            // Get source account ID
            var txSourceAccount = GetAccountId(tx.sourceAccount);

            foreach (var operation in tx.operations)
            {
                var result = await ParseOperationForAccount(operation, publicKey, transaction, txSourceAccount);
                if (result != null)
                {
                    // Only the first operation involving the account is reported, even if the
                    // transaction contains several.
                    return result;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse transaction for account {PublicKey}", publicKey.Substring(0, 8) + "...");
            return null;
        }
    }

    private async Task<TransactionResult?> ParseOperationForAccount(
        Stellar.Operation operation,
        string publicKey,
        Stellar.RPC.Transactions transaction,
        string txSourceAccount)
    {
        try
        {
            // Get source account for operation (may override transaction source)
            var opSourceAccount = GetAccountId(operation.sourceAccount);
            // An operation-level source overrides the transaction source, as in the Stellar
            // transaction model.
            var effectiveSource = string.IsNullOrEmpty(opSourceAccount) ? txSourceAccount : opSourceAccount;

            // Check for CreateAccount operation
            if (operation.body is Stellar.Operation.bodyUnion.CreateAccount createAccountBody)
            {
                var createOp = createAccountBody.createAccountOp;
                var destinationAccount = (createOp.destination?.InnerValue is Stellar.PublicKey.PublicKeyTypeEd25519 pk)
                    ? Stellar.Utilities.StrKey.EncodeStellarAccountId(pk.ed25519) : string.Empty;

                var isSource = effectiveSource == publicKey;
                var isDestination = destinationAccount == publicKey;
                if (!isSource && !isDestination) return null;

                // 7 decimals: a starting balance of 25,000,000 stroops is 2.5 XLM.
                var amount = (decimal)createOp.startingBalance / 10_000_000; // 7 decimal places

                return new TransactionResult
                {
                    TransactionId = transaction.TxHash ?? "",
                    Status = transaction.Status == "SUCCESS" ? TransactionStatus.Success : TransactionStatus.Failed,
                    FromPublicKey = effectiveSource,
                    ToPublicKey = destinationAccount,
                    Amount = amount,
                    Fee = 0,
                    Memo = "",
                    ProcessedAt = DateTimeOffset.FromUnixTimeSeconds(transaction.CreatedAt).DateTime,
                    Metadata = new Dictionary<string, object>
                    {
                        ["Ledger"] = transaction.Ledger,
                        ["Direction"] = isDestination ? "Account Created" : "Created Account",
                        ["Currency"] = "XLM",
                        ["Status"] = transaction.Status,
                        ["OperationType"] = "CreateAccount"
                    }
                };
            }

            // Check if this operation involves our account as source or destination
            if (operation.body is Stellar.Operation.bodyUnion.Payment paymentBody)
            {
                var paymentOp = paymentBody.paymentOp;
                var destinationAccount = GetAccountId(paymentOp.destination);

                // Check if our account is involved
                var isSource = effectiveSource == publicKey;
                var isDestination = destinationAccount == publicKey;

                if (!isSource && !isDestination)
                {
                    return null;
                }

                _logger.LogInformation("*** PAYMENT MATCH FOUND! Source={Source}, Dest={Dest}, LookingFor={LookingFor}",
                    effectiveSource, destinationAccount, publicKey);

                // Extract amount in XLM units (convert from stroops)
                var amount = (decimal)paymentOp.amount / 10_000_000; // 7 decimal places

                // Extract asset/currency from payment operation
                var currency = "XLM"; // Default to XLM
                if (paymentOp.asset is Stellar.Asset.AssetTypeCreditAlphanum4 asset4)
                {
                    // Extract 4-character asset code from byte array (using byte[] property)
                    currency = new string(asset4.alphaNum4.assetCode.InnerValue.Select(b => (char)b).ToArray()).TrimEnd('\0');
                }
                else if (paymentOp.asset is Stellar.Asset.AssetTypeCreditAlphanum12 asset12)
                {
                    // Extract 12-character asset code from byte array (using byte[] property)
                    currency = new string(asset12.alphaNum12.assetCode.InnerValue.Select(b => (char)b).ToArray()).TrimEnd('\0');
                }

                return new TransactionResult
                {
                    TransactionId = transaction.TxHash ?? "",
                    Status = transaction.Status == "SUCCESS" ? TransactionStatus.Success : TransactionStatus.Failed,
                    FromPublicKey = effectiveSource,
                    ToPublicKey = destinationAccount,
                    Amount = amount,
                    Fee = 0, // Fee would need to be calculated separately
                    Memo = "", // Payment operations don't have memos attached
                    ProcessedAt = DateTimeOffset.FromUnixTimeSeconds(transaction.CreatedAt).DateTime,
                    Metadata = new Dictionary<string, object>
                    {
                        ["Ledger"] = transaction.Ledger,
                        ["Direction"] = isSource ? "Sent" : "Received",
                        ["Currency"] = currency,
                        ["Status"] = transaction.Status,
                        ["OperationType"] = "Payment"
                    }
                };
            }

            // Check for PathPayment operations (conversions)
            if (operation.body is Stellar.Operation.bodyUnion.PathPaymentStrictReceive or Stellar.Operation.bodyUnion.PathPaymentStrictSend)
            {
                // The app's own conversions are strict-send: they carry the amount sent, not the amount received.
                var (pathDestination, pathAmount) = operation.body is Stellar.Operation.bodyUnion.PathPaymentStrictReceive pathReceiveBody
                    ? (pathReceiveBody.pathPaymentStrictReceiveOp.destination, pathReceiveBody.pathPaymentStrictReceiveOp.destAmount)
                    : (((Stellar.Operation.bodyUnion.PathPaymentStrictSend)operation.body).pathPaymentStrictSendOp.destination, ((Stellar.Operation.bodyUnion.PathPaymentStrictSend)operation.body).pathPaymentStrictSendOp.sendAmount);
                var destinationAccount = GetAccountId(pathDestination);

                var isSource = effectiveSource == publicKey;
                var isDestination = destinationAccount == publicKey;

                if (!isSource && !isDestination)
                {
                    return null;
                }

                // For strict-receive path payments, use the destination amount
                var amount = (decimal)pathAmount / 10_000_000;

                return new TransactionResult
                {
                    TransactionId = transaction.TxHash ?? "",
                    Status = transaction.Status == "SUCCESS" ? TransactionStatus.Success : TransactionStatus.Failed,
                    FromPublicKey = effectiveSource,
                    ToPublicKey = destinationAccount,
                    Amount = amount,
                    Fee = 0,
                    Memo = "",
                    ProcessedAt = DateTimeOffset.FromUnixTimeSeconds(transaction.CreatedAt).DateTime,
                    Metadata = new Dictionary<string, object>
                    {
                        ["Ledger"] = transaction.Ledger,
                        ["Direction"] = isSource ? "Sent" : "Received",
                        ["Currency"] = "Path Payment",
                        ["Status"] = transaction.Status,
                        ["OperationType"] = "PathPayment"
                    }
                };
            }

            // Check for InvokeHostFunction (contract invocations)
            if (operation.body is Stellar.Operation.bodyUnion.InvokeHostFunction invokeBody)
            {
                // These are contract calls, less common for user wallets
                if (effectiveSource == publicKey)
                {
                    return new TransactionResult
                    {
                        TransactionId = transaction.TxHash ?? "",
                        Status = transaction.Status == "SUCCESS" ? TransactionStatus.Success : TransactionStatus.Failed,
                        FromPublicKey = effectiveSource,
                        ToPublicKey = "", // Contract address would need to be extracted
                        Amount = 0, // Amount would need contract-specific parsing
                        Fee = 0,
                        Memo = "",
                        ProcessedAt = DateTimeOffset.FromUnixTimeSeconds(transaction.CreatedAt).DateTime,
                        Metadata = new Dictionary<string, object>
                        {
                            ["Ledger"] = transaction.Ledger,
                            ["Direction"] = "Contract Invocation",
                            ["Currency"] = "Contract",
                            ["Status"] = transaction.Status,
                            ["OperationType"] = "InvokeHostFunction"
                        }
                    };
                }
            }

            // Check for ChangeTrust operations (trustline creation)
            if (operation.body is Stellar.Operation.bodyUnion.ChangeTrust changeTrustBody)
            {
                if (effectiveSource == publicKey)
                {
                    var assetCode = "Unknown";
                    if (changeTrustBody.changeTrustOp.line is Stellar.ChangeTrustAsset.AssetTypeCreditAlphanum4 ct4)
                        assetCode = new string(ct4.alphaNum4.assetCode.InnerValue.Select(b => (char)b).ToArray()).TrimEnd('\0');
                    else if (changeTrustBody.changeTrustOp.line is Stellar.ChangeTrustAsset.AssetTypeCreditAlphanum12 ct12)
                        assetCode = new string(ct12.alphaNum12.assetCode.InnerValue.Select(b => (char)b).ToArray()).TrimEnd('\0');

                    return new TransactionResult
                    {
                        TransactionId = transaction.TxHash ?? "",
                        Status = transaction.Status == "SUCCESS" ? TransactionStatus.Success : TransactionStatus.Failed,
                        FromPublicKey = effectiveSource,
                        ToPublicKey = "",
                        Amount = 0,
                        Fee = 0,
                        Memo = "",
                        ProcessedAt = DateTimeOffset.FromUnixTimeSeconds(transaction.CreatedAt).DateTime,
                        Metadata = new Dictionary<string, object>
                        {
                            ["Ledger"] = transaction.Ledger,
                            ["Direction"] = "Trustline Change",
                            ["Currency"] = assetCode,
                            ["Status"] = transaction.Status,
                            ["OperationType"] = "ChangeTrust"
                        }
                    };
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to parse operation for account {PublicKey}", publicKey.Substring(0, 8) + "...");
            return null;
        }
    }

    /// <summary>
    /// Extract account ID from Stellar SDK MuxedAccount
    /// </summary>
    private string GetAccountId(Stellar.MuxedAccount? account)
    {
        if (account == null) return string.Empty;

        try
        {
            // MuxedAccount can have different key types, but we're assuming ED25519 for now
            if (account is Stellar.MuxedAccount.KeyTypeEd25519 ed25519Account)
            {
                // Use the AccountId if it is already available
                if (!string.IsNullOrEmpty(ed25519Account.AccountId))
                {
                    return ed25519Account.AccountId;
                }
                // Otherwise encode it manually
                if (ed25519Account.ed25519 != null)
                {
                    return Stellar.Utilities.StrKey.EncodeStellarAccountId(ed25519Account.ed25519);
                }
            }

            // Fallback to string representation
            var result = account.ToString();
            // A string that does not start with "G" is not a plain account ID, so muxed or other
            // forms return empty rather than a wrong address.
            if (!string.IsNullOrEmpty(result) && result.StartsWith("G"))
            {
                return result;
            }

            return string.Empty; // Return empty if can't extract proper account ID
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to extract account ID from MuxedAccount");
            return string.Empty;
        }
    }

    /// <summary>
    /// Extract memo from transaction
    /// </summary>
    private string? ParseMemo(Stellar.Operation operation)
    {
        // Memo is at transaction level, not operation level
        return null;
    }

    /// <summary>
    /// Get transaction status and details from Stellar RPC
    /// </summary>
    public async Task<TransactionResult?> GetTransactionStatusAsync(string transactionId)
    {
        _logger.LogDebug("Getting transaction status for {TransactionId} using SorobanRPCSDK", transactionId);

        try
        {
            // Create Stellar client for RPC interaction
            var stellarClient = await CreateStellarClient();

            // Query transaction status from Stellar RPC using the documented API
            var transaction = await stellarClient.GetTransactionAsync(new GetTransactionParams
            {
                Hash = transactionId
            });

            // Check the transaction status
            switch (transaction.Status)
            {
                case GetTransactionResult_Status.SUCCESS:
                case GetTransactionResult_Status.FAILED:
                    // Transaction found and processed - parse details
                        return await ParseTransactionResult(transaction, transactionId);

                case GetTransactionResult_Status.NOT_FOUND:
                    _logger.LogDebug("Transaction {TransactionId} not found", transactionId);
                    return null;

                default:
                    _logger.LogWarning("Unknown transaction status for {TransactionId}: {Status}",
                        transactionId, transaction.Status);
                    return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get transaction status for {TransactionId}", transactionId);
            return null;
        }
    }

    /// <summary>
    /// Parse transaction result and extract relevant information
    /// </summary>
    private async Task<TransactionResult?> ParseTransactionResult(Stellar.RPC.GetTransactionResult transaction, string txId)
    {
        try
        {
            var result = new TransactionResult
            {
                TransactionId = txId,
                Status = transaction.Status == Stellar.RPC.GetTransactionResult_Status.SUCCESS ?
                    TransactionStatus.Success : TransactionStatus.Failed,
                Fee = 0,
                ProcessedAt = DateTime.UtcNow, // SDK doesn't provide ledger close time directly
                Metadata = new Dictionary<string, object>
                {
                    ["Ledger"] = transaction.Ledger,
                    ["Successful"] = transaction.Status == Stellar.RPC.GetTransactionResult_Status.SUCCESS
                }
            };

            // Extract transaction details from envelope if available
            if (transaction.TransactionEnvelope != null)
            {
                try
                {
                    // Handle different envelope types
                    Stellar.Transaction? tx = transaction.TransactionEnvelope switch
                    {
                        Stellar.TransactionEnvelope.EnvelopeTypeTx envTx => envTx.v1?.tx,
                        Stellar.TransactionEnvelope.EnvelopeTypeTxFeeBump => null,
                        _ => null
                    };

                    if (tx?.operations?.Length > 0)
                    {
                        // Get source account from operation or transaction
                        var firstOp = tx.operations[0];
                        // Only the first operation is read; multi-operation transactions report
                        // just that one.
                        result.FromPublicKey = GetAccountId(firstOp.sourceAccount ?? tx.sourceAccount);

                        // Parse operation details based on operation type
                        if (firstOp.body is Stellar.Operation.bodyUnion.Payment paymentBody)
                        {
                            var paymentOp = paymentBody.paymentOp;
                            result.ToPublicKey = GetAccountId(paymentOp.destination);
                            result.Amount = (decimal)paymentOp.amount / 10_000_000; // Convert from stroops
                            result.Metadata["Currency"] = paymentOp.asset is Stellar.Asset.AssetTypeNative ? "XLM" : "Token";
                            result.Metadata["Direction"] = "Payment";
                        }
                        else if (firstOp.body is Stellar.Operation.bodyUnion.InvokeHostFunction invokeBody)
                        {
                            // Contract invocation - more complex parsing needed
                            result.Metadata["Currency"] = "Contract";
                            result.Metadata["Direction"] = "Contract Invocation";
                        }
                        // Extract memo if present
                        if (tx.memo is Stellar.Memo.MemoText memoText)
                        {
                            result.Memo = memoText.text;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not parse transaction envelope for transaction");
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse transaction result for transaction {TransactionId}", txId);

            // Return basic result with error
            return new TransactionResult
            {
                TransactionId = txId,
                Status = transaction.Status == Stellar.RPC.GetTransactionResult_Status.SUCCESS ?
                    TransactionStatus.Success : TransactionStatus.Failed,
                Fee = 0,
                ProcessedAt = DateTime.UtcNow,
                ErrorMessage = ex.Message
            };
        }
    }
    #endregion

    /// <summary>
    /// Fund a testnet account using Stellar Friendbot
    /// </summary>
    public async Task<TransactionResult> FundTestnetAccountAsync(string publicKey)
    {
        _logger.LogInformation("Funding testnet account with Friendbot and setting up trustlines: {PublicKey}", publicKey.Substring(0, 8) + "...");

        var appSettings = _appSettingsService.Settings;

        if (appSettings.CurrentNetworkType != NetworkType.Testnet)
        {
            return new TransactionResult
            {
                Status = TransactionStatus.Failed,
                ErrorMessage = "Friendbot funding is only available on testnet",
                ToPublicKey = publicKey
            };
        }

        try
        {
            // Step 1: Fund account with Friendbot (always do this regardless of trustline issues)
            var fundingResult = await CallFriendbotAsync(publicKey);

            if (fundingResult.Status != TransactionStatus.Success)
            {
                return fundingResult; // Friendbot funding failed
            }

            // Step 2: Attempt trustline setup after successful funding (with proper error handling)
            try
            {
                await SetupInitialTrustlinesAsync(publicKey);
                _logger.LogInformation("Testnet trustlines set up for {PublicKey}", publicKey.Substring(0, 8) + "...");

                // Add metadata about trustlines
                fundingResult.Metadata["TrustlinesSetup"] = true;
                fundingResult.Metadata["AvailableCurrencies"] = new[] { "XLM", "USDC", "EURC" };
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to set up trustlines for {PublicKey}, but funding was successful", publicKey.Substring(0, 8) + "...");

                // Still return success since funding worked, but note trustline issue
                fundingResult.Metadata["TrustlinesSetup"] = false;
                fundingResult.Metadata["TrustlineError"] = ex.Message;
            }

            return fundingResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fund testnet account: {PublicKey}", publicKey.Substring(0, 8) + "...");

            return new TransactionResult
            {
                Status = TransactionStatus.Failed,
                ErrorMessage = ex.Message,
                ToPublicKey = publicKey
            };
        }
    }

    /// <summary>
    /// Call Stellar Friendbot to fund testnet account
    /// </summary>
    private async Task<TransactionResult> CallFriendbotAsync(string publicKey)
    {
        var httpClient = _httpClientFactory.CreateClient("FriendbotClient");
        // Setting Timeout after the client has sent a request throws; this relies on the factory
        // returning a fresh client each time.
        httpClient.Timeout = TimeSpan.FromSeconds(30);

        // Build Friendbot request URL
        var friendbotUrl = $"{FRIENDBOT_URL}?addr={publicKey}";

        _logger.LogDebug("Calling Friendbot: {Url}", friendbotUrl);

        // The HTTP status decides success. A 2xx response without a JSON "hash" still succeeds and
        // falls back to a random GUID as the transaction id.
        var response = await httpClient.GetAsync(friendbotUrl);
        var content = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            // Friendbot typically returns a transaction hash in the success response
            string? transactionId = null;

            try
            {
                // Try to extract transaction hash if available
                var jsonDoc = System.Text.Json.JsonDocument.Parse(content);
                if (jsonDoc.RootElement.TryGetProperty("hash", out var hashElement))
                {
                    transactionId = hashElement.GetString();
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning(ex, "Could not parse Friendbot response JSON");
            }

            _logger.LogInformation("Friendbot funding successful for {PublicKey}, transaction: {TransactionId}",
                publicKey.Substring(0, 8) + "...", transactionId ?? "unknown");

            return new TransactionResult
            {
                TransactionId = transactionId ?? Guid.NewGuid().ToString(),
                Status = TransactionStatus.Success,
                ToPublicKey = publicKey,
                Amount = 10000, // Friendbot gives 10,000 XLM on testnet
                ProcessedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, object>
                {
                    ["FriendBotResponse"] = content,
                    ["FundingSource"] = "StellarFriendbot",
                    ["Currency"] = "XLM"
                }
            };
        }
        else
        {
            _logger.LogWarning("Friendbot funding failed for {PublicKey}: {StatusCode} - {Content}",
                publicKey.Substring(0, 8) + "...", response.StatusCode, content);

            return new TransactionResult
            {
                Status = TransactionStatus.Failed,
                ErrorMessage = $"Friendbot returned {response.StatusCode}: {content}",
                ToPublicKey = publicKey
            };
        }
    }

    /// <summary>
    /// Check if account has trustline for specified currency using Stellar Soroban RPC
    /// This is critical for USDC and EURC contract operations to prevent Trustline Missing errors
    /// </summary>
    public async Task<bool> HasTrustlineAsync(string publicKey, Currency currency)
    {
        var appSettings = _appSettingsService.Settings;

        // Map currency to contract address
        string contractAddress = currency switch
        {
            Currency.USDC => GetUsdcContractAddress(appSettings),
            Currency.EURC => GetEurcContractAddress(appSettings),
            _ => throw new ArgumentException($"Trustline check not applicable for {currency}")
        };

        // Use the existing HasTokenBalance method to check trustline existence
        // This properly tests if we can call the balance() method on the contract
        return await HasTokenBalance(publicKey, contractAddress);
    }

    /// <summary>
    /// Check if account has balance for a specific Soroban token contract
    /// </summary>
    public async Task<bool> HasTokenBalance(string publicKey, string contractAddress)
    {
        try
        {
            var stellarClient = await CreateStellarClient();

            _logger.LogDebug("Checking trustline existence for contract {ContractAddress} and account {AccountPublicKey}",
                contractAddress, publicKey.Substring(0, 8) + "...");

            // Create proper SCValue parameter for the account address - USE ScAddressTypeAccount for the account
            var scValueAccount = new Stellar.SCVal.ScvAddress
            {
                address = new Stellar.SCAddress.ScAddressTypeAccount
                {
                    accountId = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(publicKey).XdrPublicKey)
                }
            };

            // Create DLT token contract invocation parameters
            var sourceAccount = Stellar.MuxedAccount.FromAccountId(publicKey);

            // Get account info with crash protection
            var accountInfo = await GetStellarAccountInfo(stellarClient, sourceAccount);
            if (accountInfo == null)
            {
                _logger.LogDebug("Account {AccountPublicKey} not on ledger, no trustlines exist", publicKey.Substring(0, 8) + "...");
                return false;
            }

            // Create contract invocation operation
            var operation = CreateContractInvocation(
                sourceAccount,
                contractAddress,
                "balance",
                scValueAccount
            );

            // The queried account is also the simulation source; nothing is signed or submitted,
            // so no fee is spent and the sequence number is not consumed.
            var transaction = CreateContractTransaction(
                sourceAccount,
                accountInfo.seqNum,
                operation
            );

            // Use the proper simulation method per Soroban docs
            var simulationResult = await SimulateTransaction(stellarClient, transaction);

            if (simulationResult?.Results?.Count > 0)
            {
                var result = simulationResult.Results.FirstOrDefault()?.Result;
                // A balance() call that returns one of these integer types counts as an existing
                // trustline, even when the balance is zero.
                if (result is Stellar.SCVal.ScvI128 || result is Stellar.SCVal.ScvI64 || result is Stellar.SCVal.ScvU64)
                {
                    // Balance method succeeded, meaning trustline exists and is usable
                    _logger.LogDebug("Trustline exists for contract {ContractAddress}", contractAddress);
                    return true;
                }
            }

            // If balance call fails or returns invalid data, trustline might not exist or account lacks funds
            _logger.LogDebug("No trustline found for contract {ContractAddress}", contractAddress);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to check trustline for contract {ContractAddress} - likely no trustline",
                contractAddress);
            return false; // Safe default: assume no trustline if checks fail
        }
    }

    public async Task SetupInitialTrustlinesAsync(string publicKey)
    {
        _logger.LogInformation("Setting up  trustlines for USDC and EURC for account: {PublicKey}",
            publicKey.Substring(0, 8) + "...");

        try
        {
            // Get the private key for signing from storage
            var secretStorageKey = await _secureStorage.RetrieveAccountSecretAsync(publicKey);
            if (string.IsNullOrEmpty(secretStorageKey))
            {
                _logger.LogWarning("No secret key found for account {PublicKey} - skipping trustline setup",
                    publicKey.Substring(0, 8) + "...");
                return; // Friendbot funding already succeeded
            }

            var sourceKeyPair = Stellar.MuxedAccount.FromSecretSeed(secretStorageKey);

            // Get account sequence number
            var (balance, exists, sequenceNumber) = await GetAccountDetailsAsync(publicKey);
            if (!exists)
            {
                _logger.LogWarning("Could not retrieve account {PublicKey} from blockchain - may need funding first",
                    publicKey.Substring(0, 8) + "...");
                return;
            }

            // Get asset details
            var appSettings = _appSettingsService.Settings;
            var (_, usdcIssuerAddress) = GetAssetDetails(Currency.USDC, appSettings);
            var (_, eurcIssuerAddress) = GetAssetDetails(Currency.EURC, appSettings);

            // Set network BEFORE creating transaction (critical!)
            if (appSettings.CurrentNetworkType == NetworkType.Testnet)
            {
                Stellar.Network.UseTestNetwork();
            }
            else
            {
                Stellar.Network.UsePublicNetwork();
            }

            // Build 4-character asset codes
            var usdcAssetCode = new Stellar.AssetCode4();
            var usdcCodeBytes = System.Text.Encoding.ASCII.GetBytes("USDC");
            // Copies at most four ASCII bytes into the fixed four-byte code; the remaining bytes
            // stay zero.
            for (int i = 0; i < Math.Min(usdcCodeBytes.Length, 4); i++)
            {
                usdcAssetCode.InnerValue[i] = usdcCodeBytes[i];
            }

            var eurcAssetCode = new Stellar.AssetCode4();
            var eurcCodeBytes = System.Text.Encoding.ASCII.GetBytes("EURC");
            for (int i = 0; i < Math.Min(eurcCodeBytes.Length, 4); i++)
            {
                eurcAssetCode.InnerValue[i] = eurcCodeBytes[i];
            }

            // Create ChangeTrust operation for USDC
            var usdcChangeTrustOperation = new Stellar.Operation
            {
                sourceAccount = sourceKeyPair,
                body = new Stellar.Operation.bodyUnion.ChangeTrust
                {
                    changeTrustOp = new Stellar.ChangeTrustOp
                    {
                        line = new Stellar.ChangeTrustAsset.AssetTypeCreditAlphanum4
                        {
                            alphaNum4 = new Stellar.AlphaNum4
                            {
                                assetCode = usdcAssetCode,
                                issuer = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(usdcIssuerAddress).XdrPublicKey)
                            }
                        },
                        limit = long.MaxValue // Set maximum trust limit to allow maximum token holding
                    }
                }
            };

            // Create ChangeTrust operation for EURC
            var eurcChangeTrustOperation = new Stellar.Operation
            {
                sourceAccount = sourceKeyPair,
                body = new Stellar.Operation.bodyUnion.ChangeTrust
                {
                    changeTrustOp = new Stellar.ChangeTrustOp
                    {
                        line = new Stellar.ChangeTrustAsset.AssetTypeCreditAlphanum4
                        {
                            alphaNum4 = new Stellar.AlphaNum4
                            {
                                assetCode = eurcAssetCode,
                                issuer = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(eurcIssuerAddress).XdrPublicKey)
                            }
                        },
                        limit = long.MaxValue // Set maximum trust limit to allow maximum token holding
                    }
                }
            };

            // Create transaction with both trustline operations
            var transaction = new Stellar.Transaction
            {
                sourceAccount = sourceKeyPair,
                fee = 200, // 100 stroops per operation
                memo = new Stellar.Memo.MemoText
                {
                    text = "Setup trustlines"
                },
                seqNum = new Stellar.SequenceNumber((long)sequenceNumber).Increment(),
                cond = new Stellar.Preconditions.PrecondNone(),
                ext = new Stellar.Transaction.extUnion.case_0(),
                operations = new[] { usdcChangeTrustOperation, eurcChangeTrustOperation }
            };

            // Sign and submit
            var signature = transaction.Sign(sourceKeyPair);
            var txEnvelope = new Stellar.TransactionEnvelope.EnvelopeTypeTx
            {
                v1 = new Stellar.TransactionV1Envelope
                {
                    tx = transaction,
                    signatures = new[] { signature }
                }
            };

            var stellarClient = await CreateStellarClient();
            var encodedEnvelope = Stellar.TransactionEnvelopeXdr.EncodeToBase64(txEnvelope);
            var sendResult = await stellarClient.SendTransactionAsync(new SendTransactionParams
            {
                Transaction = encodedEnvelope
            });

            if (sendResult.Status == Stellar.RPC.SendTransactionResult_Status.ERROR)
            {
                // Common error: trustline already exists - this is not a failure for our purposes
                if (sendResult.ErrorResult?.result?.ToString()?.Contains("TRUSTLINE_ALREADY_EXISTS") == true ||
                    sendResult.ErrorResultXdr?.Contains("trust") == true)
                {
                    _logger.LogInformation("Trustlines already exist for account {PublicKey} - this is expected",
                        publicKey.Substring(0, 8) + "...");
                }
                else
                {
                    _logger.LogWarning("Failed to create trustlines for account {PublicKey}: {Error}",
                        publicKey.Substring(0, 8) + "...", sendResult.ErrorResult?.result);
                }
            }
            else
            {
                _logger.LogInformation("Trustline transaction submitted successfully for {PublicKey}: {Hash}",
                    publicKey.Substring(0, 8) + "...", sendResult.Hash);

                // Wait for confirmation - if confirmation fails, don't cause overall failure
                try
                {
                    await WaitForTransactionCompletion(sendResult.Hash);
                    _logger.LogInformation("Trustlines established successfully for USDC and EURC for account {PublicKey}",
                        publicKey.Substring(0, 8) + "...");
                }
                catch (TimeoutException)
                {
                    _logger.LogWarning("Trustline transaction confirmation timeout for {PublicKey} - continuing anyway",
                        publicKey.Substring(0, 8) + "...");
                    // Trustlines were submitted successfully, confirmation timeout isn't critical
                }
            }
        }
        catch (Exception ex)
        {
            // Handle expected error about duplicate trustlines - this should not fail the overall process
            if (ex.Message.Contains("trustline") && ex.Message.Contains("already exists"))
            {
                _logger.LogInformation("Trustlines already exist for account {PublicKey} - this is expected",
                    publicKey.Substring(0, 8) + "...");
            }
            else
            {
                _logger.LogWarning(ex, "Error establishing trustlines for account {PublicKey}: {Message}. USDC/EURC operations may fail without trustlines",
                    publicKey.Substring(0, 8) + "...", ex.Message);
            }
            // Don't rethrow - this shouldn't fail the overall Friendbot funding
        }
    }

    /// <summary>
    /// Refresh account information and balances from Stellar blockchain
    /// </summary>
    private async Task RefreshAccountInfoFromBlockchain(AccountInfo accountInfo)
    {
        try
        {
            // Get account info from Stellar (balance check requires RPC)
            var (xlmBalance, accountExists, sequenceNumber) = await GetAccountDetailsAsync(accountInfo.PublicKey);

            accountInfo.UpdateBalance(Currency.XLM, xlmBalance);
            accountInfo.IsActive = accountExists;
            accountInfo.LastUpdated = DateTime.UtcNow;

            // Refresh token balances for any currencies the account has trustlines for
            if (accountExists)
            {
                await RefreshTokenBalancesAsync(accountInfo);
            }

            _logger.LogDebug("Refreshed account info for {PublicKey}: XLM={Balance}, Active={IsActive}, Currencies={CurrencyCount}",
                accountInfo.PublicKey, xlmBalance, accountExists, accountInfo.ActivatedCurrencies.Count);
        }
        catch (Exception ex)
        {
            // Account might not exist yet (e.g., not funded)
            _logger.LogDebug(ex, "Could not refresh blockchain info for account: {PublicKey}", accountInfo.PublicKey);
        }
    }

    /// <summary>
    /// Refresh balances for all non-XLM currencies that have trustlines
    /// </summary>
    private async Task RefreshTokenBalancesAsync(AccountInfo accountInfo)
    {
        try
        {
            var appSettings = _appSettingsService.Settings;

            // Get all non-XLM currencies that might have trustlines
            var tokenCurrencies = accountInfo.ActivatedCurrencies.Where(c => c != Currency.XLM).ToList();

            foreach (var currency in tokenCurrencies)
            {
                try
                {
                    // First verify the trustline still exists on-chain
                    string contractAddress = currency == Currency.USDC
                        ? GetUsdcContractAddress(appSettings)
                        : GetEurcContractAddress(appSettings);

                    bool trustlineExists = await HasTokenBalance(accountInfo.PublicKey, contractAddress);
                    if (!trustlineExists)
                    {
                        // Trustline was removed on-chain - update UI to reflect this
                        _logger.LogInformation("Trustline for {Currency} no longer exists on-chain for {PublicKey}, deactivating",
                            currency, accountInfo.PublicKey.Substring(0, 8) + "...");
                        // A failed balance() simulation, including an RPC error, also counts as a
                        // removed trustline and deactivates the currency.
                        accountInfo.DeactivateCurrency(currency);
                        continue;
                    }

                    // Trustline exists, get current balance
                    decimal balance = await GetBalanceAsync(accountInfo.PublicKey, currency);
                    accountInfo.UpdateBalance(currency, balance);

                    _logger.LogDebug("Updated {Currency} balance for {PublicKey}: {Balance}",
                        currency, accountInfo.PublicKey.Substring(0, 8) + "...", balance);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to refresh {Currency} balance for {PublicKey}", currency, accountInfo.PublicKey.Substring(0, 8) + "...");
                    // Set to 0 if we can't check
                    accountInfo.UpdateBalance(currency, 0);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to refresh token balances for {PublicKey}", accountInfo.PublicKey.Substring(0, 8) + "...");
        }
    }

    /// <summary>
    /// Discover any new trustlines that might exist for USDC and EURC on this account
    /// This ensures balances are refreshed even if trustlines weren't automatically added
    /// </summary>
    private async Task DiscoverNewTrustlinesAsync(AccountInfo accountInfo)
    {
        try
        {
            var appSettings = _appSettingsService.Settings;

            // Check both USDC and EURC contracts for trustlines that might exist
            var currenciesToCheck = new[] { Currency.USDC, Currency.EURC }
                .Where(c => !accountInfo.HasTrustline(c))
                .ToList();

            foreach (var currency in currenciesToCheck)
            {
                try
                {
                    string contractAddress = currency == Currency.USDC
                        ? GetUsdcContractAddress(appSettings)
                        : GetEurcContractAddress(appSettings);

                    bool hasTrustline = await HasTokenBalance(accountInfo.PublicKey, contractAddress);
                    if (hasTrustline)
                    {
                        // Found a trustline that wasn't in the database - refresh the balance
                        decimal balance = await GetBalanceAsync(accountInfo.PublicKey, currency);

                        accountInfo.ActivateCurrency(currency, balance);
                        _logger.LogInformation("Discovered new trustline for {Currency} on account {PublicKey} with balance {Balance}",
                            currency, accountInfo.PublicKey.Substring(0, 8) + "...", balance);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not check {Currency} trustline for discovery on {PublicKey}",
                        currency, accountInfo.PublicKey.Substring(0, 8) + "...");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to discover new trustlines for {PublicKey}", accountInfo.PublicKey.Substring(0, 8) + "...");
        }
    }

    /// <summary>
    /// Get account details including balance and sequence number
    /// </summary>
    private async Task<(decimal balance, bool exists, long sequenceNumber)> GetAccountDetailsAsync(string publicKey)
    {
        try
        {
            var stellarClient = await CreateStellarClient();

            _logger.LogDebug("Getting account details for: {PublicKey}", publicKey.Substring(0, 8) + "...");

            // Convert public key to Stellar AccountID format
            var stellarAccountId = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(publicKey).XdrPublicKey);

            // Create proper request object for LedgerKey
            var accountKey = new Stellar.LedgerKey.Account
            {
                account = new Stellar.LedgerKey.accountStruct
                {
                    accountID = stellarAccountId
                }
            };

            // Encode the LedgerKey to Base64 as required by GetLedgerEntriesParams.Keys
            var encodedKey = Stellar.LedgerKeyXdr.EncodeToBase64(accountKey);

            // Create the proper GetLedgerEntriesParams request
            var request = new Stellar.RPC.GetLedgerEntriesParams
            {
                Keys = new List<string> { encodedKey }
            };

            var response = await stellarClient.GetLedgerEntriesAsync(request);

            if (response.Entries?.Count > 0)
            {
                var firstEntry = response.Entries.FirstOrDefault();

                // Extract account data - LedgerEntryData is a ValueUnion, extract the Account from it
                if (firstEntry?.LedgerEntryData is Stellar.LedgerEntry.dataUnion.Account accountData)
                {
                    var stroops = accountData.account.balance;
                    // Balance includes the reserve: 100,000,000 stroops show as 10 XLM even though
                    // part of it cannot be spent.
                    var xlm = (decimal)stroops / 10_000_000; // 7 decimal places
                    var seqNum = accountData.account.seqNum.InnerValue;

                    _logger.LogDebug("Account details: {Balance} XLM, sequence: {SeqNum} (account exists)", xlm, seqNum);
                    // The sequence is returned as long; the caller adds one when it builds a
                    // transaction.
                    return (xlm, true, (long)seqNum);
                }
            }

            // Account not found - returns false to show it's unfunded
            _logger.LogDebug("Account not found or not activated (unfunded account)");
            return (0, false, 0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get account details for {PublicKey}", publicKey.Substring(0, 8) + "...");
            return (0, false, 0);
        }
    }

    private async Task<decimal> GetXlmBalanceAsync(string publicKey)
    {
        var (balance, exists, sequenceNumber) = await GetAccountDetailsAsync(publicKey);
        return balance;
    }

    private async Task<decimal> GetTokenBalanceAsync(string publicKey, string contractAddress)
    {
        try
        {
            var stellarClient = await CreateStellarClient();

            _logger.LogDebug("Getting token balance from contract {ContractAddress} for account {AccountPublicKey}",
                contractAddress, publicKey.Substring(0, 8) + "...");


            // Create proper SCValue parameter for the account address - USE ScAddressTypeAccount for the account
            var accountAddressScVal = new Stellar.SCVal.ScvAddress
            {
                address = new Stellar.SCAddress.ScAddressTypeAccount
                {
                    accountId = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(publicKey).XdrPublicKey)
                }
            };

            // Create DLT token contract invocation parameters
            var sourceAccount = Stellar.MuxedAccount.FromAccountId(publicKey);

            // Get account info with crash protection
            var accountInfo = await GetStellarAccountInfo(stellarClient, sourceAccount);
            if (accountInfo == null)
            {
                _logger.LogDebug("Account {AccountPublicKey} not on ledger, returning 0 balance for contract {ContractAddress}", publicKey.Substring(0, 8) + "...", contractAddress);
                return 0; // Account not on ledger, so no token balance
            }

            // Create contract invocation operation
            var operation = CreateContractInvocation(
                sourceAccount,
                contractAddress,
                "balance",
                accountAddressScVal
            );

            var transaction = CreateContractTransaction(
                sourceAccount,
                accountInfo.seqNum,
                operation
            );

            // Use proper simulation method from SorobanRPC Samples
            var simulationResult = await SimulateTransaction(stellarClient, transaction);

            if (simulationResult?.Results?.Count > 0)
            {
                var result = simulationResult.Results.FirstOrDefault()?.Result;
                if (result != null)
                {
                    // DLT tokens use int128 balances per Soroban docs
                    if (result is Stellar.SCVal.ScvI128 i128Val)
                    {
                        // Only the low 64 bits of the int128 are read, so a balance needing the
                        // high word would come out wrong. Example: lo = 15,000,000 gives 1.5.
                        var balanceStroops = i128Val.i128.lo; // int128 balance in stroops
                        return (decimal)balanceStroops / 10_000_000; // Convert from stroops (7 decimal places) to token units
                    }
                    if (result is Stellar.SCVal.ScvI64 i64Val)
                    {
                        var balanceStroops = i64Val.i64;
                        return (decimal)balanceStroops / 10_000_000;
                    }
                    if (result is Stellar.SCVal.ScvU64 u64Val)
                    {
                        // The ulong-to-decimal conversion cannot overflow, unlike a cast through
                        // long.
                        var balanceStroops = u64Val.u64;
                        return (decimal)balanceStroops / 10_000_000;
                    }
                }
            }

            _logger.LogDebug("No balance result found in simulation for contract {ContractAddress}", contractAddress);
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to invoke balance method on contract {ContractAddress} - likely unfunded account",
                contractAddress);
            // Errors report a zero balance, so the result alone cannot tell an empty account from
            // a failed call.
            return 0; // Account not funded/tokens not transferred
        }
    }

    /// <summary>
    /// Get Stellar account info with crash protection for unfunded accounts
    /// </summary>
    private async Task<Stellar.AccountEntry?> GetStellarAccountInfo(Stellar.RPC.StellarRPCClient client, Stellar.MuxedAccount.KeyTypeEd25519 account)
    {
        // The "!" only silences the nullable warning; a null account still throws here, and
        // callers are expected to pass a parsed key.
        var accountId = new Stellar.AccountID(account!.XdrPublicKey);
        var accountKey = new Stellar.LedgerKey.Account
        {
            account = new Stellar.LedgerKey.accountStruct
            {
                accountID = accountId
            }
        };

        var request = new Stellar.RPC.GetLedgerEntriesParams
        {
            Keys = new List<string> { Stellar.LedgerKeyXdr.EncodeToBase64(accountKey) }
        };

        var response = await client.GetLedgerEntriesAsync(request);
        if (response.Entries?.Count > 0)
        {
            var firstEntry = response.Entries.FirstOrDefault();
            if (firstEntry?.LedgerEntryData is Stellar.LedgerEntry.dataUnion.Account accountData)
            {
                return accountData.account;
            }
        }

        _logger.LogDebug("Account {AccountId} not found in ledger (unfunded account)", account.AccountId);
        return null;
    }

    /// <summary>
    /// Create contract invocation operation for DLT tokens
    /// </summary>
    private Stellar.Operation CreateContractInvocation(Stellar.MuxedAccount.KeyTypeEd25519 sourceAccount, string contractId, string functionName, params Stellar.SCVal[] arguments)
    {
        var operation = new Stellar.Operation
        {
            sourceAccount = sourceAccount,
            body = new Stellar.Operation.bodyUnion.InvokeHostFunction
            {
                invokeHostFunctionOp = new Stellar.InvokeHostFunctionOp
                {
                    auth = Array.Empty<Stellar.SorobanAuthorizationEntry>(),
                    hostFunction = new Stellar.HostFunction.HostFunctionTypeInvokeContract
                    {
                        invokeContract = new Stellar.InvokeContractArgs
                        {
                            contractAddress = new Stellar.SCAddress.ScAddressTypeContract
                            {
                                contractId = new Stellar.Hash(Stellar.Utilities.StrKey.DecodeContractId(contractId))
                            },
                            functionName = new Stellar.SCSymbol(functionName),
                            args = arguments
                        }
                    }
                }
            }
        };

        return operation;
    }

    /// <summary>
    /// Create transaction for contract invocation per Soroban simulation methods
    /// </summary>
    private Stellar.Transaction CreateContractTransaction(Stellar.MuxedAccount.KeyTypeEd25519 sourceAccount, Stellar.SequenceNumber sequenceNumber, Stellar.Operation operation)
    {
        var transaction = new Stellar.Transaction
        {
            sourceAccount = sourceAccount,
            fee = 100, // Basic fee for contract invocation
            memo = new Stellar.Memo.MemoNone(),
            seqNum = sequenceNumber.Increment(),
            cond = new Stellar.Preconditions.PrecondNone(),
            ext = new Stellar.Transaction.extUnion.case_0(),
            operations = new[] { operation }
        };
        return transaction;
    }

    /// <summary>
    /// Perform simulation of contract transaction per Soroban docs
    /// </summary>
    private async Task<Stellar.RPC.SimulateTransactionResult?> SimulateTransaction(Stellar.RPC.StellarRPCClient client, Stellar.Transaction transaction)
    {
        // Create TransactionEnvelope from the transaction
        var envelope = new Stellar.TransactionEnvelope.EnvelopeTypeTx
        {
            v1 = new Stellar.TransactionV1Envelope
            {
                tx = transaction,
                signatures = Array.Empty<Stellar.DecoratedSignature>() // Unsigned per SDK sample
            }
        };

        // Encode the envelope to XDR Base64
        var encodedEnvelope = Stellar.TransactionEnvelopeXdr.EncodeToBase64(envelope);

        // Create simulation request with proper encoded transaction
        var simulateRequest = new Stellar.RPC.SimulateTransactionParams
        {
            Transaction = encodedEnvelope
        };

        return await client.SimulateTransactionAsync(simulateRequest);
    }

    /// <summary>
    /// Any network other than Testnet selects the mainnet contract.
    /// </summary>
    private string GetUsdcContractAddress(AppSettings appSettings)
    {
        return appSettings.CurrentNetworkType == NetworkType.Testnet
            ? USDC_CONTRACT_TESTNET
            : USDC_CONTRACT_MAINNET;
    }

    private string GetEurcContractAddress(AppSettings appSettings)
    {
        return appSettings.CurrentNetworkType == NetworkType.Testnet
            ? EURC_CONTRACT_TESTNET
            : EURC_CONTRACT_MAINNET;
    }

    private (string assetCode, string issuerAddress) GetAssetDetails(Currency currency, AppSettings appSettings)
    {
        var isTestnet = appSettings.CurrentNetworkType == NetworkType.Testnet;

        return currency switch
        {
            Currency.USDC => ("USDC", isTestnet ? USDC_ISSUER_TESTNET : USDC_ISSUER_MAINNET),
            Currency.EURC => ("EURC", isTestnet ? EURC_ISSUER_TESTNET : EURC_ISSUER_MAINNET),
            _ => throw new ArgumentException($"No asset issuer configured for currency: {currency}")
        };
    }

    private async Task<bool> HasPrivateKeyAsync(string publicKey)
    {
        try
        {
            var privateKey = await _secureStorage.RetrieveAccountSecretAsync(publicKey);
            // A missing secret and a storage error both report no key.
            return !string.IsNullOrEmpty(privateKey);
        }
        catch
        {
            return false;
        }
    }

    private async Task<TransactionResult> CreateAndSubmitPaymentAsync(string sourceSecretKey, string destinationPublicKey, decimal amount, Currency currency, string memo)
    {
        try
        {
            var stellarClient = await CreateStellarClient();

            _logger.LogDebug("Creating payment transaction: {Amount} {Currency} to {Destination}",
                amount, currency, destinationPublicKey.Substring(0, 8) + "...");

            // Create source account from secret key
            var sourceKeyPair = Stellar.MuxedAccount.FromSecretSeed(sourceSecretKey);

            // Get source account sequence number
            var sourceAccountInfo = await GetStellarAccountInfo(stellarClient, sourceKeyPair);
            if (sourceAccountInfo == null) throw new InvalidOperationException("Source account not found on ledger");

            // Create payment operation
            var appSettings = _appSettingsService.Settings;

            Stellar.Operation operation;
            if (currency == Currency.XLM)
            {
                // Check if destination account exists to decide between Payment vs CreateAccount
                var destinationExists = await CheckDestinationAccountExistsAsync(destinationPublicKey);
                if (destinationExists)
                {
                    // Direct payment - destination account exists
                    operation = CreateXlmPaymentOperation(sourceKeyPair, destinationPublicKey, amount);
                }
                else
                {
                    // Account creation - destination account doesn't exist
                    _logger.LogDebug("Destination account {Destination} does not exist, using CreateAccount operation",
                        destinationPublicKey.Substring(0, 8) + "...");
                    operation = CreateAccountOperation(sourceKeyPair, destinationPublicKey, amount);
                }
            }
            else
            {
                var (assetCode, issuer) = GetAssetDetails(currency, appSettings);
                operation = CreateTokenPaymentOperation(sourceKeyPair, destinationPublicKey, amount, assetCode, issuer);

                // Destination trustline validation is handled in ValidatePaymentAsync
            }

            // Calculate actual fee using fee statistics from RPC
            var actualFee = await CalculateActualFeeAsync(currency);

            // Create transaction with the actual fee
            var transaction = CreatePaymentTransaction(sourceKeyPair, sourceAccountInfo.seqNum, operation, memo);
            transaction.fee = (uint)actualFee; // Set calculated fee in stroops

            _logger.LogDebug("Calculated transaction fee: {Fee} stroops for {Currency} payment", actualFee, currency);

            // Set the correct network based on current network type before signing
            if (appSettings.CurrentNetworkType == NetworkType.Testnet)
            {
                Stellar.Network.UseTestNetwork();
            }
            else
            {
                Stellar.Network.UsePublicNetwork();
            }

            // Sign transaction
            var signature = transaction.Sign(sourceKeyPair);
            var envelope = new Stellar.TransactionEnvelope.EnvelopeTypeTx
            {
                v1 = new Stellar.TransactionV1Envelope
                {
                    tx = transaction,
                    signatures = new[] { signature }
                }
            };

            // Encode the envelope to Base64 (required by SendTransactionParams.Transaction)
            var encodedEnvelope = Stellar.TransactionEnvelopeXdr.EncodeToBase64(envelope);

            // Submit transaction with proper request object
            var sendResult = await stellarClient.SendTransactionAsync(new SendTransactionParams
            {
                Transaction = encodedEnvelope
            });

            if (sendResult.Status == Stellar.RPC.SendTransactionResult_Status.ERROR)
            {
                return new TransactionResult
                {
                    Status = TransactionStatus.Failed,
                    ErrorMessage = $"Transaction submission failed: {sendResult.ErrorResult?.result}",
                    FromPublicKey = sourceKeyPair!.AccountId,
                    ToPublicKey = destinationPublicKey,
                    Amount = amount
                };
            }

            _logger.LogInformation("Transaction submitted successfully: {Hash}", sendResult.Hash);

            // Wait for transaction completion; a submitted payment not confirmed in time may still
            // succeed, so it is reported pending with its hash rather than failed
            Stellar.RPC.GetTransactionResult finalResult;
            try
            {
                finalResult = await WaitForTransactionCompletion(sendResult.Hash);
            }
            catch (TimeoutException)
            {
                return new TransactionResult
                {
                    TransactionId = sendResult.Hash,
                    Status = TransactionStatus.Pending,
                    FromPublicKey = sourceKeyPair!.AccountId,
                    ToPublicKey = destinationPublicKey,
                    Amount = amount,
                    Memo = memo
                };
            }

            return new TransactionResult
            {
                TransactionId = sendResult.Hash,
                Status = finalResult.Status == Stellar.RPC.GetTransactionResult_Status.SUCCESS ? TransactionStatus.Success : TransactionStatus.Failed,
                FromPublicKey = sourceKeyPair!.AccountId,
                ToPublicKey = destinationPublicKey,
                Amount = amount,
                Fee = (decimal)actualFee / 10_000_000, // Fee in XLM
                Memo = memo,
                ProcessedAt = DateTime.UtcNow,
                Metadata = new Dictionary<string, object>
                {
                    ["Currency"] = currency.ToString(),
                    ["Ledger"] = finalResult.Ledger,
                    ["FeeMeta"] = finalResult.TransactionResult?.feeCharged ?? 0L
                }
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create and submit payment transaction");

            return new TransactionResult
            {
                Status = TransactionStatus.Failed,
                ErrorMessage = ex.Message,
                ToPublicKey = destinationPublicKey,
                Amount = amount
            };
        }
    }

    /// <summary>
    /// Wait for transaction completion by polling status
    /// </summary>
    private async Task<Stellar.RPC.GetTransactionResult> WaitForTransactionCompletion(string transactionHash, int maxAttempts = 10, int delayMs = 1000)
    {
        int attempts = 0;
        var stellarClient = await CreateStellarClient();

        // Only NOT_FOUND advances attempts; any other status not handled below leaves the counter
        // unchanged and polls again immediately with no delay.
        while (attempts < maxAttempts)
        {
            var transaction = await stellarClient.GetTransactionAsync(new GetTransactionParams
            {
                Hash = transactionHash
            });

            switch (transaction.Status)
            {
                case Stellar.RPC.GetTransactionResult_Status.SUCCESS:
                    _logger.LogDebug("Transaction {Hash} completed successfully in ledger {Ledger}",
                        transactionHash, transaction.Ledger);
                    return transaction;
                case Stellar.RPC.GetTransactionResult_Status.FAILED:
                    _logger.LogWarning("Transaction {Hash} failed: {ResultXdr}", transactionHash, transaction.ResultXdr);
                    return transaction;
                case Stellar.RPC.GetTransactionResult_Status.NOT_FOUND:
                    // Continue polling
                    attempts++;
                    _logger.LogDebug("Transaction {Hash} not found, attempt {Attempt}/{MaxAttempts}",
                        transactionHash, attempts, maxAttempts);
                    // With the defaults of 10 attempts and 1000 ms this waits roughly 10 seconds
                    // plus request time before timing out.
                    await Task.Delay(delayMs);
                    break;
            }
        }

        throw new TimeoutException($"Transaction {transactionHash} did not complete within {maxAttempts} attempts");
    }

    /// <summary>
    /// Calculate actual transaction fee using Stellar RPC fee statistics
    /// </summary>
    private async Task<long> CalculateActualFeeAsync(Currency currency)
    {
        try
        {
            // Try to get fee statistics from Stellar RPC if method is available
            try
            {
                var stellarClient = await CreateStellarClient();
                // Use reflection to check if GetFeeStatsAsync method exists
                var getFeeStatsMethod = stellarClient.GetType().GetMethod("GetFeeStatsAsync");
                if (getFeeStatsMethod != null)
                {
                    // Invoke with null arguments only fits a parameterless overload; a method that
                    // takes parameters throws here and falls back to hardcoded fees.
                    var feeStatsTask = (Task)getFeeStatsMethod.Invoke(stellarClient, null);
                    await feeStatsTask;

                    // Get result from the task - need to use reflection since it returns Task<T>
                    var resultProperty = feeStatsTask.GetType().GetProperty("Result");
                    if (resultProperty != null)
                    {
                        var feeStats = resultProperty.GetValue(feeStatsTask);
                        return ExtractFeeFromStats(feeStats, currency);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "GetFeeStatsAsync not available or failed, using hardcoded fees");
            }

            // Use carefully curated hardcoded fees based on real Stellar testnet usage
            return GetHardcodedFee(currency);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not calculate fee, using default fee for {Currency}", currency);
            return GetHardcodedFee(currency);
        }
    }

    /// <summary>
    /// Extract fee amount from fee statistics object
    /// </summary>
    private long ExtractFeeFromStats(object feeStats, Currency currency)
    {
        try
        {
            // Use reflection to get fee data - prefer P50 (50th percentile) as default
            var feeStatsType = feeStats.GetType();

            if (currency == Currency.XLM)
            {
                // Classic payment - use standard inclusion fee
                var inclusionProperty = feeStatsType.GetProperty("InclusionFee");
                if (inclusionProperty != null)
                {
                    var inclusionFees = inclusionProperty.GetValue(feeStats);
                    if (inclusionFees != null)
                    {
                        var p50Property = inclusionFees.GetType().GetProperty("P50");
                        if (p50Property != null)
                        {
                            // P50 is expected as a string property; any other type gives null from
                            // the "as" cast and falls through to the hardcoded value.
                            var p50Value = p50Property.GetValue(inclusionFees) as string;
                            if (p50Value != null && long.TryParse(p50Value, out var inclusionFee))
                            {
                                _logger.LogDebug("Using InclusionFee P50 for XLM payment: {Fee} stroops", inclusionFee);
                                // The result is never below 100 stroops for XLM payments.
                                return Math.Max(inclusionFee, 100); // Minimum Stellar fee
                            }
                        }
                    }
                }
            }
            else
            {
                // Token transfer - use Soroban inclusion fee
                var sorobanProperty = feeStatsType.GetProperty("SorobanInclusionFee");
                if (sorobanProperty != null)
                {
                    var sorobanFees = sorobanProperty.GetValue(feeStats);
                    if (sorobanFees != null)
                    {
                        var p50Property = sorobanFees.GetType().GetProperty("P50");
                        if (p50Property != null)
                        {
                            var p50Value = p50Property.GetValue(sorobanFees) as string;
                            if (p50Value != null && long.TryParse(p50Value, out var sorobanFee))
                            {
                                _logger.LogDebug("Using SorobanInclusionFee P50 for token transfer: {Fee} stroops", sorobanFee);
                                // Token transfers never use less than 1000 stroops, even when fee
                                // stats report a lower median.
                                return Math.Max(sorobanFee, 1000); // Higher minimum for Soroban operations
                            }
                        }
                    }
                }
            }

            // Fallback to hardcoded values if we can't extract fee stats
            _logger.LogDebug("Could not extract fee from fee stats, using hardcoded values");
            return GetHardcodedFee(currency);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to extract fee from stats, using hardcoded values");
            return GetHardcodedFee(currency);
        }
    }

    /// <summary>
    /// Get hardcoded fee values based on real Stellar testnet usage
    /// </summary>
    private long GetHardcodedFee(Currency currency)
    {
        // Values are in stroops: 100 = 0.00001 XLM and 5000 = 0.0005 XLM. These match the XLM
        // fallbacks in EstimateTransactionFeeAsync.
        return currency switch
        {
            Currency.XLM => 100, // Minimum classic transaction fee
            Currency.USDC => 5000, // Soroban contract invocation fee
            Currency.EURC => 5000, // Soroban contract invocation fee
            _ => 1000 // Safe default for unknown tokens
        };
    }

    /// <summary>
    /// Estimate transaction fee based on current Stellar network fee statistics
    /// Uses real-time fee data from Stellar RPC when available, falls back to conservative defaults
    /// </summary>
    private async Task<decimal> EstimateTransactionFeeAsync(string fromPublicKey, string toPublicKey, decimal amount, Currency currency)
    {
        try
        {
            _logger.LogDebug("Estimating transaction fee for {Currency} payment using fee statistics", currency);

            // Try to get actual fee from network statistics
            var feeStroops = await CalculateActualFeeAsync(currency);
            // For example, 5000 stroops / 10,000,000 = 0.0005 XLM.
            var feeInXlm = (decimal)feeStroops / 10_000_000; // Convert stroops to XLM

            // For XLM payments, check if destination account exists
            if (currency == Currency.XLM)
            {
                try
                {
                    var destinationExists = await CheckDestinationAccountExistsAsync(toPublicKey);
                    if (!destinationExists)
                    {
                        _logger.LogDebug("Destination account does not exist - CreateAccount operation will lock {MinBalance} XLM as minimum balance", 1.0m);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not check destination account existence for fee estimation");
                    // Continue with standard payment fee estimation
                }
            }

            _logger.LogDebug("Estimated fee for {Currency} transaction: {Fee} XLM ({FeeStroops} stroops)",
                currency, feeInXlm, feeStroops);

            return feeInXlm;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to estimate transaction fee, using hardcoded fallback");

            // Fallback to hardcoded fees based on testing evidence
            var fallbackFee = currency switch
            {
                Currency.XLM => 0.00001m, // 100 stroops for classic payments
                Currency.USDC => 0.0005m, // ~5000+ stroops for Soroban contract calls
                Currency.EURC => 0.0005m, // ~5000+ stroops for Soroban contract calls
                _ => 0.0001m // Safe default for unknown tokens
            };

            return fallbackFee;
        }
    }



    /// <summary>
    /// Create XLM payment operation
    /// </summary>
    private Stellar.Operation CreateXlmPaymentOperation(Stellar.MuxedAccount.KeyTypeEd25519 sourceAccount, string destinationPublicKey, decimal amount)
    {
        // Convert XLM amount to stroops (1 XLM = 10,000,000 stroops)
        long stroops = (long)(amount * 10_000_000L);

        var operation = new Stellar.Operation
        {
            sourceAccount = sourceAccount,
            body = new Stellar.Operation.bodyUnion.Payment
            {
                paymentOp = new Stellar.PaymentOp
                {
                    destination = Stellar.MuxedAccount.FromAccountId(destinationPublicKey),
                    asset = new Stellar.Asset.AssetTypeNative(),
                    amount = stroops // amount in stroops (implicit int64 conversion)
                }
            }
        };

        return operation;
    }

    /// <summary>
    /// Create account creation operation for XLM sent to unfunded destinations
    /// </summary>
    private Stellar.Operation CreateAccountOperation(Stellar.MuxedAccount.KeyTypeEd25519 sourceAccount, string destinationPublicKey, decimal amount)
    {
        // Convert XLM amount to stroops (1 XLM = 10,000,000 stroops)
        long stroops = (long)(amount * 10_000_000L);

        var operation = new Stellar.Operation
        {
            sourceAccount = sourceAccount,
            body = new Stellar.Operation.bodyUnion.CreateAccount
            {
                createAccountOp = new Stellar.CreateAccountOp
                {
                    destination = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(destinationPublicKey).XdrPublicKey), // Convert to XDR PublicKey
                    startingBalance = stroops // Convert XLM to stroops (implicit int64)
                }
            }
        };

        return operation;
    }

    /// <summary>
    /// Check if destination account exists
    /// </summary>
    private async Task<bool> CheckDestinationAccountExistsAsync(string publicKey)
    {
        try
        {
            // GetAccountDetailsAsync already turns every failure into exists = false, so the catch
            // below is reached only by exceptions thrown before that call returns.
            var (balance, accountExists, sequenceNumber) = await GetAccountDetailsAsync(publicKey);
            return accountExists;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to check destination account existence for {PublicKey}", publicKey.Substring(0, 8) + "...");
            // If we can't determine, assume it doesn't exist (creating account vs direct payment)
            return false;
        }
    }

    /// <summary>
    /// Create token payment operation for DLT tokens
    /// </summary>
    private Stellar.Operation CreateTokenPaymentOperation(Stellar.MuxedAccount.KeyTypeEd25519 sourceAccount, string destinationPublicKey, decimal amount, string assetCode, string issuerAddress)
    {
        // Convert amount to stroops (1 unit = 10,000,000 stroops for 7 decimal precision)
        long stroops = (long)(amount * 10_000_000L);

        // Only four-character codes are supported; longer codes are cut to their first four bytes
        // and shorter ones are padded with zero bytes.
        var assetCodeObj = new Stellar.AssetCode4();
        var codeBytes = System.Text.Encoding.ASCII.GetBytes(assetCode);
        for (int i = 0; i < Math.Min(codeBytes.Length, 4); i++)
        {
            assetCodeObj.InnerValue[i] = codeBytes[i];
        }

        var operation = new Stellar.Operation
        {
            sourceAccount = sourceAccount,
            body = new Stellar.Operation.bodyUnion.Payment
            {
                paymentOp = new Stellar.PaymentOp
                {
                    destination = Stellar.MuxedAccount.FromAccountId(destinationPublicKey),
                    asset = new Stellar.Asset.AssetTypeCreditAlphanum4
                    {
                        alphaNum4 = new Stellar.AlphaNum4
                        {
                            assetCode = assetCodeObj,
                            issuer = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(issuerAddress).XdrPublicKey)
                        }
                    },
                    amount = stroops // Implicit int64 conversion
                }
            }
        };

        return operation;
    }

    /// <summary>
    /// Create payment transaction with retreived sequence number
    /// </summary>
    private Stellar.Transaction CreatePaymentTransaction(Stellar.MuxedAccount.KeyTypeEd25519 sourceAccount, Stellar.SequenceNumber sequenceNumber, Stellar.Operation operation, string memo)
    {
        Stellar.Memo txMemo;
        if (string.IsNullOrEmpty(memo))
        {
            txMemo = new Stellar.Memo.MemoNone();
        }
        else
        {
            // No length check is made here; the network limits text memos, so a memo that is too
            // long fails when the envelope is encoded or submitted.
            txMemo = new Stellar.Memo.MemoText
            {
                text = memo // Implicit string conversion
            };
        }

        var transaction = new Stellar.Transaction
        {
            sourceAccount = sourceAccount,
            fee = 100, // Default fee in stroops, replaced by the calculated fee before signing
            memo = txMemo,
            seqNum = sequenceNumber.Increment(),
            cond = new Stellar.Preconditions.PrecondNone(),
            ext = new Stellar.Transaction.extUnion.case_0(),
            operations = new[] { operation }
        };

        return transaction;
    }

}
