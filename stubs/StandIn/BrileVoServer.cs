// Stands in for the BrileVo side of a server (what ServiceServerHost's service servers and
// ControlPlaneHost's control plane both run): the /brilevo API the app's generated client calls,
// answered from a BrileVoProxy configuration of the server's own, with its own Ed25519 key.
//   GET  /brilevo/routes                          -> [ProxiedRoute{routeId, routeMetadata}]
//   GET  /brilevo/quote                           -> Quote{quotes: [SignedEntityOfRouteQuote]}, one per
//                                                    route and pricing option, valid for
//                                                    Global.QuoteValidityDuration
//   POST /brilevo/nanosubscription/PurchaseInstruction  {quote, clientAccount} -> the instruction: what
//                                                    to pay, to whom, with which memo
//   POST /brilevo/nanosubscription/Purchase       the instruction back, plus the "transactionHash" of
//                                                    the payment -> AccessToken, only once that payment
//                                                    is on the ledger (the StandIn's own Stellar RPC)
//   GET  /Welcome?brilevo=TOKEN&route=ID          a plain HTML page for a valid token
// Refusals are 400 ProblemDetails. Signatures are base64 Ed25519 over the signed entity's JSON with
// its keys sorted and null members left out, so they survive the client's own re-serialization.
// A token is the AccessToken JSON (URL-escaped as the app stores it, or plain): the server-signed
// SignedEntityOfGrantedAccessToken{GrantedAccessToken{routeId, expirationUnixTimeStamp (seconds),
// clientAccount}}, itself signed again by the server as the AccessToken.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Stellar;
using Stellar.RPC;
using Stellar.Utilities;

public sealed class BrileVoServer
{
    /// <summary>Stroops per micro-unit: an asset unit is 10^7 stroops and 10^6 micro-units.</summary>
    private const long StroopsPerMicroUnit = 10;

    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static readonly HttpClient Http = new();

    private readonly MuxedAccount.KeyTypeEd25519 _signingKey;
    private readonly ConcurrentDictionary<string, PendingPurchase> _purchases = new();
    private bool _recipientFunded;

    /// <param name="name">Names the server's keys: the same name gives the same keys on every start,
    /// so tokens the app stored stay valid across restarts of the stand-in.</param>
    /// <param name="configurationJson">The root document (appsettings.json) with its BrileVoProxy
    /// section. Every quote's ServerFundsRecipient is set to this server's own funds account.</param>
    public BrileVoServer(string name, string configurationJson)
    {
        _signingKey = DerivedKey($"StandIn {name} signing key");
        FundsRecipient = DerivedKey($"StandIn {name} funds account").AccountId;

        RootDocument = JsonNode.Parse(configurationJson)!.AsObject();
        foreach (var (_, route) in Routes)
            foreach (var quote in route["Quotes"]!.AsArray())
                quote!["ServerFundsRecipient"] = FundsRecipient;
    }

    public string SigningPubkey => _signingKey.AccountId;

    public string FundsRecipient { get; }

    /// <summary>The server's appsettings.json: BrileVoProxy{Global, Clusters, Routes}.</summary>
    public JsonObject RootDocument { get; }

    public IEnumerable<(string RouteId, JsonObject Route)> Routes =>
        RootDocument["BrileVoProxy"]!["Routes"]!.AsObject().Select(r => (r.Key, r.Value!.AsObject()));

    private TimeSpan QuoteValidity =>
        TimeSpan.Parse(RootDocument["BrileVoProxy"]!["Global"]!["QuoteValidityDuration"]!.GetValue<string>());

