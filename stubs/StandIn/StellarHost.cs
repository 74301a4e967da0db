// Stands in for the Stellar network's RPC server and Friendbot (Testnet).
// RPC: JSON-RPC 2.0 over POST at /stellar/rpc (CALDADEX_STELLAR_RPC_URL points there; the app's client
// posts to exactly that URL), with the methods the app's client calls: getLatestLedger,
// getLedgerEntries, simulateTransaction (the asset contracts' balance), sendTransaction,
// getTransaction, getTransactions; parameters and results named as the public Stellar RPC API names
// them (camelCase, XDR as base64), errors as JSON-RPC error objects.
// Friendbot: GET /friendbot?addr=G... (CALDADEX_FRIENDBOT_URL is {this program}/friendbot/; the app
// appends ?addr=), creating the account with 10,000 XLM and answering like Horizon's transaction
// record (hash, ledger, successful, envelope_xdr, result_xdr), or 400 with a problem document.
// Both work on the in-memory ledger of StellarLedger.cs.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// A POST carries one JSON-RPC call: the body is parsed, the method name picks a handler, and that
/// handler reads its params and the shared StellarLedger. The handler's object goes back as result,
/// while RpcException and undecodable XDR become JSON-RPC error objects that carry the request id.
/// Friendbot funds accounts through the same ledger, so its accounts and transactions also appear
/// in the RPC methods.
/// </summary>
public static class StellarHost
{
    /// <summary>
    /// Sent unchanged on every getLatestLedger, unlike the public RPC, whose protocolVersion
    /// follows the network's current protocol.
    /// </summary>
    private const int ProtocolVersion = 23;
    private const int MaxTransactionsLimit = 200;
    private const int DefaultTransactionsLimit = 10;
    private const int MaxLedgerKeys = 200;

    private static readonly StellarLedger Ledger = new();

    // Base64 as it is ('+' and '/' not escaped).
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Map(WebApplication app)
    {
        app.MapPost("/stellar/rpc", async (HttpRequest request) =>
        {
            JsonNode? body;
            try
            {
                body = await JsonNode.ParseAsync(request.Body);
            }
            catch (JsonException)
            {
                return RpcError(null, -32700, "parse error");
            }
            if (body is not JsonObject call || call["method"] is not JsonValue methodValue
                || !methodValue.TryGetValue<string>(out var method))
                return RpcError(body is JsonObject o ? o["id"] : null, -32600, "invalid request");

            var id = call["id"];
            var parameters = call["params"] as JsonObject ?? new JsonObject();
            try
            {
                var result = method switch
                {
                    "getLatestLedger" => GetLatestLedger(),
                    "getLedgerEntries" => GetLedgerEntries(parameters),
                    "simulateTransaction" => SimulateTransaction(parameters),
                    "sendTransaction" => SendTransaction(parameters),
                    "getTransaction" => GetTransaction(parameters),
                    "getTransactions" => GetTransactions(parameters),
                    _ => throw new RpcException(-32601, "method not found")
                };
                return Json(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result });
            }
            catch (RpcException e)
            {
                return RpcError(id, e.Code, e.Message);
            }
            catch (Exception e) when (e is FormatException or NotSupportedException or InvalidCastException)
            {
                // XDR that does not decode, or arms this stand-in does not carry.
                return RpcError(id, -32602, $"invalid parameters: {e.Message}");
            }
        });

