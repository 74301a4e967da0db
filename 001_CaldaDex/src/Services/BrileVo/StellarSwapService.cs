/*
 * Quotes and executes token swaps between XLM, USDC and EURC through a constant-product liquidity
 * pool on the Stellar network chosen in app settings, talking to it over Stellar RPC.
 * GetSwapQuoteAsync validates the pair and the balance. GetLiquidityPoolRateAsync then orders the
 * two assets canonically, hashes them into a pool id, reads that pool's reserves and applies the
 * AMM formula. ExecuteSwapAsync loads the account's secret and sequence number, builds a signed
 * path-payment-strict-send transaction that pays the account itself, submits it and polls until it
 * lands, fails or times out. The quote and execute paths each build a fresh RPC client from
 * current settings, and every public method turns exceptions into an invalid, failed, empty or
 * false result instead of throwing.
 */
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Stellar;
using Stellar.RPC;
using CaldaDex.Models;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using CaldaDex.Services.Storage;
using System.Text;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Stellar network swap service implementation
/// Handles token swapping operations on Stellar network
/// </summary>
public class StellarSwapService : ISwapService
{
    /// <summary>
    /// The wallet service supplies balances and trustline data, secure storage supplies account
    /// secrets, and the settings service chooses the network and RPC endpoints.
    /// </summary>
    private readonly ISecureStorage _secureStorage;
    private readonly IWalletService _walletService;
    private readonly ILogger<StellarSwapService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMasterPasswordService _masterPasswordService;
    private readonly IAppSettingsService _appSettingsService;
    
    // Stellar network constants
    private const string USDC_ISSUER_TESTNET = "GBBD47IF6LWK7P7MDEVSCWR7DPUWV3NY3DTQEVFL4NAT4AQH3ZLLFLA5";
    /// <summary>
    /// CreateAsset picks one of these issuer account ids by currency and current network type; both
    /// the pool id and the asset in a transaction depend on it, so a different issuer means a
    /// different asset.
    /// </summary>
    private const string EURC_ISSUER_TESTNET = "GB3Q6QDZYTHWT7E5PVS3W7FUT5GVAFC5KSZFFLPU25GO7VTC3NM2ZTVO";
    private const string USDC_ISSUER_MAINNET = "GA5ZSEJYB37JRC5AVCIA5MOP4RHTM335X2KGX3IHOJAPP5RE34K4KZVN";
    private const string EURC_ISSUER_MAINNET = "GDHU6WRG4IEQXM5NZ4BMPKOXHW76MZM4Y2IEMFDVXBSDP6SJY4ITNPP2";
    
    // Liquidity pool fee in basis points (30 = 0.30%)
    private const int LIQUIDITY_POOL_FEE_BPS = 30;

    /// <summary>
    /// Initialize StellarSwapService
    /// </summary>
    /// <param name="secureStorage">Secure storage service</param>
    /// <param name="walletService">Wallet service</param>
    /// <param name="httpClientFactory">HTTP client factory</param>
    /// <param name="masterPasswordService">Master password service</param>
    /// <param name="appSettingsService">App settings service</param>
    /// <param name="logger">Logger instance</param>
    public StellarSwapService(
        ISecureStorage secureStorage,
        IWalletService walletService,
        IHttpClientFactory httpClientFactory,
        IMasterPasswordService masterPasswordService,
        IAppSettingsService appSettingsService,
        ILogger<StellarSwapService> logger)
    {
        _secureStorage = secureStorage;
        _walletService = walletService;
        _httpClientFactory = httpClientFactory;
        _masterPasswordService = masterPasswordService;
        _appSettingsService = appSettingsService;
        _logger = logger;
    }