    public void Map(IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/brilevo/routes", () => Json(new JsonArray(Routes.Select(r => (JsonNode)new JsonObject
        {
            ["routeId"] = r.RouteId,
            ["routeMetadata"] = r.Route["Metadata"]?.DeepClone() ?? new JsonObject()
        }).ToArray())));

        endpoints.MapGet("/brilevo/quote", async (HttpRequest request) =>
        {
            await FundRecipientAsync(request);
            var validityEnd = DateTimeOffset.UtcNow.Add(QuoteValidity).ToUnixTimeSeconds();
            var quotes = new JsonArray();
            foreach (var (routeId, route) in Routes)
                foreach (var quote in route["Quotes"]!.AsArray())
                    quotes.Add(Signed(RouteQuote(routeId, quote!.AsObject(), validityEnd)));
            return Json(new JsonObject { ["quotes"] = quotes });
        });

        endpoints.MapPost("/brilevo/nanosubscription/PurchaseInstruction", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            if (body?["quote"] is not JsonObject signedQuote || signedQuote["signableEntity"] is not JsonObject quote)
                return Problem("The request carries no quote.");
            if (!IsOwnSignature(signedQuote))
                return Problem("The quote was not signed by this server.");
            if (Long(quote["validityEndUnixTimestamp"]) is not { } validityEnd || validityEnd <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Problem("The quote has expired; request a new quote.");
            var routeId = Text(quote["routeId"]);
            if (routeId == null || !Routes.Any(r => r.RouteId == routeId))
                return Problem($"This server has no route '{routeId}'.");
            var clientAccount = Text(body["clientAccount"]);
            if (!IsAccountId(clientAccount))
                return Problem("clientAccount is not a Stellar account id (G...).");

            var purchase = new PendingPurchase(
                Id: Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)),
                RouteId: routeId,
                ClientAccount: clientAccount!,
                Recipient: Text(quote["serverFundsRecipient"])!,
                Currency: (int)(Long(quote["currency"]) ?? 0),
                MicroUnitPrice: Long(quote["pricingStrategy"]?["microUnitPrice"]) ?? Long(quote["microUnitPrice"]) ?? 0,
                DurationSeconds: Long(quote["pricingStrategy"]?["duration"]) ?? 0);
            _purchases[purchase.Id] = purchase;

            return Json(new JsonObject
            {
                ["purchaseId"] = purchase.Id,
                ["routeId"] = purchase.RouteId,
                ["clientAccount"] = purchase.ClientAccount,
                ["serverFundsRecipient"] = purchase.Recipient,
                ["currency"] = purchase.Currency,
                ["microUnitPrice"] = purchase.MicroUnitPrice,
                // The payment carries this as its text memo (at most 28 bytes): it ties the payment to this purchase.
                ["memo"] = purchase.Id
            });
        });

        endpoints.MapPost("/brilevo/nanosubscription/Purchase", async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            var purchaseId = Text(body?["purchaseId"]);
            if (purchaseId == null || !_purchases.TryGetValue(purchaseId, out var purchase))
                return Problem("This is not a purchase instruction of this server.");
            var transactionHash = Text(body!["transactionHash"])?.ToLowerInvariant();
            if (string.IsNullOrEmpty(transactionHash))
                return Problem("No payment: the instruction carries no transactionHash.");

            string? refusal;
            try
            {
                refusal = await CheckPaymentAsync(request, purchase, transactionHash);
            }
            catch (Exception e) when (e is HttpRequestException or InvalidOperationException or JsonException)
            {
                return Results.Problem(title: "Payment could not be checked", detail: $"The ledger could not be asked: {e.Message}", statusCode: 500);
            }
            if (refusal != null)
                return Problem(refusal);

            return Json(IssueToken(purchase));
        });

        endpoints.MapGet("/Welcome", (string? brilevo, string? route) =>
        {
            var (grant, error) = ValidateToken(brilevo, route);
            if (grant == null)
                return Html(HttpStatusCode.Unauthorized, "Access refused", error!);
            var expires = DateTimeOffset.FromUnixTimeSeconds(Long(grant["expirationUnixTimeStamp"]) ?? 0);
            return Html(HttpStatusCode.OK, "Welcome",
                $"Your access to {Text(grant["routeId"])} for account {Text(grant["clientAccount"])} is valid until {expires:yyyy-MM-dd HH:mm} UTC.");
        });
    }

    /// <summary>
    /// The grant of a valid token: signed by this server (both signatures), not expired, and for
    /// <paramref name="routeId"/> when one is given. Otherwise the reason it is refused.
    /// </summary>
    public (JsonObject? Grant, string? Error) ValidateToken(string? token, string? routeId)
    {
        if (string.IsNullOrWhiteSpace(token))
            return (null, "No access token was given.");
        token = token.Trim();
        if (!token.StartsWith('{'))
            token = Uri.UnescapeDataString(token);

        JsonObject? accessToken;
        try
        {
            accessToken = JsonNode.Parse(token) as JsonObject;
        }
        catch (JsonException)
        {
            return (null, "The access token is not an access token.");
        }
        if (accessToken?["signableEntity"] is not JsonObject signedGrant || signedGrant["signableEntity"] is not JsonObject grant)
            return (null, "The access token is not an access token.");
        if (!IsOwnSignature(signedGrant) || !IsOwnSignature(accessToken))
            return (null, "The access token was not issued by this server.");
        if (routeId != null && Text(grant["routeId"]) != routeId)
            return (null, $"The access token is for route '{Text(grant["routeId"])}', not '{routeId}'.");
        if (!(Double(grant["expirationUnixTimeStamp"]) > DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
            return (null, "The access token has expired.");
        return (grant, null);
    }

    private static JsonObject RouteQuote(string routeId, JsonObject quote, long validityEnd)
    {
        var pricing = quote["PricingStrategy"]!;
        return new JsonObject
        {
            ["routeId"] = routeId,
            ["serverFundsRecipient"] = quote["ServerFundsRecipient"]!.GetValue<string>(),
            ["currency"] = quote["Currency"]!.GetValue<int>(),
            ["pricingStrategy"] = new JsonObject
            {
                ["type"] = pricing["Type"]!.GetValue<string>(),
                ["duration"] = pricing["Duration"]!.GetValue<int>(),
                ["microUnitPrice"] = pricing["MicroUnitPrice"]!.GetValue<long>()
            },
            ["microUnitPrice"] = pricing["MicroUnitPrice"]!.GetValue<long>(),
            // The configuration's PascalCase members, camelCase on the wire; "$type" stays.
            ["rateLimiterStrategies"] = new JsonArray(quote["RateLimiterStrategies"]!.AsArray().Select(limiter =>
                (JsonNode)new JsonObject(limiter!.AsObject().Select(p =>
                    KeyValuePair.Create(char.ToLowerInvariant(p.Key[0]) + p.Key[1..], p.Value?.DeepClone())))).ToArray()),
            ["validityEndUnixTimestamp"] = validityEnd
        };
    }

    /// <summary>
    /// Null when the transaction is a successful payment from the client account to the recipient,
    /// in the quoted currency, of at least the quoted price, with the purchase's memo; otherwise
    /// why it does not pay for the purchase.
    /// </summary>
    private static async Task<string?> CheckPaymentAsync(HttpRequest request, PendingPurchase purchase, string transactionHash)
    {
        var rpc = new StellarRPCClient(new RpcClientFactory(new Uri($"{request.Scheme}://{request.Host}/stellar/rpc")));
        var transaction = await rpc.GetTransactionAsync(new GetTransactionParams { Hash = transactionHash });
        if (transaction.Status == GetTransactionResult_Status.NOT_FOUND)
            return $"Payment {transactionHash} is not on the ledger.";
        if (transaction.Status != GetTransactionResult_Status.SUCCESS)
            return $"Payment {transactionHash} failed on the ledger.";
        if (transaction.TransactionEnvelope is not TransactionEnvelope.EnvelopeTypeTx { v1.tx: var tx })
            return $"Transaction {transactionHash} is not a payment this server reads.";
        if (tx.memo is not Memo.MemoText memo || memo.text != purchase.Id)
            return $"Transaction {transactionHash} does not carry this purchase's memo '{purchase.Id}'.";

        long paid = 0;
        foreach (var operation in tx.operations)
        {
            if (AccountIdOf(operation.sourceAccount ?? tx.sourceAccount) != purchase.ClientAccount)
                continue;
            paid += operation.body switch
            {
                Operation.bodyUnion.Payment { paymentOp: var payment }
                    when AccountIdOf(payment.destination) == purchase.Recipient && IsCurrency(payment.asset, purchase.Currency) => payment.amount,
                Operation.bodyUnion.CreateAccount { createAccountOp: var create }
                    when purchase.Currency == 0 && create.destination.InnerValue is PublicKey.PublicKeyTypeEd25519 key
                         && StrKey.EncodeStellarAccountId(key.ed25519) == purchase.Recipient => create.startingBalance,
                _ => 0
            };
        }

        var price = purchase.MicroUnitPrice * StroopsPerMicroUnit;
        if (paid == 0)
            return $"Transaction {transactionHash} pays nothing from {purchase.ClientAccount} to {purchase.Recipient} in the quoted currency.";
        if (paid < price)
            return $"Payment short: {paid / 1e7m} paid of {price / 1e7m}.";
        return null;
    }

    private JsonObject IssueToken(PendingPurchase purchase)
    {
        var grant = new JsonObject
        {
            ["routeId"] = purchase.RouteId,
            ["expirationUnixTimeStamp"] = DateTimeOffset.UtcNow.AddSeconds(purchase.DurationSeconds).ToUnixTimeSeconds(),
            ["clientAccount"] = purchase.ClientAccount
        };
        return Signed(Signed(grant));
    }

    private JsonObject Signed(JsonObject entity) => new()
    {
        ["signableEntity"] = entity,
        ["signature"] = Convert.ToBase64String(_signingKey.Sign(Canonical(entity))),
        ["signingPubkey"] = _signingKey.AccountId
    };

    private bool IsOwnSignature(JsonObject signed)
    {
        if (Text(signed["signingPubkey"]) != _signingKey.AccountId || signed["signableEntity"] is not JsonObject entity)
            return false;
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(Text(signed["signature"]) ?? "");
        }
        catch (FormatException)
        {
            return false;
        }
        var message = Canonical(entity);
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(_signingKey.ed25519, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    /// <summary>The JSON that is signed: members sorted by name, null members left out, no spaces.</summary>
    private static byte[] Canonical(JsonNode node)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            WriteCanonical(writer, node);
        return stream.ToArray();
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                writer.WriteStartObject();
                foreach (var (key, value) in obj.Where(p => p.Value != null).OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(key);
                    WriteCanonical(writer, value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (var item in array)
                    WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            case null:
                writer.WriteNullValue();
                break;
            default:
                node.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Makes sure the funds account exists on the ledger, so an XLM payment of any size can reach it
    /// (through the StandIn's own Friendbot; an account already there is fine).
    /// </summary>
    private async Task FundRecipientAsync(HttpRequest request)
    {
        if (_recipientFunded)
            return;
        try
        {
            using var response = await Http.GetAsync($"{request.Scheme}://{request.Host}/friendbot?addr={FundsRecipient}");
            _recipientFunded = response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.BadRequest;
        }
        catch (HttpRequestException)
        {
        }
    }

    private static MuxedAccount.KeyTypeEd25519 DerivedKey(string name) =>
        MuxedAccount.KeyTypeEd25519.FromSeedBytes(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    private static string? AccountIdOf(MuxedAccount account) =>
        (account as MuxedAccount.KeyTypeEd25519)?.AccountId;

    private static bool IsCurrency(Asset asset, int currency) => (asset, currency) switch
    {
        (Asset.AssetTypeNative, 0) => true,
        (Asset.AssetTypeCreditAlphanum4 credit, 1) => AssetCode(credit) == "USDC",
        (Asset.AssetTypeCreditAlphanum4 credit, 2) => AssetCode(credit) == "EURC",
        _ => false
    };

    private static string AssetCode(Asset.AssetTypeCreditAlphanum4 credit) =>
        Encoding.ASCII.GetString(credit.alphaNum4.assetCode.InnerValue).TrimEnd('\0');

    public static bool IsAccountId(string? accountId)
    {
        try
        {
            return accountId != null && MuxedAccount.FromAccountId(accountId) != null;
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            return false;
        }
    }

    public static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static long? Long(JsonNode? node) => Double(node) is { } number ? (long)number : null;

    private static double? Double(JsonNode? node) => node is not JsonValue value ? null
        : value.TryGetValue<double>(out var number) ? number
        : value.TryGetValue<long>(out var whole) ? whole
        : null;

    public static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IResult Json(JsonNode node) =>
        Results.Text(node.ToJsonString(Relaxed), "application/json");

    public static IResult Problem(string detail, int status = 400, string title = "Purchase refused") =>
        Results.Problem(title: title, detail: detail, statusCode: status);

    private static IResult Html(HttpStatusCode status, string title, string message) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
        $"<body><h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(message)}</p></body></html>",
        "text/html; charset=utf-8", Encoding.UTF8, (int)status);

    private sealed record PendingPurchase(string Id, string RouteId, string ClientAccount, string Recipient,
        int Currency, long MicroUnitPrice, long DurationSeconds);

    private sealed class RpcClientFactory(Uri rpcUrl) : IHttpClientFactory
    {
        private static readonly HttpMessageHandler Handler = new SocketsHttpHandler();

        public HttpClient CreateClient(string name) => new(Handler, disposeHandler: false) { BaseAddress = rpcUrl };
    }
}
