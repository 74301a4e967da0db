// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// Transactions, envelopes, operations and assets, in the protocol's XDR, and the transaction hash
// that signatures cover.
using System.Security.Cryptography;
using System.Text;

namespace Stellar;

// XDR: struct Transaction { MuxedAccount sourceAccount; uint32 fee; SequenceNumber seqNum;
//   Preconditions cond; Memo memo; Operation operations<100>; union switch (int v) ext; }
public class Transaction
{
    public MuxedAccount sourceAccount = null!;
    public uint fee;
    public SequenceNumber seqNum = null!;
    public Preconditions cond = null!;
    public Memo memo = null!;
    public Operation[] operations = null!;
    public extUnion ext = null!;

    // Signs the hash of this transaction for the network set through Network.
    public DecoratedSignature Sign(MuxedAccount.KeyTypeEd25519 signer)
    {
        var passphrase = Network.Passphrase
            ?? throw new InvalidOperationException("No network set: call Network.UseTestNetwork() or Network.UsePublicNetwork() first");
        return new DecoratedSignature
        {
            hint = signer.ed25519[^4..],
            signature = signer.Sign(HashFor(passphrase))
        };
    }

    // SHA256 of the TransactionSignaturePayload: SHA256(passphrase) | ENVELOPE_TYPE_TX | XDR(tx).
    internal byte[] HashFor(string passphrase)
    {
        using var stream = new MemoryStream();
        var writer = new XdrWriter(stream);
        writer.WriteFixedOpaque(SHA256.HashData(Encoding.UTF8.GetBytes(passphrase)), 32);
        writer.WriteInt(2); // ENVELOPE_TYPE_TX
        Encode(writer, this);
        return SHA256.HashData(stream.ToArray());
    }

    internal static void Encode(XdrWriter writer, Transaction value)
    {
        MuxedAccount.Encode(writer, value.sourceAccount);
        writer.WriteUInt(value.fee);
        writer.WriteLong(value.seqNum.InnerValue);
        Preconditions.Encode(writer, value.cond);
        Memo.Encode(writer, value.memo);
        writer.WriteArray(value.operations, 100, Operation.Encode);
        extUnion.Encode(writer, value.ext);
    }

    internal static Transaction Decode(XdrReader reader) => new()
    {
        sourceAccount = MuxedAccount.Decode(reader),
        fee = reader.ReadUInt(),
        seqNum = new SequenceNumber(reader.ReadLong()),
        cond = Preconditions.Decode(reader),
        memo = Memo.Decode(reader),
        operations = reader.ReadArray(100, Operation.Decode),
        ext = extUnion.Decode(reader)
    };

    public abstract class extUnion
    {
        internal static void Encode(XdrWriter writer, extUnion value)
        {
            // Only arm 0 is carried. The protocol's arm 1, which holds Soroban transaction data,
            // throws NotSupportedException here on both encode and decode, whereas a full SDK
            // handles it.
            switch (value)
            {
                case case_0:
                    writer.WriteInt(0);
                    break;
                default:
                    throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
            }
        }

        internal static extUnion Decode(XdrReader reader) => reader.ReadInt() switch
        {
            0 => new case_0(),
            var v => throw XdrReader.Unsupported("Transaction.ext", v)
        };

        public sealed class case_0 : extUnion
        {
        }
    }
}

// XDR: typedef int64 SequenceNumber;
public class SequenceNumber
{
    public SequenceNumber(long value)
    {
        InnerValue = value;
    }

    public long InnerValue { get; set; }

    public SequenceNumber Increment() => new(InnerValue + 1);

    public static explicit operator long(SequenceNumber value) => value.InnerValue;
}

