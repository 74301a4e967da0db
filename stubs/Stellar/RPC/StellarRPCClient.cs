// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// Client for the Stellar RPC JSON-RPC 2.0 API (POST to the HttpClient's BaseAddress; parameters
// and results in camelCase, XDR as base64 strings).
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Stellar.RPC;

public class StellarRPCClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private int _nextId;

    // The factory's client carries the RPC URL as its BaseAddress.
    public StellarRPCClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public Task<GetLatestLedgerResult> GetLatestLedgerAsync() =>
        CallAsync<GetLatestLedgerResult>("getLatestLedger", null);

    public Task<GetTransactionsResult> GetTransactionsAsync(GetTransactionsParams parameters) =>
        CallAsync<GetTransactionsResult>("getTransactions", parameters);

    public Task<GetTransactionResult> GetTransactionAsync(GetTransactionParams parameters) =>
        CallAsync<GetTransactionResult>("getTransaction", parameters);

    public Task<GetLedgerEntriesResult> GetLedgerEntriesAsync(GetLedgerEntriesParams parameters) =>
        CallAsync<GetLedgerEntriesResult>("getLedgerEntries", parameters);

    public Task<SimulateTransactionResult> SimulateTransactionAsync(SimulateTransactionParams parameters) =>
        CallAsync<SimulateTransactionResult>("simulateTransaction", parameters);

    public Task<SendTransactionResult> SendTransactionAsync(SendTransactionParams parameters) =>
        CallAsync<SendTransactionResult>("sendTransaction", parameters);

    private async Task<T> CallAsync<T>(string method, object? parameters)
    {
        var httpClient = _httpClientFactory.CreateClient(nameof(StellarRPCClient));
        var request = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = Interlocked.Increment(ref _nextId),
            ["method"] = method
        };
        if (parameters != null)
            request["params"] = JsonSerializer.SerializeToNode(parameters, parameters.GetType(), JsonOptions);

        using var response = await httpClient.PostAsJsonAsync((Uri?)null, request, JsonOptions);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(JsonOptions)
            ?? throw new InvalidOperationException($"Stellar RPC {method}: empty response");

        if (body["error"] is JsonObject error)
            throw new InvalidOperationException($"Stellar RPC {method} failed ({error["code"]}): {error["message"]}");

        return body["result"].Deserialize<T>(JsonOptions)
            ?? throw new InvalidOperationException($"Stellar RPC {method}: no result");
    }
}

public class GetLatestLedgerResult
{
    public long Sequence { get; set; }
}

public class GetTransactionsParams
{
    public long StartLedger { get; set; }
    public Pagination? Pagination { get; set; }
}

/// <summary>
/// Only a limit can be sent. The RPC API's getTransactions pagination also takes a cursor, which
/// this stub has no field for.
/// </summary>
public class Pagination
{
    public int? Limit { get; set; }
}

/// <summary>
/// Only the transactions list is read. The RPC response also carries the latest ledger and a paging
/// cursor, which this stub drops.
/// </summary>
public class GetTransactionsResult
{
    public List<Transactions>? Transactions { get; set; }
}

// One transaction of a getTransactions page.
public class Transactions
{
    public string? Status { get; set; }
    public long Ledger { get; set; }
    public long CreatedAt { get; set; }
    public string? TxHash { get; set; }
    public string? EnvelopeXdr { get; set; }

    [JsonIgnore]
    public TransactionEnvelope? TransactionEnvelope =>
        EnvelopeXdr == null ? null : field ??= TransactionEnvelopeXdr.DecodeFromBase64(EnvelopeXdr);
}

public class GetTransactionParams
{
    public string Hash { get; set; } = "";
}

public enum GetTransactionResult_Status
{
    SUCCESS,
    NOT_FOUND,
    FAILED
}

public class GetTransactionResult
{
    public GetTransactionResult_Status Status { get; set; }
    public long Ledger { get; set; }
    public string? ResultXdr { get; set; }

    [JsonInclude]
    internal string? EnvelopeXdr { get; set; }

    [JsonIgnore]
    public Stellar.TransactionResult? TransactionResult =>
        ResultXdr == null ? null : field ??= TransactionResultXdr.DecodeFromBase64(ResultXdr);

    [JsonIgnore]
    public Stellar.TransactionEnvelope? TransactionEnvelope =>
        EnvelopeXdr == null ? null : field ??= TransactionEnvelopeXdr.DecodeFromBase64(EnvelopeXdr);
}

public class GetLedgerEntriesParams
{
    public List<string> Keys { get; set; } = new();
}

public class GetLedgerEntriesResult
{
    public List<LedgerEntryResult>? Entries { get; set; }
}

// One found entry: `xdr` is its LedgerEntryData.
public class LedgerEntryResult
{
    [JsonInclude]
    internal string? Xdr { get; set; }

    [JsonIgnore]
    public LedgerEntry.dataUnion? LedgerEntryData =>
        Xdr == null ? null : field ??= LedgerEntry.dataUnion.Decode(XdrReader.FromBase64(Xdr));
}

public class SimulateTransactionParams
{
    public string Transaction { get; set; } = "";
}

public class SimulateTransactionResult
{
    // Present only when the simulation succeeded.
    public List<SimulateHostFunctionResult>? Results { get; set; }
}

// The host function's return value: `xdr` is an SCVal.
public class SimulateHostFunctionResult
{
    [JsonInclude]
    internal string? Xdr { get; set; }

    [JsonIgnore]
    public SCVal? Result => Xdr == null ? null : field ??= SCVal.Decode(XdrReader.FromBase64(Xdr));
}

public class SendTransactionParams
{
    public string Transaction { get; set; } = "";
}

public enum SendTransactionResult_Status
{
    PENDING,
    DUPLICATE,
    TRY_AGAIN_LATER,
    ERROR
}

public class SendTransactionResult
{
    public SendTransactionResult_Status Status { get; set; }
    public string Hash { get; set; } = "";

    // Base64 TransactionResult, present when Status is ERROR.
    public string? ErrorResultXdr { get; set; }

    [JsonIgnore]
    public Stellar.TransactionResult? ErrorResult =>
        ErrorResultXdr == null ? null : field ??= TransactionResultXdr.DecodeFromBase64(ErrorResultXdr);
}