    /// <summary>
    /// Get the current exchange rate between two currencies
    /// </summary>
    /// <param name="accountPublicKey">Account public key for authentication</param>
    /// <param name="sourceCurrency">Currency to swap from</param>
    /// <param name="destinationCurrency">Currency to swap to</param>
    /// <param name="sourceAmount">Amount to swap</param>
    /// <param name="slippageTolerance">Slippage tolerance percentage (0-100)</param>
    /// <returns>Swap quote with rate and fees</returns>
    public async Task<SwapQuote> GetSwapQuoteAsync(
        string accountPublicKey, 
        Currency sourceCurrency, 
        Currency destinationCurrency, 
        decimal sourceAmount,
        decimal slippageTolerance = 1.0m)
    {
        try
        {
            _logger.LogDebug("Getting swap quote: {SourceAmount} {SourceCurrency} -> {DestinationCurrency}", 
                sourceAmount, sourceCurrency, destinationCurrency);

            // Same-currency pairs are rejected before any I/O, so OrderAssets later always
            // receives two different assets.
            if (sourceCurrency == destinationCurrency)
                return SwapQuote.Invalid("Source and destination currencies must be different");

            // Zero or negative amounts stop here, which also keeps the later division by
            // sourceAmount in GetLiquidityPoolRateAsync away from zero.
            if (sourceAmount <= 0)
                return SwapQuote.Invalid("Amount must be greater than zero");

            // Check if user has sufficient balance
            var sourceBalance = await _walletService.GetBalanceAsync(accountPublicKey, sourceCurrency);
            // The balance comes from the wallet service rather than the ledger read, and the
            // comparison is in whole currency units, not stroops.
            if (sourceBalance < sourceAmount)
                return SwapQuote.Invalid($"Insufficient {sourceCurrency} balance. Available: {sourceBalance:F2}");

            // Get current settings and create Stellar client
            var appSettings = _appSettingsService.Settings;
            // The client is built from the settings snapshot taken above, so a network switch
            // during the call does not mix endpoints with asset issuers.
            var client = await CreateStellarClient(appSettings);
            
            // Get liquidity pool rates for the currency pair
            var (exchangeRate, estimatedDestAmount) = await GetLiquidityPoolRateAsync(
                client, sourceCurrency, destinationCurrency, sourceAmount, appSettings);

            // GetLiquidityPoolRateAsync reports a missing pool, an unexpected pool type or any
            // exception as (0, 0), so this one check covers all of those cases.
            if (exchangeRate <= 0)
                return SwapQuote.Invalid($"No liquidity available for {sourceCurrency}/{destinationCurrency} pair");

            // Calculate minimum received with slippage
            var minReceived = estimatedDestAmount * (1 - slippageTolerance / 100);
            
            // Estimate transaction fee
            var estimatedFee = 0.0001m; // XLM fee estimate

            // MinimumReceived is the estimate reduced by the slippage percent: an estimate of 100
            // with the default 1.0 gives 100 × (1 − 0.01) = 99. EstimatedFee of 0.0001 XLM equals
            // the 100-stroop fee that ExecuteSwapAsync sets on the transaction.
            var quote = new SwapQuote
            {
                SourceCurrency = sourceCurrency,
                DestinationCurrency = destinationCurrency,
                SourceAmount = sourceAmount,
                DestinationAmount = estimatedDestAmount,
                ExchangeRate = exchangeRate,
                EstimatedFee = estimatedFee,
                MinimumReceived = minReceived,
                SlippageTolerance = slippageTolerance,
                IsValid = true,
                QuoteTime = DateTime.UtcNow
            };

            return quote;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get swap quote");
            // The exception message goes into the invalid quote, so callers receive a reason
            // without having to catch anything.
            return SwapQuote.Invalid($"Failed to get quote: {ex.Message}");
        }
    }