// XDR: union Preconditions switch (PreconditionType type) { case PRECOND_NONE: void; ... }
public abstract class Preconditions
{
    internal static void Encode(XdrWriter writer, Preconditions value)
    {
        // Only PRECOND_NONE is carried. Time-bound and V2 preconditions throw
        // NotSupportedException here, whereas a full SDK encodes and decodes them.
        switch (value)
        {
            case PrecondNone:
                writer.WriteInt(0);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static Preconditions Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new PrecondNone(),
        var type => throw XdrReader.Unsupported(nameof(Preconditions), type)
    };

    public sealed class PrecondNone : Preconditions
    {
    }
}

// XDR: union Memo switch (MemoType type) { case MEMO_NONE: void; case MEMO_TEXT: string text<28>; ... }
public abstract class Memo
{
    internal static void Encode(XdrWriter writer, Memo value)
    {
        // Only MEMO_NONE and MEMO_TEXT are carried. Memo ID, hash and return arms throw
        // NotSupportedException here, whereas a full SDK handles all five memo types.
        switch (value)
        {
            case MemoNone:
                writer.WriteInt(0);
                break;
            case MemoText memoText:
                writer.WriteInt(1);
                writer.WriteString(memoText.text, 28);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static Memo Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new MemoNone(),
        1 => new MemoText { text = reader.ReadString(28) },
        var type => throw XdrReader.Unsupported(nameof(Memo), type)
    };

    public sealed class MemoNone : Memo
    {
    }

    public sealed class MemoText : Memo
    {
        public string text = null!;
    }
}

// XDR: union TransactionEnvelope switch (EnvelopeType type)
//   { case ENVELOPE_TYPE_TX_V0: ...; case ENVELOPE_TYPE_TX: TransactionV1Envelope v1; case ENVELOPE_TYPE_TX_FEE_BUMP: ...; }
public abstract class TransactionEnvelope
{
    internal static void Encode(XdrWriter writer, TransactionEnvelope value)
    {
        // Only the ENVELOPE_TYPE_TX arm can be written here; V0 and fee-bump envelopes throw
        // NotSupportedException, whereas a full SDK encodes all three envelope types.
        switch (value)
        {
            case EnvelopeTypeTx envelope:
                writer.WriteInt(2); // ENVELOPE_TYPE_TX
                TransactionV1Envelope.Encode(writer, envelope.v1);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    // The V0 and fee-bump arms are only told apart, not read.
    internal static TransactionEnvelope Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new EnvelopeTypeTxV0(),
        2 => new EnvelopeTypeTx { v1 = TransactionV1Envelope.Decode(reader) },
        5 => new EnvelopeTypeTxFeeBump(),
        var type => throw XdrReader.Unsupported(nameof(TransactionEnvelope), type)
    };

    public sealed class EnvelopeTypeTxV0 : TransactionEnvelope
    {
    }

    public sealed class EnvelopeTypeTx : TransactionEnvelope
    {
        public TransactionV1Envelope v1 = null!;
    }

    public sealed class EnvelopeTypeTxFeeBump : TransactionEnvelope
    {
    }
}

// XDR: struct TransactionV1Envelope { Transaction tx; DecoratedSignature signatures<20>; }
public class TransactionV1Envelope
{
    public Transaction tx = null!;
    public DecoratedSignature[] signatures = null!;

    internal static void Encode(XdrWriter writer, TransactionV1Envelope value)
    {
        Transaction.Encode(writer, value.tx);
        writer.WriteArray(value.signatures, 20, DecoratedSignature.Encode);
    }

    internal static TransactionV1Envelope Decode(XdrReader reader) => new()
    {
        tx = Transaction.Decode(reader),
        signatures = reader.ReadArray(20, DecoratedSignature.Decode)
    };
}

// XDR: struct Operation { MuxedAccount* sourceAccount; union switch (OperationType type) body; }
public class Operation
{
    public MuxedAccount? sourceAccount;
    public bodyUnion body = null!;

    internal static void Encode(XdrWriter writer, Operation value)
    {
        writer.WriteBool(value.sourceAccount != null);
        if (value.sourceAccount != null)
            MuxedAccount.Encode(writer, value.sourceAccount);
        bodyUnion.Encode(writer, value.body);
    }

    internal static Operation Decode(XdrReader reader) => new()
    {
        sourceAccount = reader.ReadBool() ? MuxedAccount.Decode(reader) : null,
        body = bodyUnion.Decode(reader)
    };

