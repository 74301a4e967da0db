// Stands in for the Stellar network (Testnet) behind the RPC server and Friendbot of StellarHost.cs:
// an in-memory ledger of accounts (XLM balance in stroops, sequence number, trustlines with balances
// and limits) and constant-product liquidity pools (XLM/USDC, XLM/EURC, EURC/USDC, fee 30 bps,
// seeded at start), for the USDC and EURC issuers the app names. A transaction is checked as the
// network checks it before taking it (source account, sequence number, Ed25519 signatures of its
// hash for the Test SDF Network passphrase, fee and the balance to pay it); a taken transaction is charged its fee,
// uses up its sequence number and is applied (CreateAccount, Payment, ChangeTrust,
// PathPaymentStrictSend through the pools) in a ledger of its own, all operations or none, and kept
// with its result for getTransaction/getTransactions. An empty ledger closes when none has for 5
// seconds. Entries and results are the protocol's XDR (written with the stubs/Stellar encoders).
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Every public member that reads or changes accounts, pools, ledgers or transactions does so under
/// _gate, as does the one-second timer, so a submission, Friendbot and the reads never interleave.
/// Submit checks a transaction in the network's order and answers a refusal without touching any
/// state. A taken transaction is charged its fee and uses up its sequence number, then accounts and
/// pools are snapshotted and each operation runs. If any operation fails, the snapshot is restored;
/// either way a ledger is closed under the transaction's hash and the record is kept. The
/// operations share Debit, Credit and Swap, which change accounts and pools in place and stamp
/// LastModified with the open ledger.
/// </summary>
public sealed class StellarLedger
{
    public const string Passphrase = "Test SDF Network ; September 2015";

    private const long BaseFee = 100;            // stroops per operation
    private const long BaseReserve = 5_000_000;  // 0.5 XLM for each of the account's 2 base entries and subentries
    private const int PoolFeeBps = 30;
    private const long Stroops = 10_000_000;     // per XLM, USDC or EURC
    private const long FriendbotAmount = 10_000 * Stroops;
    private static readonly TimeSpan LedgerInterval = TimeSpan.FromSeconds(5);

    // The Testnet issuers the app names (StellarWalletService, StellarSwapService).
    private const string UsdcIssuer = "GBBD47IF6LWK7P7MDEVSCWR7DPUWV3NY3DTQEVFL4NAT4AQH3ZLLFLA5";
    private const string EurcIssuer = "GB3Q6QDZYTHWT7E5PVS3W7FUT5GVAFC5KSZFFLPU25GO7VTC3NM2ZTVO";
    private static readonly AssetId Usdc = new("USDC", UsdcIssuer);
    private static readonly AssetId Eurc = new("EURC", EurcIssuer);

    // Result codes (Stellar-transaction.x) this ledger answers with.
    private const int TxSuccess = 0, TxFailed = -1, TxMissingOperation = -4, TxBadSeq = -5, TxBadAuth = -6,
        TxInsufficientBalance = -7, TxNoAccount = -8, TxInsufficientFee = -9, TxNotSupported = -12;
    private const int OpNoAccount = -2;
    private const int CreateAccountType = 0, PaymentType = 1, ChangeTrustType = 6, PathPaymentStrictSendType = 13;
    // Shared by the Payment and PathPaymentStrictSend result codes.
    private const int Malformed = -1, Underfunded = -2, SrcNoTrust = -3, NoDestination = -5, NoTrust = -6,
        LineFull = -8, TooFewOffers = -10, UnderDestMin = -12;
    private const int CreateAccountLowReserve = -3, CreateAccountAlreadyExist = -4;
    private const int ChangeTrustNoIssuer = -2, ChangeTrustInvalidLimit = -3, ChangeTrustLowReserve = -4;

    private readonly object _gate = new();
    private readonly byte[] _networkId = SHA256.HashData(Encoding.UTF8.GetBytes(Passphrase));
    private readonly Dictionary<string, Account> _accounts = new();
    private readonly List<Pool> _pools = new();
    private readonly List<LedgerHeader> _ledgers = new();          // ledger n at index n - 1
    private readonly List<TxRecord> _transactions = new();         // in ledger order
    private readonly Dictionary<string, TxRecord> _transactionsByHash = new();
    private readonly Dictionary<string, AssetId> _assetContracts = new(); // contract id (hex) -> asset
    private readonly Stellar.MuxedAccount.KeyTypeEd25519 _friendbot = Stellar.MuxedAccount.Random();
    private readonly Timer _ledgerTimer;
    private uint _openLedger;