    /// <summary>
    /// Execute a currency swap on Stellar network
    /// </summary>
    /// <param name="accountPublicKey">Account public key performing the swap</param>
    /// <param name="sourceCurrency">Currency to swap from</param>
    /// <param name="destinationCurrency">Currency to swap to</param>
    /// <param name="sourceAmount">Amount to swap</param>
    /// <param name="minDestinationAmount">Minimum acceptable destination amount</param>
    /// <returns>Swap result with transaction details</returns>
    public async Task<SwapResult> ExecuteSwapAsync(
        string accountPublicKey, 
        Currency sourceCurrency, 
        Currency destinationCurrency, 
        decimal sourceAmount,
        decimal minDestinationAmount)
    {
        try
        {
            _logger.LogInformation("Executing swap: {SourceAmount} {SourceCurrency} -> {DestinationCurrency} (min: {MinDest})", 
                sourceAmount, sourceCurrency, destinationCurrency, minDestinationAmount);

            if (sourceCurrency == destinationCurrency)
                return SwapResult.Failure("Source and destination currencies must be different");

            // Get account's private key
            var secretKey = await _secureStorage.RetrieveAccountSecretAsync(accountPublicKey);
            // Without a stored secret no signature can be made, so the swap ends here before any
            // network call.
            if (string.IsNullOrEmpty(secretKey))
                return SwapResult.Failure("Account private key not available");

            // Create Stellar client and account info
            var appSettings = _appSettingsService.Settings;
            var client = await CreateStellarClient(appSettings);
            // The keypair from the secret seed serves as operation source, transaction source,
            // payment destination and signer.
            var keyPair = MuxedAccount.FromSecretSeed(secretKey);
            // The account's ledger entry supplies the current sequence number; an account not yet
            // created on the network has no entry, and the method returns null for it.
            var accountInfo = await GetStellarAccountInfo(client, keyPair);
            
            if (accountInfo == null)
                return SwapResult.Failure("Account not found on ledger");

            // Create assets using native Stellar SDK
            var sourceAsset = CreateAsset(sourceCurrency, appSettings);
            // An unsupported currency makes CreateAsset throw, and the outer catch turns that into
            // a failed result.
            var destAsset = CreateAsset(destinationCurrency, appSettings);

            // Convert amounts to stroops (1 XLM = 10,000,000 stroops)
            var sendAmountStroops = (long)(sourceAmount * 10_000_000);
            // Amounts become stroops by multiplying by 10^7, and the cast to long truncates, so
            // 0.12345678 becomes 1,234,567. destMin is the floor the network enforces: if the
            // trade would deliver less, the operation fails rather than filling at a worse price.
            var destMinStroops = (long)(minDestinationAmount * 10_000_000);

            // Create path payment strict send operation
            var pathPaymentStrictSendOp = new PathPaymentStrictSendOp
            {
                sendAsset = sourceAsset,
                sendAmount = sendAmountStroops,
                destination = keyPair,
                destAsset = destAsset,
                destMin = destMinStroops,
                path = Array.Empty<Asset>()
            };

            // Create operation
            var operation = new Operation
            {
                sourceAccount = keyPair,
                body = new Operation.bodyUnion.PathPaymentStrictSend
                {
                    pathPaymentStrictSendOp = pathPaymentStrictSendOp
                }
            };

            // Set network type
            if (appSettings.CurrentNetworkType == NetworkType.Testnet)
                Stellar.Network.UseTestNetwork();
            else
                Stellar.Network.UsePublicNetwork();

            // Create transaction
            var transaction = new Transaction
            {
                sourceAccount = keyPair,
                fee = 100, // 100 stroops fee
                memo = new Memo.MemoText { text = "Swap" },
                seqNum = new SequenceNumber((long)accountInfo.seqNum).Increment(),
                cond = new Preconditions.PrecondNone(),
                ext = new Transaction.extUnion.case_0(),
                operations = new[] { operation }
            };

            // Sign transaction
            var signature = transaction.Sign(keyPair);

            // Create transaction envelope
            var envelope = new TransactionEnvelope.EnvelopeTypeTx
            {
                v1 = new TransactionV1Envelope
                {
                    tx = transaction,
                    signatures = new[] { signature }
                }
            };

            // Encode and submit transaction
            var encodedEnvelope = TransactionEnvelopeXdr.EncodeToBase64(envelope);
            // The envelope was signed after the static network selection above, because a Stellar
            // signature covers the network passphrase. Its seqNum is one past the account's
            // current value, as the network requires. The strict-send operation has an empty path,
            // so it converts sendAsset straight to destAsset with no intermediate asset, and it
            // pays the sending account itself.
            var sendResult = await client.SendTransactionAsync(new SendTransactionParams
            {
                Transaction = encodedEnvelope
            });

            // Only ERROR ends the swap at submission; any other submission status falls through to
            // polling by hash.
            if (sendResult.Status == SendTransactionResult_Status.ERROR)
            {
                _logger.LogWarning("Swap transaction failed: {Error}", sendResult.ErrorResult?.result);
                return SwapResult.Failure($"Transaction failed: {sendResult.ErrorResult?.result}");
            }
            
            _logger.LogInformation("Swap transaction submitted: {Hash}", sendResult.Hash);
            
            // Wait for ledger processing; a submitted swap not confirmed in time may still be
            // applied, so it is reported pending with its hash rather than failed
            GetTransactionResult finalResult;
            try
            {
                finalResult = await WaitForTransactionCompletion(client, sendResult.Hash);
            }
            catch (TimeoutException)
            {
                // This pending result has no destination amount, and its hash is the only way to
                // find the final outcome.
                return new SwapResult
                {
                    TransactionId = sendResult.Hash,
                    Status = TransactionStatus.Pending,
                    SourceCurrency = sourceCurrency,
                    DestinationCurrency = destinationCurrency,
                    SourceAmount = sourceAmount,
                    AccountPublicKey = accountPublicKey
                };
            }
            
            // A FAILED status from polling ends here, and the raw base64 result XDR is placed in
            // the message.
            if (finalResult.Status != GetTransactionResult_Status.SUCCESS)
                return SwapResult.Failure($"Transaction failed: {finalResult.ResultXdr}");

            // Parse result to get actual exchange rate and amounts
            var actualDestAmount = ParseSwapResultAmount(finalResult);
            
            // DestinationAmount is what the ledger reports as delivered, or 0 if
            // ParseSwapResultAmount could not read it, in which case ActualExchangeRate is 0 too.
            // For example, 10 sent and 9.5 delivered gives 0.95. Fee is the fixed 100 stroops
            // expressed in XLM.
            var result = new SwapResult
            {
                TransactionId = sendResult.Hash,
                Status = TransactionStatus.Success,
                SourceCurrency = sourceCurrency,
                DestinationCurrency = destinationCurrency,
                SourceAmount = sourceAmount,
                DestinationAmount = actualDestAmount,
                ActualExchangeRate = sourceAmount > 0 ? actualDestAmount / sourceAmount : 0,
                Fee = 0.0001m,
                AccountPublicKey = accountPublicKey,
                ProcessedAt = DateTime.UtcNow,
                LedgerSequence = finalResult.Ledger
            };

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to execute swap");
            // Failures before submission and failures during polling both end up here as a failed
            // result carrying the exception message.
            return SwapResult.Failure($"Swap failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Get available currencies for swapping from an account
    /// </summary>
    /// <param name="accountPublicKey">Account public key</param>
    /// <returns>List of currencies available for swapping</returns>
    public async Task<List<Currency>> GetAvailableCurrenciesAsync(string accountPublicKey)
    {
        try
        {
            var accountInfo = await _walletService.GetAccountInfoAsync(accountPublicKey);
            // XLM is listed only for an active account whose XLM balance is above 1.0, so exactly
            // 1.0 is excluded. USDC and EURC are listed whenever a trustline exists, whatever
            // their balance.
            var available = new List<Currency>();

            // XLM is available if account is active and has more than 0.1 XLM
            if (accountInfo.IsActive && accountInfo.GetBalance(Currency.XLM) > 1.0m)
                available.Add(Currency.XLM);

            // Check if account has trustlines for stablecoins
            if (accountInfo.HasTrustline(Currency.USDC))
                available.Add(Currency.USDC);

            if (accountInfo.HasTrustline(Currency.EURC))
                available.Add(Currency.EURC);

            return available;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get available currencies");
            // On failure the list is empty, which callers such as CanSwapAsync read as nothing
            // being swappable.
            return new List<Currency>();
        }
    }

    /// <summary>
    /// Check if a specific currency pair can be swapped
    /// </summary>
    /// <param name="accountPublicKey">Account public key</param>
    /// <param name="sourceCurrency">Source currency</param>
    /// <param name="destinationCurrency">Destination currency</param>
    /// <returns>True if swap pair is available</returns>
    public async Task<bool> CanSwapAsync(string accountPublicKey, Currency sourceCurrency, Currency destinationCurrency)
    {
        try
        {
            if (sourceCurrency == destinationCurrency)
                return false;

            // Source eligibility reuses GetAvailableCurrenciesAsync, which fetches account info on
            // its own, so each call reads account info twice.
            var availableCurrencies = await GetAvailableCurrenciesAsync(accountPublicKey);
            var accountInfo = await _walletService.GetAccountInfoAsync(accountPublicKey);

            bool hasSource = availableCurrencies.Contains(sourceCurrency);
            // Receiving XLM needs no trustline, so only a USDC or EURC destination is checked for
            // one.
            bool hasDestTrustline = destinationCurrency == Currency.XLM || accountInfo.HasTrustline(destinationCurrency);

            return hasSource && hasDestTrustline;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check swap availability");
            return false;
        }
    }

    #region Private Helper Methods

    /// <summary>
    /// Get liquidity pool exchange rate using pure AMM (Constant Product) formula
    /// </summary>
    /// <param name="client">Stellar RPC client</param>
    /// <param name="sourceCurrency">Source currency</param>
    /// <param name="destinationCurrency">Destination currency</param>
    /// <param name="sourceAmount">Amount to swap</param>
    /// <param name="appSettings">App settings</param>
    /// <returns>Exchange rate and estimated destination amount from pure liquidity pool</returns>
    private async Task<(decimal exchangeRate, decimal estimatedDestAmount)> GetLiquidityPoolRateAsync(
        StellarRPCClient client, 
        Currency sourceCurrency, 
        Currency destinationCurrency, 
        decimal sourceAmount,
        AppSettings appSettings)
    {
        try
        {
            var sourceAsset = CreateAsset(sourceCurrency, appSettings);
            var destAsset = CreateAsset(destinationCurrency, appSettings);
            
            // Compute pool ID from assets
            var (assetA, assetB, isSourceAssetA) = OrderAssets(sourceAsset, destAsset);
            // The pool id is a hash of the ordered pair, so the order from OrderAssets decides
            // which id is looked up. isSourceAssetA records which reserve is the input side.
            var poolId = ComputePoolId(assetA, assetB);
            
            var poolKey = new LedgerKey.LiquidityPool
            {
                liquidityPool = new LedgerKey.liquidityPoolStruct
                {
                    liquidityPoolID = poolId
                }
            };
            
            // getLedgerEntries takes ledger keys as base64 XDR, so the pool key is encoded before
            // sending.
            var request = new GetLedgerEntriesParams
            {
                Keys = new List<string> { LedgerKeyXdr.EncodeToBase64(poolKey) }
            };
            
            var response = await client.GetLedgerEntriesAsync(request);
            
            // No entry means no pool exists for this id, and the (0, 0) result becomes an invalid
            // quote in GetSwapQuoteAsync.
            if (response.Entries == null || response.Entries.Count == 0)
            {
                _logger.LogWarning("No liquidity pool found for {Source}/{Dest}", sourceCurrency, destinationCurrency);
                return (0, 0);
            }
            
            var entry = response.Entries.First();
            
            // Parse pool reserves - StellarRPCClient SDK structure
            var poolData = entry.LedgerEntryData as LedgerEntry.dataUnion.LiquidityPool;
            // Only constant-product pool bodies are read; a different body or a non-pool entry
            // leaves cpPool null.
            var cpPool = poolData?.liquidityPool?.body as 
                LiquidityPoolEntry.bodyUnion.LiquidityPoolConstantProduct;
            
            if (cpPool == null)
            {
                _logger.LogWarning("Unexpected pool type");
                return (0, 0);
            }
            
            // Reserves are stored as int64 stroops and are divided by 10^7 to get whole units,
            // matching the units of sourceAmount.
            var reserveA = (decimal)(long)cpPool.constantProduct.reserveA / 10_000_000m;
            var reserveB = (decimal)(long)cpPool.constantProduct.reserveB / 10_000_000m;
            
            _logger.LogDebug("Pool reserves: A={ReserveA}, B={ReserveB}, isSourceAssetA={IsSourceA}", 
                reserveA, reserveB, isSourceAssetA);
            
            // Determine reserveIn and reserveOut based on swap direction
            decimal reserveIn, reserveOut;
            // Swapping the reserves by direction lets one formula serve both trade directions.
            if (isSourceAssetA)
            {
                reserveIn = reserveA;
                reserveOut = reserveB;
            }
            else
            {
                reserveIn = reserveB;
                reserveOut = reserveA;
            }
            
            // AMM Formula: amountOut = (reserveOut * amountIn * 0.997) / (reserveIn + amountIn * 0.997)
            var amountInAfterFee = sourceAmount * 0.997m;
            // The 0.997 factor removes the 30 bps pool fee from the input before the
            // constant-product step. With reserveIn 1000, reserveOut 500 and 10 in, the input
            // after fee is 9.97 and amountOut = 500 × 9.97 / 1009.97 ≈ 4.936.
            var amountOut = (reserveOut * amountInAfterFee) / (reserveIn + amountInAfterFee);
            
            // A zero reserveIn makes this division throw, and the catch below turns that into (0,
            // 0).
            var spotRate = reserveOut / reserveIn;
            // In the example the effective rate is 4.936 / 10 ≈ 0.4936, below the 0.5 spot rate
            // because of the fee and the price impact.
            var effectiveRate = amountOut / sourceAmount;
            
            _logger.LogDebug("Swap: {SourceAmount} -> {AmountOut}, rate={EffectiveRate:F6}", 
                sourceAmount, amountOut, effectiveRate);
            
            return (effectiveRate, amountOut);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get liquidity pool rate");
            return (0, 0);
        }
    }

    /// <summary>
    /// Order assets canonically (native first, then by code + issuer)
    /// </summary>
    private (Asset assetA, Asset assetB, bool isSourceAssetA) OrderAssets(Asset source, Asset dest)
    {
        var comparison = CompareAssets(source, dest);
        // Equal assets compare as 0 and take the else branch; callers reject identical currencies
        // before reaching this point.
        if (comparison < 0)
        {
            return (source, dest, true);
        }
        else
        {
            return (dest, source, false);
        }
    }

    /// <summary>
    /// Compare two assets for canonical ordering
    /// </summary>
    private int CompareAssets(Asset a, Asset b)
    {
        // The native asset sorts before any credit asset, and two native assets compare equal.
        if (a is Asset.AssetTypeNative && !(b is Asset.AssetTypeNative)) return -1;
        if (b is Asset.AssetTypeNative && !(a is Asset.AssetTypeNative)) return 1;
        if (a is Asset.AssetTypeNative && b is Asset.AssetTypeNative) return 0;

        var codeA = GetAssetCode(a);
        var codeB = GetAssetCode(b);
        
        // Credit assets compare by code in ordinal byte order, so EURC comes before USDC, and then
        // by issuer strkey when the codes match.
        var codeComparison = string.Compare(codeA, codeB, StringComparison.Ordinal);
        if (codeComparison != 0) return codeComparison;
        
        var issuerA = GetAssetIssuer(a);
        var issuerB = GetAssetIssuer(b);
        return string.Compare(issuerA, issuerB, StringComparison.Ordinal);
    }

    /// <summary>
    /// Get asset code as string
    /// </summary>
    private string GetAssetCode(Asset asset)
    {
        // Asset codes sit in a fixed-width byte field padded with zero bytes, which TrimEnd
        // removes. The native asset yields an empty string.
        return asset switch
        {
            Asset.AssetTypeCreditAlphanum4 alphaNum4 => 
                Encoding.ASCII.GetString(alphaNum4.alphaNum4.assetCode.InnerValue).TrimEnd('\0'),
            Asset.AssetTypeCreditAlphanum12 alphaNum12 => 
                Encoding.ASCII.GetString(alphaNum12.alphaNum12.assetCode.InnerValue).TrimEnd('\0'),
            _ => ""
        };
    }

    /// <summary>
    /// Get asset issuer as string
    /// </summary>
    private string GetAssetIssuer(Asset asset)
    {
        // Converts the raw ed25519 issuer key into its strkey text so that issuers can be compared
        // as strings. The native asset or a non-ed25519 issuer yields an empty string.
        return asset switch
        {
            Asset.AssetTypeCreditAlphanum4 alphaNum4 when alphaNum4.alphaNum4.issuer.InnerValue is 
                PublicKey.PublicKeyTypeEd25519 key => 
                Stellar.Utilities.StrKey.EncodeStellarAccountId((byte[])key.ed25519),
            Asset.AssetTypeCreditAlphanum12 alphaNum12 when alphaNum12.alphaNum12.issuer.InnerValue is 
                PublicKey.PublicKeyTypeEd25519 key => 
                Stellar.Utilities.StrKey.EncodeStellarAccountId((byte[])key.ed25519),
            _ => ""
        };
    }

    /// <summary>
    /// Compute pool ID from assets
    /// </summary>
    private PoolID ComputePoolId(Asset assetA, Asset assetB)
    {
        // The fee in basis points is part of the hashed parameters, so it has to match the pool's
        // fee or the id will differ.
        var poolParams = new LiquidityPoolParameters.LiquidityPoolConstantProduct
        {
            constantProduct = new LiquidityPoolConstantProductParameters
            {
                assetA = assetA,
                assetB = assetB,
                fee = LIQUIDITY_POOL_FEE_BPS
            }
        };
        
        using var ms = new MemoryStream();
        var writer = new XdrWriter(ms);
        LiquidityPoolParametersXdr.Encode(writer, poolParams);
        var poolParamsBytes = ms.ToArray();
        
        // The pool id is the SHA-256 of the XDR-encoded parameters, so any change in asset order,
        // asset bytes or fee produces a different 32-byte id.
        var poolIdBytes = SHA256.HashData(poolParamsBytes);
        
        return new PoolID(new Hash(poolIdBytes));
    }

    /// <summary>
    /// Create Stellar RPC client from app settings
    /// </summary>
    private async Task<StellarRPCClient> CreateStellarClient(AppSettings appSettings)
    {
        // A network type other than Testnet or Mainnet throws here, and the caller's catch reports
        // it.
        var rpcUrl = appSettings.CurrentNetworkType switch
        {
            NetworkType.Testnet => appSettings.StellarRpcServerTestnet,
            NetworkType.Mainnet => appSettings.StellarRpcServerMainnet,
            _ => throw new ArgumentException($"Unsupported network type: {appSettings.CurrentNetworkType}")
        };

        // IHttpClientFactory returns a new HttpClient on each call, so the BaseAddress, Timeout
        // and header set here stay with this client only.
        var httpClient = _httpClientFactory.CreateClient("StellarClient");
        httpClient.BaseAddress = new Uri(rpcUrl);
        httpClient.Timeout = TimeSpan.FromSeconds(30);
        
        // The optional auth is a (name, value) pair; TryAddWithoutValidation adds it without
        // checking the header format.
        var auth = appSettings.GetCurrentRpcAuth(appSettings.CurrentNetworkType);
        if (auth != null)
        {
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(auth.Value.Item1, auth.Value.Item2);
        }
        
        // Wrapping the configured client makes StellarRPCClient use this exact instance, with its
        // endpoint, timeout and auth.
        var clientFactory = new SimpleHttpClientFactory(httpClient);
        return new StellarRPCClient(clientFactory);
    }

    /// <summary>
    /// Get Stellar account information
    /// </summary>
    private async Task<AccountEntry?> GetStellarAccountInfo(StellarRPCClient client, MuxedAccount.KeyTypeEd25519 account)
    {
        // The ledger key for an account entry is built from the keypair's raw ed25519 public key.
        var accountId = new AccountID(account.XdrPublicKey);
        
        var accountKey = new LedgerKey.Account
        {
            account = new LedgerKey.accountStruct
            {
                accountID = accountId
            }
        };
        
        var request = new GetLedgerEntriesParams
        {
            Keys = new List<string> { LedgerKeyXdr.EncodeToBase64(accountKey) }
        };
        
        var response = await client.GetLedgerEntriesAsync(request);
        
        // A null Entries list, an empty one, or an entry that is not an account all lead to null.
        if (response.Entries?.Count > 0)
        {
            var firstEntry = response.Entries.FirstOrDefault();
            var accountData = firstEntry?.LedgerEntryData as LedgerEntry.dataUnion.Account;
            return accountData?.account;
        }
        
        return null;
    }

    /// <summary>
    /// Create asset for Stellar operations
    /// </summary>
    private Asset CreateAsset(Currency currency, AppSettings appSettings)
    {
        // XLM is the native asset on Stellar
        if (currency == Currency.XLM)
            return new Asset.AssetTypeNative();
        
        // Get issuer based on currency
        var (assetCode, issuer) = currency switch
        {
            Currency.USDC => ("USDC", appSettings.CurrentNetworkType == NetworkType.Testnet ? USDC_ISSUER_TESTNET : USDC_ISSUER_MAINNET),
            Currency.EURC => ("EURC", appSettings.CurrentNetworkType == NetworkType.Testnet ? EURC_ISSUER_TESTNET : EURC_ISSUER_MAINNET),
            _ => throw new ArgumentException($"Unsupported currency: {currency}")
        };
        
        // Create AssetCode4 for 4-character asset codes
        var assetCodeBytes = Encoding.ASCII.GetBytes(assetCode);
        // Unsupported currencies have already thrown above. AssetCode4 holds four bytes, which
        // both supported codes fill exactly; a shorter code would leave zero bytes that
        // GetAssetCode trims.
        var assetCodeStruct = new AssetCode4();
        for (int i = 0; i < Math.Min(assetCodeBytes.Length, 4); i++)
        {
            assetCodeStruct.InnerValue[i] = assetCodeBytes[i];
        }
        
        // The issuer strkey is parsed through MuxedAccount to get the XDR public key that
        // AccountID requires.
        var alphaNum4 = new Asset.AssetTypeCreditAlphanum4
        {
            alphaNum4 = new AlphaNum4
            {
                assetCode = assetCodeStruct,
                issuer = new AccountID(MuxedAccount.FromAccountId(issuer).XdrPublicKey)
            }
        };
        
        return alphaNum4;
    }
    
    /// <summary>
    /// Wait for transaction completion on ledger
    /// </summary>
    private async Task<GetTransactionResult> WaitForTransactionCompletion(StellarRPCClient client, string transactionHash, int maxAttempts = 10, int delayMs = 1000)
    {
        var attempts = 0;
        
        // The wait budget is roughly maxAttempts * delayMs, which is 10 seconds by default, and
        // after that a TimeoutException is raised. ExecuteSwapAsync catches it and reports the
        // swap pending, since the transaction may still be applied later.
        while (attempts < maxAttempts)
        {
            var transaction = await client.GetTransactionAsync(new Stellar.RPC.GetTransactionParams
            {
                Hash = transactionHash
            });

            // SUCCESS and FAILED are final and are returned for the caller to check. NOT_FOUND
            // means the transaction is not in a ledger yet, so it uses up one attempt and waits
            // delayMs.
            switch (transaction.Status)
            {
                case GetTransactionResult_Status.SUCCESS:
                case GetTransactionResult_Status.FAILED:
                    return transaction;
                case GetTransactionResult_Status.NOT_FOUND:
                    attempts++;
                    await Task.Delay(delayMs);
                    break;
            }
        }
        
        throw new TimeoutException($"Transaction {transactionHash} did not complete within {maxAttempts} attempts");
    }
    
    /// <summary>
    /// Parse destination amount from swap result
    /// </summary>
    private decimal ParseSwapResultAmount(GetTransactionResult result)
    {
        try
        {
            if (result.TransactionResult != null)
            {
                // The base64 result XDR is decoded and followed down to the first operation's
                // path-payment result; any other shape, or a decode exception, falls through to 0.
                var txResult = TransactionResultXdr.DecodeFromBase64(result.ResultXdr);
                
                if (txResult?.result is Stellar.TransactionResult.resultUnion.TxSUCCESS success)
                {
                    var opResults = success.results;
                    if (opResults != null && opResults.Length > 0)
                    {
                        var firstResult = opResults[0];
                        
                        if (firstResult is OperationResult.OpINNER opInner && 
                            opInner.tr is OperationResult.trUnion.PathPaymentStrictSend pathPayment)
                        {
                            if (pathPayment.pathPaymentStrictSendResult is PathPaymentStrictSendResult.PathPaymentStrictSendSuccess psSuccess)
                            {
                                // last.amount is the amount delivered at the final hop, in
                                // stroops, so 95,000,000 becomes 9.5.
                                var resultAmount = psSuccess.success.last.amount;
                                return (decimal)((long)resultAmount / 10_000_000m);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Logged only at debug level because the swap itself has already succeeded; the caller
            // simply receives 0 as the amount.
            _logger.LogDebug(ex, "Could not parse exact swap amount from result");
        }
        
        return 0;
    }

    #endregion
}

/// <summary>
/// Simple HTTP client factory for Stellar RPC client
/// </summary>
internal class SimpleHttpClientFactory : IHttpClientFactory
{
    private readonly HttpClient _httpClient;

    public SimpleHttpClientFactory(HttpClient httpClient)
    {
        // A null client is rejected here, so CreateClient never hands out null.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Returns the single client it was given whatever name is asked for, so StellarRPCClient
    /// always uses the client configured in CreateStellarClient.
    /// </summary>
    public HttpClient CreateClient(string name)
    {
        return _httpClient;
    }
}