    public abstract class bodyUnion
    {
        internal static void Encode(XdrWriter writer, bodyUnion value)
        {
            // Five operation types can be written and six can be read. Path payment strict receive
            // (type 2) decodes but has no encoder here, and every other operation type throws
            // NotSupportedException, whereas a full SDK covers them all.
            switch (value)
            {
                case CreateAccount createAccount:
                    writer.WriteInt(0); // CREATE_ACCOUNT
                    CreateAccountOp.Encode(writer, createAccount.createAccountOp);
                    break;
                case Payment payment:
                    writer.WriteInt(1); // PAYMENT
                    PaymentOp.Encode(writer, payment.paymentOp);
                    break;
                case ChangeTrust changeTrust:
                    writer.WriteInt(6); // CHANGE_TRUST
                    ChangeTrustOp.Encode(writer, changeTrust.changeTrustOp);
                    break;
                case PathPaymentStrictSend pathPaymentStrictSend:
                    writer.WriteInt(13); // PATH_PAYMENT_STRICT_SEND
                    PathPaymentStrictSendOp.Encode(writer, pathPaymentStrictSend.pathPaymentStrictSendOp);
                    break;
                case InvokeHostFunction invokeHostFunction:
                    writer.WriteInt(24); // INVOKE_HOST_FUNCTION
                    InvokeHostFunctionOp.Encode(writer, invokeHostFunction.invokeHostFunctionOp);
                    break;
                default:
                    throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
            }
        }

        internal static bodyUnion Decode(XdrReader reader) => reader.ReadInt() switch
        {
            0 => new CreateAccount { createAccountOp = CreateAccountOp.Decode(reader) },
            1 => new Payment { paymentOp = PaymentOp.Decode(reader) },
            2 => new PathPaymentStrictReceive { pathPaymentStrictReceiveOp = PathPaymentStrictReceiveOp.Decode(reader) },
            6 => new ChangeTrust { changeTrustOp = ChangeTrustOp.Decode(reader) },
            13 => new PathPaymentStrictSend { pathPaymentStrictSendOp = PathPaymentStrictSendOp.Decode(reader) },
            24 => new InvokeHostFunction { invokeHostFunctionOp = InvokeHostFunctionOp.Decode(reader) },
            var type => throw XdrReader.Unsupported("Operation.body", type)
        };

        public sealed class CreateAccount : bodyUnion
        {
            public CreateAccountOp createAccountOp = null!;
        }

        public sealed class Payment : bodyUnion
        {
            public PaymentOp paymentOp = null!;
        }

        public sealed class PathPaymentStrictReceive : bodyUnion
        {
            public PathPaymentStrictReceiveOp pathPaymentStrictReceiveOp = null!;
        }

        public sealed class ChangeTrust : bodyUnion
        {
            public ChangeTrustOp changeTrustOp = null!;
        }

        public sealed class PathPaymentStrictSend : bodyUnion
        {
            public PathPaymentStrictSendOp pathPaymentStrictSendOp = null!;
        }

        public sealed class InvokeHostFunction : bodyUnion
        {
            public InvokeHostFunctionOp invokeHostFunctionOp = null!;
        }
    }
}

// XDR: struct CreateAccountOp { AccountID destination; int64 startingBalance; }
public class CreateAccountOp
{
    public AccountID destination = null!;
    public long startingBalance;

    internal static void Encode(XdrWriter writer, CreateAccountOp value)
    {
        AccountID.Encode(writer, value.destination);
        writer.WriteLong(value.startingBalance);
    }

    internal static CreateAccountOp Decode(XdrReader reader) => new()
    {
        destination = AccountID.Decode(reader),
        startingBalance = reader.ReadLong()
    };
}

// XDR: struct PaymentOp { MuxedAccount destination; Asset asset; int64 amount; }
public class PaymentOp
{
    public MuxedAccount destination = null!;
    public Asset asset = null!;
    public long amount;