        app.MapGet("/friendbot", (string? addr) =>
        {
            if (string.IsNullOrEmpty(addr))
                return Problem("addr is required");
            var (transaction, error) = Ledger.Fund(addr);
            if (error != null)
                return Problem(error);
            return Json(new JsonObject
            {
                ["hash"] = transaction!.Hash,
                ["ledger"] = transaction.Ledger,
                ["successful"] = true,
                ["created_at"] = DateTimeOffset.FromUnixTimeSeconds(transaction.CreatedAt).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                ["envelope_xdr"] = transaction.EnvelopeXdr,
                ["result_xdr"] = transaction.ResultXdr
            });
        });
    }

    private static JsonObject GetLatestLedger()
    {
        var latest = Ledger.LatestLedger;
        return new JsonObject
        {
            ["id"] = latest.Hash,
            ["protocolVersion"] = ProtocolVersion,
            ["sequence"] = latest.Sequence
        };
    }

    private static JsonObject GetLedgerEntries(JsonObject parameters)
    {
        if (parameters["keys"] is not JsonArray keys || keys.Count == 0)
            throw new RpcException(-32602, "keys is required");
        if (keys.Count > MaxLedgerKeys)
            throw new RpcException(-32602, $"key count ({keys.Count}) exceeds maximum supported ({MaxLedgerKeys})");

        var entries = new JsonArray();
        foreach (var keyNode in keys)
        {
            var key = keyNode?.GetValue<string>() ?? throw new RpcException(-32602, "a key is null");
            Stellar.LedgerKey ledgerKey;
            try
            {
                ledgerKey = Stellar.LedgerKey.Decode(Stellar.XdrReader.FromBase64(key));
            }
            catch (NotSupportedException)
            {
                continue; // entry kinds this ledger does not keep: not found
            }
            // Only account and liquidity-pool keys can return an entry here, whereas the public
            // RPC also returns trustlines, contract data and other entry kinds.
            if (Ledger.LedgerEntry(ledgerKey) is not { } entry)
                continue;
            entries.Add(new JsonObject
            {
                ["key"] = key,
                ["xdr"] = entry.Xdr,
                ["lastModifiedLedgerSeq"] = entry.LastModified
            });
        }
        return new JsonObject { ["entries"] = entries, ["latestLedger"] = Ledger.LatestLedger.Sequence };
    }

    private static JsonObject SimulateTransaction(JsonObject parameters)
    {
        var envelope = Stellar.TransactionEnvelopeXdr.DecodeFromBase64(RequiredString(parameters, "transaction"));
        var result = new JsonObject { ["latestLedger"] = Ledger.LatestLedger.Sequence };
        // Only one asset-contract call is simulated, answering balance(address). The public RPC
        // simulates any host function and also returns transactionData, minResourceFee and events.
        if (envelope is not Stellar.TransactionEnvelope.EnvelopeTypeTx
            {
                v1.tx.operations: [{ body: Stellar.Operation.bodyUnion.InvokeHostFunction
                {
                    invokeHostFunctionOp.hostFunction: Stellar.HostFunction.HostFunctionTypeInvokeContract invoke
                } }]
            })
        {
            result["error"] = "To perform a SimulateTransaction, the transaction must contain exactly one operation of type InvokeHostFunction (a contract call here)";
            return result;
        }

        var (balance, error) = Ledger.SimulateContractCall(invoke.invokeContract);
        if (error != null)
        {
            result["error"] = error;
            return result;
        }
        var value = new Stellar.SCVal.ScvI128 { i128 = new Stellar.Int128Parts { lo = (ulong)balance!.Value } };
        result["results"] = new JsonArray(new JsonObject
        {
            ["auth"] = new JsonArray(),
            ["xdr"] = StellarLedger.ToBase64(w => Stellar.SCVal.Encode(w, value))
        });
        return result;
    }

    private static JsonObject SendTransaction(JsonObject parameters)
    {
        var submission = Ledger.Submit(RequiredString(parameters, "transaction"));
        var latest = Ledger.LatestLedger;
        // A taken transaction has already been applied when this answers, so a getTransaction
        // right after finds it. The public RPC answers PENDING before inclusion and can also
        // answer DUPLICATE or TRY_AGAIN_LATER, which never come from here.
        var result = new JsonObject
        {
            ["status"] = submission.ErrorResultXdr == null ? "PENDING" : "ERROR",
            ["hash"] = submission.Hash,
            ["latestLedger"] = latest.Sequence,
            ["latestLedgerCloseTime"] = latest.CloseTime.ToString()
        };
        if (submission.ErrorResultXdr != null)
            result["errorResultXdr"] = submission.ErrorResultXdr;
        return result;
    }

    private static JsonObject GetTransaction(JsonObject parameters)
    {
        var hash = RequiredString(parameters, "hash");
        if (hash.Length != 64 || !hash.All(char.IsAsciiHexDigit))
            throw new RpcException(-32602, $"unexpected hash length ({hash.Length})");

        var transaction = Ledger.FindTransaction(hash.ToLowerInvariant());
        var latest = Ledger.LatestLedger;
        var oldest = Ledger.OldestLedger;
        var result = new JsonObject
        {
            ["status"] = transaction == null ? "NOT_FOUND" : transaction.Successful ? "SUCCESS" : "FAILED",
            ["latestLedger"] = latest.Sequence,
            ["latestLedgerCloseTime"] = latest.CloseTime.ToString(),
            ["oldestLedger"] = oldest.Sequence,
            ["oldestLedgerCloseTime"] = oldest.CloseTime.ToString()
        };
        if (transaction != null)
        {
            result["txHash"] = transaction.Hash;
            // Always 1 and never a fee bump, because each ledger here holds a single v1
            // transaction; on the network a ledger holds many transactions and fee-bump envelopes
            // are accepted.
            result["applicationOrder"] = 1;
            result["feeBump"] = false;
            result["envelopeXdr"] = transaction.EnvelopeXdr;
            result["resultXdr"] = transaction.ResultXdr;
            result["ledger"] = transaction.Ledger;
            result["createdAt"] = transaction.CreatedAt.ToString();
        }
        return result;
    }

    private static JsonObject GetTransactions(JsonObject parameters)
    {
        var latest = Ledger.LatestLedger;
        var oldest = Ledger.OldestLedger;
        var startLedger = OptionalNumber(parameters, "startLedger");
        var pagination = parameters["pagination"] as JsonObject;
        var cursorText = pagination?["cursor"]?.GetValue<string>();
        var limit = (int)(OptionalNumber(pagination, "limit") ?? 0);
        if (limit == 0)
            limit = DefaultTransactionsLimit;
        if (limit < 0 || limit > MaxTransactionsLimit)
            throw new RpcException(-32602, $"limit must not exceed {MaxTransactionsLimit}");

        long? cursor = null;
        if (!string.IsNullOrEmpty(cursorText))
        {
            if (startLedger is > 0)
                throw new RpcException(-32602, "startLedger and cursor cannot both be set");
            if (!long.TryParse(cursorText, out var parsed))
                throw new RpcException(-32602, $"invalid cursor: {cursorText}");
            cursor = parsed;
        }
        else if (startLedger == null || startLedger < oldest.Sequence || startLedger > latest.Sequence)
            throw new RpcException(-32602,
                $"start ledger must be between the oldest ledger: {oldest.Sequence} and the latest ledger: {latest.Sequence} for this rpc instance");

        var transactions = Ledger.Transactions((uint)(startLedger ?? 0), cursor, limit);
        var list = new JsonArray();
        foreach (var transaction in transactions)
        {
            list.Add(new JsonObject
            {
                ["status"] = transaction.Successful ? "SUCCESS" : "FAILED",
                ["txHash"] = transaction.Hash,
                ["applicationOrder"] = 1,
                ["feeBump"] = false,
                ["envelopeXdr"] = transaction.EnvelopeXdr,
                ["resultXdr"] = transaction.ResultXdr,
                ["ledger"] = transaction.Ledger,
                ["createdAt"] = transaction.CreatedAt
            });
        }
        // Past the last one returned, or past the latest ledger when none came back.
        var nextCursor = transactions.Count > 0 ? transactions[^1].Toid : (((long)latest.Sequence + 1) << 32) - 1;
        return new JsonObject
        {
            ["transactions"] = list,
            ["latestLedger"] = latest.Sequence,
            ["latestLedgerCloseTimestamp"] = latest.CloseTime,
            ["oldestLedger"] = oldest.Sequence,
            ["oldestLedgerCloseTimestamp"] = oldest.CloseTime,
            ["cursor"] = nextCursor.ToString()
        };
    }

    private static string RequiredString(JsonObject parameters, string name) =>
        parameters[name] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0
            ? text
            : throw new RpcException(-32602, $"{name} is required");

    private static long? OptionalNumber(JsonObject? parameters, string name) =>
        parameters?[name] switch
        {
            null => null,
            JsonValue value when value.TryGetValue<long>(out var number) => number,
            _ => throw new RpcException(-32602, $"{name} must be a number")
        };

    private static IResult RpcError(JsonNode? id, int code, string message) =>
        Json(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
        });

    private static IResult Problem(string reason) =>
        Results.Text(new JsonObject
        {
            ["type"] = "https://stellar.org/horizon-errors/bad_request",
            ["title"] = "Bad Request",
            ["status"] = 400,
            ["detail"] = "The request you sent was invalid in some way.",
            ["extras"] = new JsonObject { ["reason"] = reason }
        }.ToJsonString(JsonOptions), "application/problem+json", statusCode: 400);

    private static IResult Json(JsonObject body) => Results.Text(body.ToJsonString(JsonOptions), "application/json");

    private sealed class RpcException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }
}
