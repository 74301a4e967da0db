/*
 * Fakes the Stellar RPC server behind a real StellarWalletService. RpcHandler turns each JSON-RPC
 * POST into a call to Answer, which builds its reply from the public dictionaries and lists that a
 * test fills in before driving the service. Ledger accounts come back as hand-encoded AccountEntry
 * XDR, and balance() simulations come back as an i128 taken from TokenBalances. Submitted
 * envelopes are kept in SentEnvelopes for assertions. Account storage is a DispatchProxy over
 * ISecureStorage backed by a dictionary, so stored accounts last only as long as the host.
 */
using System.Buffers.Binary;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using CaldaDex.Models.Account;
using CaldaDex.Models.App;
using CaldaDex.Services.BrileVo;
using CaldaDex.Services.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using CaldaDex.Tests.Services.Library;

namespace CaldaDex.Tests.Services.Wallet;

/// <summary>
/// A StellarWalletService as the app builds it, with its RPC client answered in memory (no
/// network): ledger accounts with XLM balance and sequence, USDC/EURC balances for the asset
/// contracts' balance() simulation, and sendTransaction recorded. Accounts the wallet stores go
/// to an in-memory ISecureStorage.
/// </summary>
internal sealed class WalletTestHost
{
    /// <summary>
    /// Keyed by account ID; an account absent here makes getLedgerEntries answer with an empty
    /// entries array.
    /// </summary>
    public Dictionary<string, (long Stroops, long Sequence)> LedgerAccounts { get; } = new();
    /// <summary>
    /// Keyed by account ID only, not by contract: the simulation looks only at the transaction
    /// source, so USDC and EURC queries for one account both report this same balance. An account
    /// missing here gets the missing-trustline error.
    /// </summary>
    public Dictionary<string, long> TokenBalances { get; } = new();
    /// <summary>
    /// Base64 envelopes, in the order sendTransaction received them.
    /// </summary>
    public List<string> SentEnvelopes { get; } = new();
    /// <summary>The ledger of each transaction getTransactions pages through, in order.</summary>
    public List<long> TransactionLedgers { get; } = new();
    public long LatestLedger { get; set; }
    /// <summary>The status getTransaction answers for every hash.</summary>
    public string GetTransactionStatus { get; set; } = "SUCCESS";
    public ISecureStorage Storage { get; } = DispatchProxy.Create<ISecureStorage, InMemorySecureStorage>();
    /// <summary>
    /// The testnet RPC URL uses the reserved .invalid domain, and every client from
    /// HttpClientFactory goes through RpcHandler, so no request leaves the process.
    /// </summary>
    public InMemoryAppSettingsService Settings { get; } = new() { Settings = { CurrentNetworkType = NetworkType.Testnet, StellarRpcServerTestnet = "http://stellar-rpc.invalid/" } };
    public IHttpClientFactory HttpClientFactory { get; }
    public StellarWalletService Service { get; }

    public WalletTestHost()
    {
        HttpClientFactory = new Factory(new RpcHandler(this));
        Service = new StellarWalletService(Storage, HttpClientFactory, null!,
            Settings, NullLogger<StellarWalletService>.Instance);
    }

    /// <summary>
    /// Base64 LedgerKey of an account; it is compared as a string with the key the service sends,
    /// so both sides must encode it the same way.
    /// </summary>
    private static string AccountKey(string accountId) => Stellar.LedgerKeyXdr.EncodeToBase64(new Stellar.LedgerKey.Account
    {
        account = new Stellar.LedgerKey.accountStruct { accountID = new Stellar.AccountID(Stellar.MuxedAccount.FromAccountId(accountId).XdrPublicKey) }
    });