    internal static void Encode(XdrWriter writer, PaymentOp value)
    {
        MuxedAccount.Encode(writer, value.destination);
        Asset.Encode(writer, value.asset);
        writer.WriteLong(value.amount);
    }

    internal static PaymentOp Decode(XdrReader reader) => new()
    {
        destination = MuxedAccount.Decode(reader),
        asset = Asset.Decode(reader),
        amount = reader.ReadLong()
    };
}

// XDR: struct PathPaymentStrictReceiveOp { Asset sendAsset; int64 sendMax; MuxedAccount destination;
//   Asset destAsset; int64 destAmount; Asset path<5>; } (only read; the app uses destination and destAmount)
public class PathPaymentStrictReceiveOp
{
    public MuxedAccount destination = null!;
    public long destAmount;

    /// <summary>
    /// The send asset, send maximum, destination asset and path are read only to move past them and
    /// are then dropped. The object keeps two of the six fields and cannot be encoded again, unlike
    /// the full SDK class.
    /// </summary>
    internal static PathPaymentStrictReceiveOp Decode(XdrReader reader)
    {
        Asset.Decode(reader);  // sendAsset
        reader.ReadLong();     // sendMax
        var op = new PathPaymentStrictReceiveOp { destination = MuxedAccount.Decode(reader) };
        Asset.Decode(reader);  // destAsset
        op.destAmount = reader.ReadLong();
        reader.ReadArray(5, Asset.Decode); // path
        return op;
    }
}

// XDR: struct PathPaymentStrictSendOp { Asset sendAsset; int64 sendAmount; MuxedAccount destination;
//   Asset destAsset; int64 destMin; Asset path<5>; }
public class PathPaymentStrictSendOp
{
    public Asset sendAsset = null!;
    public long sendAmount;
    public MuxedAccount destination = null!;
    public Asset destAsset = null!;
    public long destMin;
    public Asset[] path = null!;

    internal static void Encode(XdrWriter writer, PathPaymentStrictSendOp value)
    {
        Asset.Encode(writer, value.sendAsset);
        writer.WriteLong(value.sendAmount);
        MuxedAccount.Encode(writer, value.destination);
        Asset.Encode(writer, value.destAsset);
        writer.WriteLong(value.destMin);
        writer.WriteArray(value.path, 5, Asset.Encode);
    }

    internal static PathPaymentStrictSendOp Decode(XdrReader reader) => new()
    {
        sendAsset = Asset.Decode(reader),
        sendAmount = reader.ReadLong(),
        destination = MuxedAccount.Decode(reader),
        destAsset = Asset.Decode(reader),
        destMin = reader.ReadLong(),
        path = reader.ReadArray(5, Asset.Decode)
    };
}

// XDR: struct ChangeTrustOp { ChangeTrustAsset line; int64 limit; }
public class ChangeTrustOp
{
    public ChangeTrustAsset line = null!;
    public long limit;

    internal static void Encode(XdrWriter writer, ChangeTrustOp value)
    {
        ChangeTrustAsset.Encode(writer, value.line);
        writer.WriteLong(value.limit);
    }