    public StellarLedger()
    {
        // Ledger 1 holds the issuers, Friendbot's account and the pools' liquidity.
        _openLedger = 1;
        AddAccount(UsdcIssuer, 10_000 * Stroops);
        AddAccount(EurcIssuer, 10_000 * Stroops);
        AddAccount(_friendbot.AccountId, 1_000_000_000 * Stroops);
        AddPool(AssetId.Native, Usdc, 1_000_000 * Stroops, 300_000 * Stroops);
        AddPool(AssetId.Native, Eurc, 1_000_000 * Stroops, 270_000 * Stroops);
        AddPool(Eurc, Usdc, 270_000 * Stroops, 300_000 * Stroops);
        foreach (var asset in new[] { Usdc, Eurc })
            _assetContracts[Convert.ToHexStringLower(AssetContractId(asset))] = asset;
        CloseLedger(null);
        _ledgerTimer = new Timer(_ => CloseIdleLedger(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public readonly record struct AssetId(string? Code, string? Issuer)
    {
        public static readonly AssetId Native = new(null, null);

        public bool IsNative => Code == null;
    }

    public sealed class TrustLine
    {
        public long Balance;
        public long Limit;
    }

    public sealed class Account
    {
        public required string Id;
        public long Balance;
        public long SeqNum;
        public Dictionary<AssetId, TrustLine> TrustLines = new();
        public uint LastModified;

        public Account Clone() => new()
        {
            Id = Id,
            Balance = Balance,
            SeqNum = SeqNum,
            TrustLines = TrustLines.ToDictionary(t => t.Key, t => new TrustLine { Balance = t.Value.Balance, Limit = t.Value.Limit }),
            LastModified = LastModified
        };
    }

    public sealed class Pool
    {
        public required byte[] Id;
        public AssetId A;
        public AssetId B;
        public long ReserveA;
        public long ReserveB;
        public long TotalShares;
        public uint LastModified;

        public Pool Clone() => (Pool)MemberwiseClone();
    }

    public sealed record LedgerHeader(uint Sequence, string Hash, long CloseTime);

    public sealed record TxRecord(string Hash, uint Ledger, long CreatedAt, bool Successful, string EnvelopeXdr, string ResultXdr)
    {
        // The RPC's paging token: ledger << 32 | application order (1: one transaction per ledger) << 12.
        public long Toid => ((long)Ledger << 32) | (1L << 12);
    }

    // sendTransaction: the hash, and the result XDR when the transaction is not taken.
    public sealed record Submission(string Hash, string? ErrorResultXdr);

    public LedgerHeader LatestLedger
    {
        get { lock (_gate) return _ledgers[^1]; }
    }

    /// <summary>
    /// Always ledger 1, since no ledger or transaction is ever dropped, unlike the public RPC,
    /// which keeps only a retention window of recent ledgers.
    /// </summary>
    public LedgerHeader OldestLedger
    {
        get { lock (_gate) return _ledgers[0]; }
    }

    // Throws FormatException or NotSupportedException for an envelope it cannot read.
    public Submission Submit(string envelopeXdr)
    {
        var envelope = Stellar.TransactionEnvelopeXdr.DecodeFromBase64(envelopeXdr);
        // Fee-bump and v0 envelopes throw here and reach the client as an RPC error, where the
        // network accepts both.
        if (envelope is not Stellar.TransactionEnvelope.EnvelopeTypeTx v1Envelope)
            throw new NotSupportedException("Only ENVELOPE_TYPE_TX envelopes are taken by this ledger stand-in");
        lock (_gate)
            return Submit(envelopeXdr, v1Envelope.v1);
    }

    private Submission Submit(string envelopeXdr, Stellar.TransactionV1Envelope envelope)
    {
        var tx = envelope.tx;
        var hash = tx.HashFor(Passphrase);
        var hashHex = Convert.ToHexStringLower(hash);
        var fee = BaseFee * Math.Max(tx.operations.Length, 1);

        // Unlike the network, this ledger never checks tx.cond (time and ledger bounds). It takes
        // only four operation kinds, and it asks only for a master-key signature from each
        // distinct source account, with no other signers or thresholds.
        int? refusal = null;
        if (tx.operations.Length == 0)
            refusal = TxMissingOperation;
        else if (tx.operations.Any(op => op.body is not (Stellar.Operation.bodyUnion.CreateAccount or Stellar.Operation.bodyUnion.Payment
                     or Stellar.Operation.bodyUnion.ChangeTrust or Stellar.Operation.bodyUnion.PathPaymentStrictSend)))
            refusal = TxNotSupported;
        else if (tx.fee < fee)
            refusal = TxInsufficientFee;
        else if (!_accounts.TryGetValue(AccountIdOf(tx.sourceAccount), out var checkedSource))
            refusal = TxNoAccount;
        else if (tx.seqNum.InnerValue != checkedSource.SeqNum + 1)
            refusal = TxBadSeq;
        else if (!new[] { tx.sourceAccount }.Concat(tx.operations.Select(op => op.sourceAccount).OfType<Stellar.MuxedAccount>())
                     .Select(AccountIdOf).Distinct().All(signer => IsSignedBy(hash, envelope.signatures, signer)))
            refusal = TxBadAuth;
        else if (Available(checkedSource) < tx.fee)
            refusal = TxInsufficientBalance;
        if (refusal != null)
            return new Submission(hashHex, EncodeResult(fee, refusal.Value, null));

        // Taken: a new ledger. The fee and the sequence number are spent even when an operation fails.
        _openLedger = _ledgers[^1].Sequence + 1;
        var source = _accounts[AccountIdOf(tx.sourceAccount)];
        source.Balance -= fee;
        source.SeqNum = tx.seqNum.InnerValue;
        Touch(source);

        var accountsBefore = _accounts.ToDictionary(a => a.Key, a => a.Value.Clone());
        var poolsBefore = _pools.Select(p => p.Clone()).ToList();
        var results = new List<Action<Stellar.XdrWriter>>();
        var successful = true;
        foreach (var op in tx.operations)
        {
            if (!_accounts.TryGetValue(AccountIdOf(op.sourceAccount ?? tx.sourceAccount), out var opSource))
            {
                results.Add(w => w.WriteInt(OpNoAccount));
                successful = false;
                continue;
            }
            var (applied, result) = op.body switch
            {
                Stellar.Operation.bodyUnion.CreateAccount body => CreateAccount(opSource, body.createAccountOp),
                Stellar.Operation.bodyUnion.Payment body => Payment(opSource, body.paymentOp),
                Stellar.Operation.bodyUnion.ChangeTrust body => ChangeTrust(opSource, body.changeTrustOp),
                Stellar.Operation.bodyUnion.PathPaymentStrictSend body => PathPaymentStrictSend(opSource, body.pathPaymentStrictSendOp),
                _ => throw new NotSupportedException(op.body.GetType().Name)
            };
            results.Add(result);
            successful &= applied;
        }
        if (!successful)
        {
            // All operations or none: back to the state after the fee and sequence number were taken.
            _accounts.Clear();
            foreach (var (id, account) in accountsBefore)
                _accounts[id] = account;
            _pools.Clear();
            _pools.AddRange(poolsBefore);
        }

        var ledger = CloseLedger(hashHex);
        var record = new TxRecord(hashHex, ledger.Sequence, ledger.CloseTime, successful, envelopeXdr,
            EncodeResult(fee, successful ? TxSuccess : TxFailed, results));
        _transactions.Add(record);
        _transactionsByHash[hashHex] = record;
        return new Submission(hashHex, null);
    }

    // Friendbot: a CreateAccount of 10,000 XLM from Friendbot's own account, signed and submitted like
    // any other transaction. Returns the transaction, or why the account was not funded.
    public (TxRecord? Transaction, string? Error) Fund(string accountId)
    {
        Stellar.MuxedAccount.KeyTypeEd25519 destination;
        try
        {
            destination = Stellar.MuxedAccount.FromAccountId(accountId);
        }
        catch (FormatException)
        {
            return (null, $"invalid address: {accountId}");
        }

        lock (_gate)
        {
            if (_accounts.ContainsKey(accountId))
                return (null, "account already funded to starting balance");

            var tx = new Stellar.Transaction
            {
                sourceAccount = _friendbot,
                fee = (uint)BaseFee,
                seqNum = new Stellar.SequenceNumber(_accounts[_friendbot.AccountId].SeqNum).Increment(),
                cond = new Stellar.Preconditions.PrecondNone(),
                memo = new Stellar.Memo.MemoNone(),
                operations =
                [
                    new Stellar.Operation
                    {
                        body = new Stellar.Operation.bodyUnion.CreateAccount
                        {
                            createAccountOp = new Stellar.CreateAccountOp
                            {
                                destination = new Stellar.AccountID(destination.XdrPublicKey),
                                startingBalance = FriendbotAmount
                            }
                        }
                    }
                ],
                ext = new Stellar.Transaction.extUnion.case_0()
            };
            var signature = new Stellar.DecoratedSignature
            {
                hint = _friendbot.ed25519[^4..],
                signature = _friendbot.Sign(tx.HashFor(Passphrase))
            };
            var envelope = new Stellar.TransactionV1Envelope { tx = tx, signatures = [signature] };
            var envelopeXdr = Stellar.TransactionEnvelopeXdr.EncodeToBase64(new Stellar.TransactionEnvelope.EnvelopeTypeTx { v1 = envelope });
            var submission = Submit(envelopeXdr, envelope);
            var record = _transactionsByHash.GetValueOrDefault(submission.Hash);
            return record is { Successful: true } ? (record, null) : (record, "friendbot transaction failed");
        }
    }

    public TxRecord? FindTransaction(string hash)
    {
        lock (_gate)
            return _transactionsByHash.GetValueOrDefault(hash);
    }

    // Transactions from a ledger on, or after a paging token, in ledger order.
    public List<TxRecord> Transactions(uint startLedger, long? afterToid, int limit)
    {
        lock (_gate)
            return _transactions
                .Where(t => afterToid != null ? t.Toid > afterToid : t.Ledger >= startLedger)
                .Take(limit)
                .ToList();
    }

    // getLedgerEntries: the LedgerEntryData XDR of an account or a liquidity pool, null when there is none.
    public (string Xdr, uint LastModified)? LedgerEntry(Stellar.LedgerKey key)
    {
        lock (_gate)
        {
            switch (key)
            {
                case Stellar.LedgerKey.Account accountKey
                    when _accounts.TryGetValue(AccountIdOf(accountKey.account.accountID), out var account):
                    return (ToBase64(w =>
                    {
                        w.WriteInt(0); // ACCOUNT
                        Stellar.AccountID.Encode(w, ToAccountId(account.Id));
                        w.WriteLong(account.Balance);
                        w.WriteLong(account.SeqNum);
                        w.WriteUInt((uint)account.TrustLines.Count); // numSubEntries
                        w.WriteBool(false);                          // inflationDest
                        w.WriteUInt(0);                              // flags
                        w.WriteString("", 32);                       // homeDomain
                        // Thresholds and signers are written as fixed values, master weight 1 and
                        // no signers, as this ledger keeps neither; accounts on the network can
                        // carry others.
                        w.WriteFixedOpaque([1, 0, 0, 0], 4);         // thresholds: master weight 1
                        w.WriteUInt(0);                              // signers
                        w.WriteInt(0);                               // ext
                    }), account.LastModified);
                case Stellar.LedgerKey.LiquidityPool poolKey:
                    var pool = _pools.FirstOrDefault(p => p.Id.AsSpan().SequenceEqual(poolKey.liquidityPool.liquidityPoolID.InnerValue.InnerValue));
                    if (pool == null)
                        return null;
                    return (ToBase64(w =>
                    {
                        w.WriteInt(5); // LIQUIDITY_POOL
                        w.WriteFixedOpaque(pool.Id, 32);
                        w.WriteInt(0); // LIQUIDITY_POOL_CONSTANT_PRODUCT
                        Stellar.LiquidityPoolConstantProductParameters.Encode(w, PoolParameters(pool.A, pool.B));
                        w.WriteLong(pool.ReserveA);
                        w.WriteLong(pool.ReserveB);
                        w.WriteLong(pool.TotalShares);
                        // Fixed at 1 whatever the pool, as no account here holds a pool-share
                        // trustline; on the network this counts the actual holders.
                        w.WriteLong(1); // poolSharesTrustLineCount: the seeding account
                    }), pool.LastModified);
                default:
                    return null;
            }
        }
    }

    // simulateTransaction of an asset contract's balance(address): the holder's balance of that asset,
    // or the error the contract raises (no trustline, no account, another contract or function).
    public (long? Balance, string? Error) SimulateContractCall(Stellar.InvokeContractArgs call)
    {
        if (call.contractAddress is not Stellar.SCAddress.ScAddressTypeContract contract
            || !_assetContracts.TryGetValue(Convert.ToHexStringLower(contract.contractId.InnerValue), out var asset))
            return (null, "HostError: Error(Storage, MissingValue): contract instance is missing");
        if (call.functionName.InnerValue != "balance" || call.args is not [Stellar.SCVal.ScvAddress { address: Stellar.SCAddress.ScAddressTypeAccount holder }])
            return (null, $"HostError: Error(WasmVm, MissingValue): function {call.functionName.InnerValue} with these arguments is not in the asset contract");

        var holderId = AccountIdOf(holder.accountId);
        lock (_gate)
        {
            if (!_accounts.TryGetValue(holderId, out var account))
                return (null, $"HostError: Error(Storage, MissingValue): account entry is missing for {holderId}");
            if (holderId == asset.Issuer)
                return (long.MaxValue, null);
            if (!account.TrustLines.TryGetValue(asset, out var line))
                return (null, $"HostError: Error(Contract, #13): trustline entry is missing for account {holderId}");
            return (line.Balance, null);
        }
    }

    private (bool, Action<Stellar.XdrWriter>) CreateAccount(Account source, Stellar.CreateAccountOp op)
    {
        var destinationId = AccountIdOf(op.destination);
        int code;
        if (op.startingBalance < 0 || destinationId == source.Id)
            code = Malformed;
        else if (_accounts.ContainsKey(destinationId))
            code = CreateAccountAlreadyExist;
        else if (op.startingBalance < 2 * BaseReserve)
            code = CreateAccountLowReserve;
        else if (Available(source) < op.startingBalance)
            code = Underfunded;
        else
        {
            source.Balance -= op.startingBalance;
            Touch(source);
            AddAccount(destinationId, op.startingBalance);
            code = 0;
        }
        return (code == 0, OperationResult(CreateAccountType, code));
    }

    private (bool, Action<Stellar.XdrWriter>) Payment(Account source, Stellar.PaymentOp op)
    {
        var asset = AssetOf(op.asset);
        int code;
        if (asset == null || op.amount <= 0)
            code = Malformed;
        else if (!_accounts.TryGetValue(AccountIdOf(op.destination), out var destination))
            code = NoDestination;
        else if ((code = Debit(source, asset.Value, op.amount)) == 0)
            code = Credit(destination, asset.Value, op.amount);
        return (code == 0, OperationResult(PaymentType, code));
    }

    private (bool, Action<Stellar.XdrWriter>) ChangeTrust(Account source, Stellar.ChangeTrustOp op)
    {
        // A pool-share line gives null here and fails as Malformed, where the network lets an
        // account trust a liquidity pool's shares.
        var asset = op.line switch
        {
            Stellar.ChangeTrustAsset.AssetTypeCreditAlphanum4 line => CreditAssetOf(line.alphaNum4.assetCode.InnerValue, line.alphaNum4.issuer, 4),
            Stellar.ChangeTrustAsset.AssetTypeCreditAlphanum12 line => CreditAssetOf(line.alphaNum12.assetCode.InnerValue, line.alphaNum12.issuer, 12),
            _ => null
        };
        int code = 0;
        // An issuer trusting its own asset gets Malformed here, where the network answers
        // CHANGE_TRUST_SELF_NOT_ALLOWED.
        if (asset == null || op.limit < 0 || asset.Value.Issuer == source.Id)
            code = Malformed;
        else if (source.TrustLines.TryGetValue(asset.Value, out var line))
        {
            if (op.limit < line.Balance)
                code = ChangeTrustInvalidLimit;
            else if (op.limit == 0)
                source.TrustLines.Remove(asset.Value);
            else
                line.Limit = op.limit;
        }
        else if (op.limit == 0)
            code = ChangeTrustInvalidLimit;
        else if (!_accounts.ContainsKey(asset.Value.Issuer!))
            code = ChangeTrustNoIssuer;
        else if (Available(source) < BaseReserve)
            code = ChangeTrustLowReserve;
        else
            source.TrustLines[asset.Value] = new TrustLine { Balance = 0, Limit = op.limit };
        if (code == 0)
            Touch(source);
        return (code == 0, OperationResult(ChangeTrustType, code));
    }

    private (bool, Action<Stellar.XdrWriter>) PathPaymentStrictSend(Account source, Stellar.PathPaymentStrictSendOp op)
    {
        var sendAsset = AssetOf(op.sendAsset);
        var destAsset = AssetOf(op.destAsset);
        var path = op.path.Select(AssetOf).ToList();
        if (sendAsset == null || destAsset == null || path.Contains(null) || op.sendAmount <= 0 || op.destMin <= 0)
            return (false, OperationResult(PathPaymentStrictSendType, Malformed));
        if (!_accounts.TryGetValue(AccountIdOf(op.destination), out var destination))
            return (false, OperationResult(PathPaymentStrictSendType, NoDestination));
        if (!destAsset.Value.IsNative && destination.Id != destAsset.Value.Issuer && !destination.TrustLines.ContainsKey(destAsset.Value))
            return (false, OperationResult(PathPaymentStrictSendType, NoTrust));
        var code = Debit(source, sendAsset.Value, op.sendAmount);
        if (code != 0)
            return (false, OperationResult(PathPaymentStrictSendType, code));

        // Through a pool at each step of sendAsset, path..., destAsset.
        var steps = new[] { sendAsset.Value }.Concat(path.Select(a => a!.Value)).Append(destAsset.Value).ToList();
        var claims = new List<(Pool Pool, AssetId Sold, long AmountSold, AssetId Bought, long AmountBought)>();
        var amount = op.sendAmount;
        for (var i = 0; i + 1 < steps.Count; i++)
        {
            if (steps[i] == steps[i + 1])
                continue;
            // Each hop trades only through the one pool of that pair; the network also crosses
            // order-book offers and takes whichever pays more.
            var pool = _pools.FirstOrDefault(p => (p.A == steps[i] && p.B == steps[i + 1]) || (p.A == steps[i + 1] && p.B == steps[i]));
            var received = pool == null ? 0 : Swap(pool, steps[i], amount);
            if (received <= 0)
                return (false, OperationResult(PathPaymentStrictSendType, TooFewOffers));
            claims.Add((pool!, steps[i + 1], received, steps[i], amount));
            amount = received;
        }
        if (amount < op.destMin)
            return (false, OperationResult(PathPaymentStrictSendType, UnderDestMin));
        code = Credit(destination, destAsset.Value, amount);
        if (code != 0)
            return (false, OperationResult(PathPaymentStrictSendType, code));

        return (true, w =>
        {
            w.WriteInt(0); // opINNER
            w.WriteInt(PathPaymentStrictSendType);
            w.WriteInt(0); // PATH_PAYMENT_STRICT_SEND_SUCCESS
            w.WriteArray(claims.ToArray(), int.MaxValue, (cw, claim) =>
            {
                cw.WriteInt(2); // CLAIM_ATOM_TYPE_LIQUIDITY_POOL
                cw.WriteFixedOpaque(claim.Pool.Id, 32);
                Stellar.Asset.Encode(cw, ToAsset(claim.Sold));
                cw.WriteLong(claim.AmountSold);
                Stellar.Asset.Encode(cw, ToAsset(claim.Bought));
                cw.WriteLong(claim.AmountBought);
            });
            Stellar.AccountID.Encode(w, ToAccountId(destination.Id)); // last: destination, asset, amount
            Stellar.Asset.Encode(w, ToAsset(destAsset.Value));
            w.WriteLong(amount);
        });
    }

    // Takes amount of asset from the account (an issuer pays out of nothing); 0 or the shortfall's code.
    private int Debit(Account account, AssetId asset, long amount)
    {
        if (asset.IsNative)
        {
            if (Available(account) < amount)
                return Underfunded;
            account.Balance -= amount;
        }
        else if (account.Id != asset.Issuer)
        {
            if (!account.TrustLines.TryGetValue(asset, out var line))
                return SrcNoTrust;
            if (line.Balance < amount)
                return Underfunded;
            line.Balance -= amount;
        }
        Touch(account);
        return 0;
    }

    // Gives amount of asset to the account (paid back to its issuer it is gone); 0 or the refusal's code.
    private int Credit(Account account, AssetId asset, long amount)
    {
        if (asset.IsNative)
        {
            if (account.Balance > long.MaxValue - amount)
                return LineFull;
            account.Balance += amount;
        }
        else if (account.Id != asset.Issuer)
        {
            if (!account.TrustLines.TryGetValue(asset, out var line))
                return NoTrust;
            if (line.Balance > line.Limit - amount)
                return LineFull;
            line.Balance += amount;
        }
        Touch(account);
        return 0;
    }

    // Constant product with the fee taken from what goes in: out = reserveOut * in * (1 - fee)
    // / (reserveIn + in * (1 - fee)), rounded down. Returns what comes out (0: the pool cannot).
    private long Swap(Pool pool, AssetId sold, long amountIn)
    {
        var inIsA = pool.A == sold;
        BigInteger reserveIn = inIsA ? pool.ReserveA : pool.ReserveB;
        BigInteger reserveOut = inIsA ? pool.ReserveB : pool.ReserveA;
        var inAfterFee = (BigInteger)amountIn * (10_000 - PoolFeeBps);
        var amountOut = reserveOut * inAfterFee / (reserveIn * 10_000 + inAfterFee);
        if (amountOut <= 0 || amountOut >= reserveOut || reserveIn + amountIn > long.MaxValue)
            return 0;
        if (inIsA)
        {
            pool.ReserveA += amountIn;
            pool.ReserveB -= (long)amountOut;
        }
        else
        {
            pool.ReserveB += amountIn;
            pool.ReserveA -= (long)amountOut;
        }
        pool.LastModified = _openLedger;
        return (long)amountOut;
    }

    // XLM above the reserve the account must keep: (2 + subentries) x 0.5 XLM.
    private static long Available(Account account) => account.Balance - (2 + account.TrustLines.Count) * BaseReserve;

    private bool IsSignedBy(byte[] hash, Stellar.DecoratedSignature[] signatures, string accountId)
    {
        var key = Stellar.MuxedAccount.FromAccountId(accountId);
        return signatures.Any(s => s.hint.AsSpan().SequenceEqual(key.ed25519.AsSpan(28)) && key.Verify(hash, s.signature));
    }

    private void AddAccount(string accountId, long balance) =>
        _accounts[accountId] = new Account
        {
            Id = accountId,
            Balance = balance,
            SeqNum = (long)_openLedger << 32, // a new account's sequence number starts at its ledger << 32
            LastModified = _openLedger
        };

    private void AddPool(AssetId a, AssetId b, long reserveA, long reserveB)
    {
        using var stream = new MemoryStream();
        Stellar.LiquidityPoolParametersXdr.Encode(new Stellar.XdrWriter(stream),
            new Stellar.LiquidityPoolParameters.LiquidityPoolConstantProduct { constantProduct = PoolParameters(a, b) });
        _pools.Add(new Pool
        {
            Id = SHA256.HashData(stream.ToArray()), // the pool id: SHA256 of XDR(LiquidityPoolParameters)
            A = a,
            B = b,
            ReserveA = reserveA,
            ReserveB = reserveB,
            TotalShares = (long)Math.Sqrt((double)reserveA * reserveB),
            LastModified = _openLedger
        });
    }

    private static Stellar.LiquidityPoolConstantProductParameters PoolParameters(AssetId a, AssetId b) =>
        new() { assetA = ToAsset(a), assetB = ToAsset(b), fee = PoolFeeBps };

    // The asset contract's id: SHA256 of HashIDPreimage ENVELOPE_TYPE_CONTRACT_ID { networkID,
    // CONTRACT_ID_PREIMAGE_FROM_ASSET asset }.
    private byte[] AssetContractId(AssetId asset) => SHA256.HashData(Convert.FromBase64String(ToBase64(w =>
    {
        w.WriteInt(8); // ENVELOPE_TYPE_CONTRACT_ID
        w.WriteFixedOpaque(_networkId, 32);
        w.WriteInt(1); // CONTRACT_ID_PREIMAGE_FROM_ASSET
        Stellar.Asset.Encode(w, ToAsset(asset));
    })));

    private LedgerHeader CloseLedger(string? transactionHash)
    {
        var sequence = (uint)_ledgers.Count + 1;
        var closeTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var previous = _ledgers.Count > 0 ? _ledgers[^1].Hash : "";
        // The ledger hash is SHA-256 of this text, not of an XDR ledger header as on the network.
        var header = new LedgerHeader(sequence,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{previous}|{sequence}|{closeTime}|{transactionHash}"))),
            closeTime);
        _ledgers.Add(header);
        _openLedger = sequence + 1;
        return header;
    }

    // Every second: a ledger closes when none has for 5 seconds.
    private void CloseIdleLedger()
    {
        lock (_gate)
        {
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - _ledgers[^1].CloseTime >= LedgerInterval.TotalSeconds)
                CloseLedger(null);
        }
    }

    private void Touch(Account account) => account.LastModified = _openLedger;

    // TransactionResult { feeCharged; result (with the operation results for txSUCCESS/txFAILED); ext }.
    private static string EncodeResult(long feeCharged, int code, List<Action<Stellar.XdrWriter>>? operationResults) => ToBase64(w =>
    {
        w.WriteLong(feeCharged);
        w.WriteInt(code);
        if (code is TxSuccess or TxFailed)
            w.WriteArray(operationResults!.ToArray(), int.MaxValue, (ow, write) => write(ow));
        w.WriteInt(0); // ext
    });

    // opINNER of an operation whose result arms are all void: its type and result code.
    private static Action<Stellar.XdrWriter> OperationResult(int type, int code) => w =>
    {
        w.WriteInt(0); // opINNER
        w.WriteInt(type);
        w.WriteInt(code);
    };

    internal static string ToBase64(Action<Stellar.XdrWriter> write)
    {
        using var stream = new MemoryStream();
        write(new Stellar.XdrWriter(stream));
        return Convert.ToBase64String(stream.ToArray());
    }

    private static string AccountIdOf(Stellar.MuxedAccount account) => ((Stellar.MuxedAccount.KeyTypeEd25519)account).AccountId;

    private static string AccountIdOf(Stellar.AccountID account) =>
        Stellar.Utilities.StrKey.EncodeStellarAccountId(((Stellar.PublicKey.PublicKeyTypeEd25519)account.InnerValue).ed25519);

    private static Stellar.AccountID ToAccountId(string accountId) => new(Stellar.MuxedAccount.FromAccountId(accountId).XdrPublicKey);

    private static AssetId? AssetOf(Stellar.Asset asset) => asset switch
    {
        Stellar.Asset.AssetTypeNative => AssetId.Native,
        Stellar.Asset.AssetTypeCreditAlphanum4 credit => CreditAssetOf(credit.alphaNum4.assetCode.InnerValue, credit.alphaNum4.issuer, 4),
        Stellar.Asset.AssetTypeCreditAlphanum12 credit => CreditAssetOf(credit.alphaNum12.assetCode.InnerValue, credit.alphaNum12.issuer, 12),
        _ => null
    };

    // A credit asset's code: ASCII letters and digits padded with zero bytes (5 to 12 of them for alphanum12).
    private static AssetId? CreditAssetOf(byte[] code, Stellar.AccountID issuer, int width)
    {
        var text = Encoding.ASCII.GetString(code).TrimEnd('\0');
        if (text.Length == 0 || (width == 12 && text.Length < 5) || !text.All(char.IsAsciiLetterOrDigit))
            return null;
        return new AssetId(text, AccountIdOf(issuer));
    }

    private static Stellar.Asset ToAsset(AssetId asset)
    {
        if (asset.IsNative)
            return new Stellar.Asset.AssetTypeNative();
        var issuer = ToAccountId(asset.Issuer!);
        if (asset.Code!.Length <= 4)
        {
            var code = new Stellar.AssetCode4();
            Encoding.ASCII.GetBytes(asset.Code).CopyTo(code.InnerValue, 0);
            return new Stellar.Asset.AssetTypeCreditAlphanum4 { alphaNum4 = new Stellar.AlphaNum4 { assetCode = code, issuer = issuer } };
        }
        var code12 = new Stellar.AssetCode12();
        Encoding.ASCII.GetBytes(asset.Code).CopyTo(code12.InnerValue, 0);
        return new Stellar.Asset.AssetTypeCreditAlphanum12 { alphaNum12 = new Stellar.AlphaNum12 { assetCode = code12, issuer = issuer } };
    }
}
