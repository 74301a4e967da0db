using System.Runtime.CompilerServices;
using CaldaDex.Models.Account;
using Microsoft.Extensions.Logging;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Microsoft.Kiota.Serialization.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using ServerClients;
using ServerClients.Models;
using Stellar;

namespace CaldaDex.Services.BrileVo;

/// <summary>
/// Talks to BrileVo servers through the generated client, one request adapter per call on the
/// server's URL, and pays quotes through the wallet.
/// </summary>
public class BrileVoService : IBrileVoService
{
    private readonly IWalletService _walletService;
    private readonly ILogger<BrileVoService> _logger;

    /// <summary>
    /// The server each quote came from, so a quote alone is enough to buy from it.
    /// </summary>
    private readonly ConditionalWeakTable<Quote, string> _quoteServers = new();

    public BrileVoService(IWalletService walletService, ILogger<BrileVoService> logger)
    {
        _walletService = walletService;
        _logger = logger;
    }

    private static HttpClientRequestAdapter CreateAdapter(string serverUrl) =>
        new(new AnonymousAuthenticationProvider()) { BaseUrl = serverUrl.TrimEnd('/') };

    public async Task<Quote> RequestQuoteAsync(string serverUrl)
    {
        using var adapter = CreateAdapter(serverUrl);
        var quote = await new ApiClient(adapter).Brilevo.Quote.GetAsync()
            ?? throw new InvalidOperationException($"{serverUrl} returned no quote");

        _quoteServers.AddOrUpdate(quote, serverUrl);
        return quote;
    }

    public async Task<List<ProxiedRoute>> GetRoutesAsync(string serverUrl)
    {
        using var adapter = CreateAdapter(serverUrl);
        return await new ApiClient(adapter).Brilevo.Routes.GetAsync() ?? new List<ProxiedRoute>();
    }

    /// <summary>
    /// Buys the quote's first route quote from the server it was requested from.
    /// </summary>
    public Task<PurchaseResult> PurchaseNanosubscriptionAsync(Quote quote, string buyerPrivateKey)
    {
        if (!_quoteServers.TryGetValue(quote, out var serverUrl))
            throw new InvalidOperationException("The quote was not requested through this service, so its server is unknown");

        var buyer = MuxedAccount.FromSecretSeed(buyerPrivateKey);
        return PayAsync(serverUrl, quote.Quotes[0], buyer.AccountId);
    }

    public async Task<AccessToken> CompleteBrileVoPurchaseAsync(PurchaseResult purchase)
    {
        using var adapter = CreateAdapter(purchase.ServerUrl);
        return await new ApiClient(adapter).Brilevo.Nanosubscription.Purchase.PostAsync(purchase.Instruction)
            ?? throw new InvalidOperationException($"{purchase.ServerUrl} returned no access token");
    }

    /// <summary>
    /// Asks the server for a purchase instruction, pays the quoted price from the buyer's account
    /// on the current network, then exchanges the instruction for an access token. Returns the
    /// token as sent in the "brilevo" header: the URL-escaped JSON of the AccessToken.
    /// </summary>
    public async Task<string> PurchaseRouteAccessTokenAsync(string serverUrl, SignedEntityOfRouteQuote routeQuote, KeyPair buyerAccount)
    {
        var purchase = await PayAsync(serverUrl, routeQuote, buyerAccount.PublicKey);
        var accessToken = await CompleteBrileVoPurchaseAsync(purchase);

        using var writer = new JsonSerializationWriter();
        writer.WriteObjectValue(null, accessToken);
        using var reader = new StreamReader(writer.GetSerializedContent());
        return Uri.EscapeDataString(await reader.ReadToEndAsync());
    }

    /// <summary>
    /// The instruction's "memo" (when it has one) goes with the payment, and the payment's hash
    /// is added to the instruction as "transactionHash" so the server can find it on the ledger.
    /// </summary>
    private async Task<PurchaseResult> PayAsync(string serverUrl, SignedEntityOfRouteQuote routeQuote, string buyerPublicKey)
    {
        var entity = routeQuote.SignableEntity;

        PurchaseInstruction instruction;
        using (var adapter = CreateAdapter(serverUrl))
        {
            instruction = await new ApiClient(adapter).Brilevo.Nanosubscription.PurchaseInstruction.PostAsync(
                new GeneratePurchaseInstructionRequestMessage { Quote = routeQuote, ClientAccount = buyerPublicKey })
                ?? throw new InvalidOperationException($"{serverUrl} returned no purchase instruction");
        }

        var microUnitPrice = entity.PricingStrategy?.MicroUnitPrice ?? entity.MicroUnitPrice ?? 0;
        var memo = instruction.AdditionalData.TryGetValue("memo", out var memoValue) ? memoValue?.ToString() ?? "" : "";

        _logger.LogInformation("Paying {MicroUnits} micro-units for route {RouteId} to {Recipient}",
            microUnitPrice, entity.RouteId, entity.ServerFundsRecipient);

        var payment = await _walletService.TransferAsync(
            buyerPublicKey,
            entity.ServerFundsRecipient,
            microUnitPrice / 1_000_000m,
            (CaldaDex.Models.Currency)(entity.Currency ?? 0),
            memo);

        if (payment.Status != TransactionStatus.Success)
            throw new InvalidOperationException($"Payment failed: {payment.ErrorMessage}");

        instruction.AdditionalData["transactionHash"] = payment.TransactionId;

        return new PurchaseResult
        {
            ServerUrl = serverUrl,
            RouteQuote = routeQuote,
            BuyerAccount = buyerPublicKey,
            Instruction = instruction,
            TransactionHash = payment.TransactionId,
            ExpiresAt = DateTime.UtcNow.AddSeconds(entity.PricingStrategy?.Duration ?? 0)
        };
    }

    /// <summary>
    /// A Stellar key pair (G.../S...), used as an instance's signing key.
    /// </summary>
    public Task<KeyPair> GenerateSigningKeyPairAsync()
    {
        var key = MuxedAccount.Random();
        return Task.FromResult(new KeyPair(key.AccountId, key.SecretSeed!));
    }

    public byte[] SignMessage(byte[] message, string privateKey)
    {
        return MuxedAccount.FromSecretSeed(privateKey).Sign(message);
    }

    public bool VerifySignature(byte[] message, byte[] signature, string publicKey)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(MuxedAccount.FromAccountId(publicKey).ed25519, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }
}
