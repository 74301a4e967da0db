// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// The Soroban contract-call types the app builds (a simulated `balance(address)` call) and the
// values such a call returns, in the protocol's XDR.
namespace Stellar;

// XDR: struct InvokeHostFunctionOp { HostFunction hostFunction; SorobanAuthorizationEntry auth<>; }
public class InvokeHostFunctionOp
{
    public HostFunction hostFunction = null!;
    public SorobanAuthorizationEntry[] auth = null!;

    internal static void Encode(XdrWriter writer, InvokeHostFunctionOp value)
    {
        HostFunction.Encode(writer, value.hostFunction);
        writer.WriteArray(value.auth, int.MaxValue, SorobanAuthorizationEntry.Encode);
    }

    internal static InvokeHostFunctionOp Decode(XdrReader reader) => new()
    {
        hostFunction = HostFunction.Decode(reader),
        auth = reader.ReadArray(int.MaxValue, SorobanAuthorizationEntry.Decode)
    };
}

// XDR: struct SorobanAuthorizationEntry { SorobanCredentials credentials; SorobanAuthorizedInvocation rootInvocation; }
// The app only sends empty auth lists; an entry itself is not carried.
public class SorobanAuthorizationEntry
{
    internal static void Encode(XdrWriter writer, SorobanAuthorizationEntry value) =>
        throw new NotSupportedException("SorobanAuthorizationEntry is not supported by this Stellar SDK stand-in");

    internal static SorobanAuthorizationEntry Decode(XdrReader reader) =>
        throw new NotSupportedException("SorobanAuthorizationEntry is not supported by this Stellar SDK stand-in");
}

// XDR: union HostFunction switch (HostFunctionType type) { case HOST_FUNCTION_TYPE_INVOKE_CONTRACT: InvokeContractArgs invokeContract; ... }
public abstract class HostFunction
{
    internal static void Encode(XdrWriter writer, HostFunction value)
    {
        switch (value)
        {
            case HostFunctionTypeInvokeContract invoke:
                writer.WriteInt(0);
                InvokeContractArgs.Encode(writer, invoke.invokeContract);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static HostFunction Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new HostFunctionTypeInvokeContract { invokeContract = InvokeContractArgs.Decode(reader) },
        var type => throw XdrReader.Unsupported(nameof(HostFunction), type)
    };

    public sealed class HostFunctionTypeInvokeContract : HostFunction
    {
        public InvokeContractArgs invokeContract = null!;
    }
}

// XDR: struct InvokeContractArgs { SCAddress contractAddress; SCSymbol functionName; SCVal args<>; }
public class InvokeContractArgs
{
    public SCAddress contractAddress = null!;
    public SCSymbol functionName = null!;
    public SCVal[] args = null!;

    internal static void Encode(XdrWriter writer, InvokeContractArgs value)
    {
        SCAddress.Encode(writer, value.contractAddress);
        writer.WriteString(value.functionName.InnerValue, 32); // SCSymbol<SCSYMBOL_LIMIT>
        writer.WriteArray(value.args, int.MaxValue, SCVal.Encode);
    }

    internal static InvokeContractArgs Decode(XdrReader reader) => new()
    {
        contractAddress = SCAddress.Decode(reader),
        functionName = new SCSymbol(reader.ReadString(32)),
        args = reader.ReadArray(int.MaxValue, SCVal.Decode)
    };
}

// XDR: typedef string SCSymbol<32>;
public class SCSymbol
{
    public SCSymbol(string value)
    {
        InnerValue = value;
    }

    public string InnerValue { get; set; }
}

// XDR: typedef opaque Hash[32];
public class Hash
{
    public Hash(byte[] value)
    {
        InnerValue = value;
    }

    public byte[] InnerValue { get; set; }
}

// XDR: union SCAddress switch (SCAddressType type) { case SC_ADDRESS_TYPE_ACCOUNT: AccountID accountId;
//   case SC_ADDRESS_TYPE_CONTRACT: Hash contractId; ... }
public abstract class SCAddress
{
    internal static void Encode(XdrWriter writer, SCAddress value)
    {
        switch (value)
        {
            case ScAddressTypeAccount account:
                writer.WriteInt(0);
                AccountID.Encode(writer, account.accountId);
                break;
            case ScAddressTypeContract contract:
                writer.WriteInt(1);
                writer.WriteFixedOpaque(contract.contractId.InnerValue, 32);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static SCAddress Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new ScAddressTypeAccount { accountId = AccountID.Decode(reader) },
        1 => new ScAddressTypeContract { contractId = new Hash(reader.ReadFixedOpaque(32)) },
        var type => throw XdrReader.Unsupported(nameof(SCAddress), type)
    };

    public sealed class ScAddressTypeAccount : SCAddress
    {
        public AccountID accountId = null!;
    }

    public sealed class ScAddressTypeContract : SCAddress
    {
        public Hash contractId = null!;
    }
}

// XDR: union SCVal switch (SCValType type) { ...; case SCV_U64: uint64 u64; case SCV_I64: int64 i64;
//   case SCV_I128: Int128Parts i128; ...; case SCV_ADDRESS: SCAddress address; ... }
public abstract class SCVal
{
    internal static void Encode(XdrWriter writer, SCVal value)
    {
        switch (value)
        {
            case ScvAddress address:
                writer.WriteInt(18); // SCV_ADDRESS
                SCAddress.Encode(writer, address.address);
                break;
            case ScvI128 i128:
                writer.WriteInt(10); // SCV_I128 (the ledger stand-in answers a balance with it)
                Int128Parts.Encode(writer, i128.i128);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static SCVal Decode(XdrReader reader) => reader.ReadInt() switch
    {
        5 => new ScvU64 { u64 = reader.ReadULong() },
        6 => new ScvI64 { i64 = reader.ReadLong() },
        10 => new ScvI128 { i128 = Int128Parts.Decode(reader) },
        18 => new ScvAddress { address = SCAddress.Decode(reader) },
        var type => throw XdrReader.Unsupported(nameof(SCVal), type)
    };

    public sealed class ScvU64 : SCVal
    {
        public ulong u64;
    }

    public sealed class ScvI64 : SCVal
    {
        public long i64;
    }

    public sealed class ScvI128 : SCVal
    {
        public Int128Parts i128 = null!;
    }

    public sealed class ScvAddress : SCVal
    {
        public SCAddress address = null!;
    }
}

// XDR: struct Int128Parts { int64 hi; uint64 lo; } (the app reads the low word)
public class Int128Parts
{
    public ulong lo;

    // lo holds the whole value, so hi is 0.
    internal static void Encode(XdrWriter writer, Int128Parts value)
    {
        writer.WriteLong(0); // hi
        writer.WriteLong(unchecked((long)value.lo));
    }

    internal static Int128Parts Decode(XdrReader reader)
    {
        reader.ReadLong(); // hi
        return new Int128Parts { lo = reader.ReadULong() };
    }
}