    internal static ChangeTrustOp Decode(XdrReader reader) => new()
    {
        line = ChangeTrustAsset.Decode(reader),
        limit = reader.ReadLong()
    };
}

// XDR: union Asset switch (AssetType type) { case ASSET_TYPE_NATIVE: void;
//   case ASSET_TYPE_CREDIT_ALPHANUM4: AlphaNum4 alphaNum4; case ASSET_TYPE_CREDIT_ALPHANUM12: AlphaNum12 alphaNum12; }
public abstract class Asset
{
    internal static void Encode(XdrWriter writer, Asset value)
    {
        switch (value)
        {
            case AssetTypeNative:
                writer.WriteInt(0);
                break;
            case AssetTypeCreditAlphanum4 credit4:
                writer.WriteInt(1);
                AlphaNum4.Encode(writer, credit4.alphaNum4);
                break;
            case AssetTypeCreditAlphanum12 credit12:
                writer.WriteInt(2);
                AlphaNum12.Encode(writer, credit12.alphaNum12);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static Asset Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new AssetTypeNative(),
        1 => new AssetTypeCreditAlphanum4 { alphaNum4 = AlphaNum4.Decode(reader) },
        2 => new AssetTypeCreditAlphanum12 { alphaNum12 = AlphaNum12.Decode(reader) },
        var type => throw XdrReader.Unsupported(nameof(Asset), type)
    };

    public sealed class AssetTypeNative : Asset
    {
    }

    public sealed class AssetTypeCreditAlphanum4 : Asset
    {
        public AlphaNum4 alphaNum4 = null!;
    }

    public sealed class AssetTypeCreditAlphanum12 : Asset
    {
        public AlphaNum12 alphaNum12 = null!;
    }
}

// XDR: union ChangeTrustAsset switch (AssetType type) { ...; case ASSET_TYPE_CREDIT_ALPHANUM4: AlphaNum4 alphaNum4;
//   case ASSET_TYPE_CREDIT_ALPHANUM12: AlphaNum12 alphaNum12; ... }
public abstract class ChangeTrustAsset
{
    internal static void Encode(XdrWriter writer, ChangeTrustAsset value)
    {
        // ChangeTrustAsset takes only the two credit arms here. Its native and pool-share arms
        // throw NotSupportedException, whereas a full SDK encodes and decodes them.
        switch (value)
        {
            case AssetTypeCreditAlphanum4 credit4:
                writer.WriteInt(1);
                AlphaNum4.Encode(writer, credit4.alphaNum4);
                break;
            case AssetTypeCreditAlphanum12 credit12:
                writer.WriteInt(2);
                AlphaNum12.Encode(writer, credit12.alphaNum12);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static ChangeTrustAsset Decode(XdrReader reader) => reader.ReadInt() switch
    {
        1 => new AssetTypeCreditAlphanum4 { alphaNum4 = AlphaNum4.Decode(reader) },
        2 => new AssetTypeCreditAlphanum12 { alphaNum12 = AlphaNum12.Decode(reader) },
        var type => throw XdrReader.Unsupported(nameof(ChangeTrustAsset), type)
    };

    public sealed class AssetTypeCreditAlphanum4 : ChangeTrustAsset
    {
        public AlphaNum4 alphaNum4 = null!;
    }

    public sealed class AssetTypeCreditAlphanum12 : ChangeTrustAsset
    {
        public AlphaNum12 alphaNum12 = null!;
    }
}

// XDR: struct AlphaNum4 { AssetCode4 assetCode; AccountID issuer; }
public class AlphaNum4
{
    public AssetCode4 assetCode = null!;
    public AccountID issuer = null!;

    internal static void Encode(XdrWriter writer, AlphaNum4 value)
    {
        writer.WriteFixedOpaque(value.assetCode.InnerValue, 4);
        AccountID.Encode(writer, value.issuer);
    }

    internal static AlphaNum4 Decode(XdrReader reader) => new()
    {
        assetCode = new AssetCode4 { InnerValue = reader.ReadFixedOpaque(4) },
        issuer = AccountID.Decode(reader)
    };
}

// XDR: struct AlphaNum12 { AssetCode12 assetCode; AccountID issuer; }
public class AlphaNum12
{
    public AssetCode12 assetCode = null!;
    public AccountID issuer = null!;

    internal static void Encode(XdrWriter writer, AlphaNum12 value)
    {
        writer.WriteFixedOpaque(value.assetCode.InnerValue, 12);
        AccountID.Encode(writer, value.issuer);
    }

    internal static AlphaNum12 Decode(XdrReader reader) => new()
    {
        assetCode = new AssetCode12 { InnerValue = reader.ReadFixedOpaque(12) },
        issuer = AccountID.Decode(reader)
    };
}

// XDR: typedef opaque AssetCode4[4];
public class AssetCode4
{
    public byte[] InnerValue { get; set; } = new byte[4];
}

// XDR: typedef opaque AssetCode12[12];
public class AssetCode12
{
    public byte[] InnerValue { get; set; } = new byte[12];
}