    // LedgerEntryData ACCOUNT: AccountEntry { accountID, balance, seqNum, numSubEntries, inflationDest*, flags,
    // homeDomain, thresholds, signers<>, ext }.
    private static string AccountEntryXdr(string accountId, long stroops, long sequence)
    {
        var bytes = new List<byte>();
        void Int(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); bytes.AddRange(b); }
        void Long(long v) { var b = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, v); bytes.AddRange(b); }
        // The leading ints are the LedgerEntryData arm and then the public key type, followed by
        // the 32 raw key bytes.
        Int(0); Int(0); bytes.AddRange(Stellar.MuxedAccount.FromAccountId(accountId).ed25519);
        // After balance and sequence come numSubEntries, an absent inflationDest, flags and an
        // empty homeDomain (each a zero int), then the four threshold bytes, an empty signers
        // array and ext.
        Long(stroops); Long(sequence); Int(0); Int(0); Int(0); Int(0); bytes.AddRange(new byte[] { 1, 0, 0, 0 }); Int(0); Int(0);
        return Convert.ToBase64String(bytes.ToArray());
    }

    // SCVal SCV_I128 { hi, lo }.
    private static string I128Xdr(long value)
    {
        // A 4-byte tag, then 8 bytes of hi left at zero, then 8 bytes of lo from offset 12 (4 +
        // 8); for example, 5 becomes hi = 0, lo = 5.
        var b = new byte[20];
        BinaryPrimitives.WriteInt32BigEndian(b, 10);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(12), value);
        return Convert.ToBase64String(b);
    }

    private JsonNode? Answer(string method, JsonNode? parameters)
    {
        switch (method)
        {
            case "getLedgerEntries":
                // Only the first requested key is read, and every stored account's key is
                // re-encoded to find a match.
                var key = parameters!["keys"]![0]!.GetValue<string>();
                var entries = new JsonArray();
                foreach (var (id, account) in LedgerAccounts)
                    if (AccountKey(id) == key)
                        entries.Add(new JsonObject { ["xdr"] = AccountEntryXdr(id, account.Stroops, account.Sequence) });
                return new JsonObject { ["entries"] = entries };
            case "simulateTransaction":
                // The balance() call is simulated with the queried account as transaction source.
                var envelope = new Stellar.RPC.Transactions { EnvelopeXdr = parameters!["transaction"]!.GetValue<string>() }.TransactionEnvelope;
                // The casts expect a v1 transaction envelope with a plain ed25519 source; anything
                // else throws InvalidCastException out of the handler.
                var source = ((Stellar.MuxedAccount.KeyTypeEd25519)((Stellar.TransactionEnvelope.EnvelopeTypeTx)envelope!).v1.tx.sourceAccount).AccountId;
                return TokenBalances.TryGetValue(source, out var balance)
                    ? new JsonObject { ["results"] = new JsonArray(new JsonObject { ["xdr"] = I128Xdr(balance) }) }
                    : new JsonObject { ["error"] = "trustline entry is missing for account" };
            case "sendTransaction":
                SentEnvelopes.Add(parameters!["transaction"]!.GetValue<string>());
                // Every send returns the same hash, so tests tell submissions apart through
                // SentEnvelopes, not by hash.
                return new JsonObject { ["status"] = "PENDING", ["hash"] = Convert.ToHexString(new byte[32]).ToLowerInvariant() };
            case "getLatestLedger":
                return new JsonObject { ["sequence"] = LatestLedger };
            case "getTransactions":
                var start = parameters!["startLedger"]!.GetValue<long>();
                // Takes the ledgers at or after startLedger, in list order, cut to the page limit;
                // for example, [5, 10, 15] with start 8 and limit 1 gives [10]. No cursor is
                // returned.
                var page = TransactionLedgers.Where(l => l >= start).Take(parameters["pagination"]!["limit"]!.GetValue<int>());
                return new JsonObject { ["transactions"] = new JsonArray(page.Select(l => (JsonNode)new JsonObject { ["ledger"] = l }).ToArray()) };
            case "getTransaction":
                // The status comes from GetTransactionStatus and the ledger is fixed at 1000,
                // whatever hash is asked for.
                return new JsonObject { ["status"] = GetTransactionStatus, ["ledger"] = 1000 };
            default:
                // An unhandled method throws out of SendAsync instead of answering with a JSON-RPC
                // error.
                throw new NotSupportedException(method);
        }
    }

    private sealed class RpcHandler(WalletTestHost host) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var call = JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!;
            // The request id is deep-cloned because a JsonNode can belong to only one parent;
            // every reply is HTTP 200.
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = call["id"]!.DeepClone(), ["result"] = host.Answer(call["method"]!.GetValue<string>(), call["params"]) };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply.ToJsonString(), Encoding.UTF8, "application/json") };
        }
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        /// <summary>
        /// The name is ignored, and the handler is not disposed with the client, so every client
        /// the service creates and disposes reuses the one RpcHandler.
        /// </summary>
        public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
    }

    /// <summary>
    /// The account members of ISecureStorage the wallet service calls, kept in a dictionary.
    /// </summary>
    public class InMemorySecureStorage : DispatchProxy
    {
        /// <summary>
        /// Keyed by public key, with the secret kept beside the account info.
        /// </summary>
        private readonly Dictionary<string, (AccountInfo Info, string? Secret)> _accounts = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // One lock covers every member, so concurrent calls see the dictionary in a consistent
            // state.
            lock (_accounts)
            {
                switch (method!.Name)
                {
                    case nameof(ISecureStorage.CreateAccountAsync):
                        var info = (AccountInfo)args![0]!;
                        // A second create for the same public key replaces both the account and
                        // its secret.
                        _accounts[info.PublicKey] = (info, (string?)args[1]);
                        return Task.FromResult(true);
                    case nameof(ISecureStorage.UpdateAccountAsync):
                        var updated = (AccountInfo)args![0]!;
                        // Keeps the stored secret; for a key never created, the default tuple
                        // gives a null secret, so the account is added without one.
                        _accounts[updated.PublicKey] = (updated, _accounts.GetValueOrDefault(updated.PublicKey).Secret);
                        return Task.FromResult(true);
                    case nameof(ISecureStorage.RetrieveAccountAsync):
                        // A missing key completes with null rather than throwing.
                        return Task.FromResult(_accounts.TryGetValue((string)args![0]!, out var found) ? found.Info : null);
                    case nameof(ISecureStorage.RetrieveAccountSecretAsync):
                        return Task.FromResult(_accounts.TryGetValue((string)args![0]!, out var withSecret) ? withSecret.Secret : null);
                    case nameof(ISecureStorage.ListAccountsAsync):
                        return Task.FromResult(_accounts.Values.Select(a => a.Info).ToList());
                    case nameof(ISecureStorage.ListAccountsByNetworkAsync):
                        var network = (NetworkType)args![0]!;
                        return Task.FromResult(_accounts.Values.Select(a => a.Info).Where(a => a.NetworkType == network).ToList());
                    default:
                        // Any other ISecureStorage member throws, which shows up when the service
                        // uses storage beyond these members.
                        throw new NotSupportedException(method.Name);
                }
            }
        }
    }
}
