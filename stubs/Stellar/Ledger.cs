// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// Ledger keys the app asks for (an account, a liquidity pool), the entries it reads back, and the
// pool parameters whose hash is the pool id, in the protocol's XDR.
namespace Stellar;

// XDR: union LedgerKey switch (LedgerEntryType type) { case ACCOUNT: struct { AccountID accountID; } account;
//   ...; case LIQUIDITY_POOL: struct { PoolID liquidityPoolID; } liquidityPool; ... }
public abstract class LedgerKey
{
    internal static void Encode(XdrWriter writer, LedgerKey value)
    {
        switch (value)
        {
            case Account account:
                writer.WriteInt(0); // ACCOUNT
                AccountID.Encode(writer, account.account.accountID);
                break;
            case LiquidityPool pool:
                writer.WriteInt(5); // LIQUIDITY_POOL
                writer.WriteFixedOpaque(pool.liquidityPool.liquidityPoolID.InnerValue.InnerValue, 32);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    // The ledger stand-in reads the keys the app asks for.
    internal static LedgerKey Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new Account { account = new accountStruct { accountID = AccountID.Decode(reader) } },
        5 => new LiquidityPool
        {
            liquidityPool = new liquidityPoolStruct { liquidityPoolID = new PoolID(new Hash(reader.ReadFixedOpaque(32))) }
        },
        var type => throw XdrReader.Unsupported(nameof(LedgerKey), type)
    };

    public sealed class Account : LedgerKey
    {
        public accountStruct account = null!;
    }

    public sealed class LiquidityPool : LedgerKey
    {
        public liquidityPoolStruct liquidityPool = null!;
    }

    public class accountStruct
    {
        public AccountID accountID = null!;
    }

    public class liquidityPoolStruct
    {
        public PoolID liquidityPoolID = null!;
    }
}

// XDR: typedef Hash PoolID; (SHA256 of the LiquidityPoolParameters XDR)
public class PoolID
{
    public PoolID(Hash value)
    {
        InnerValue = value;
    }

    public Hash InnerValue { get; set; }
}

// XDR: struct LedgerEntry { uint32 lastModifiedLedgerSeq; union switch (LedgerEntryType type) data; ... }
// The RPC's getLedgerEntries returns the `data` union (LedgerEntryData) of each entry.
public class LedgerEntry
{
    public abstract class dataUnion
    {
        internal static dataUnion Decode(XdrReader reader) => reader.ReadInt() switch
        {
            0 => new Account { account = AccountEntry.Decode(reader) },
            5 => new LiquidityPool { liquidityPool = LiquidityPoolEntry.Decode(reader) },
            var type => throw XdrReader.Unsupported("LedgerEntry.data", type)
        };

        public sealed class Account : dataUnion
        {
            public AccountEntry account = null!;
        }

        public sealed class LiquidityPool : dataUnion
        {
            public LiquidityPoolEntry liquidityPool = null!;
        }
    }
}

// XDR: struct AccountEntry { AccountID accountID; int64 balance; SequenceNumber seqNum; uint32 numSubEntries; ... }
// The app reads the balance and the sequence number; the fields after them are not read.
public class AccountEntry
{
    public long balance;
    public SequenceNumber seqNum = null!;

    internal static AccountEntry Decode(XdrReader reader)
    {
        AccountID.Decode(reader); // accountID
        return new AccountEntry
        {
            balance = reader.ReadLong(),
            seqNum = new SequenceNumber(reader.ReadLong())
        };
    }
}

// XDR: struct LiquidityPoolEntry { PoolID liquidityPoolID; union switch (LiquidityPoolType type)
//   { case LIQUIDITY_POOL_CONSTANT_PRODUCT: struct { LiquidityPoolConstantProductParameters params;
//     int64 reserveA; int64 reserveB; int64 totalPoolShares; int64 poolSharesTrustLineCount; } constantProduct; } body; }
// The app reads the two reserves; the fields after them are not read.
public class LiquidityPoolEntry
{
    public bodyUnion body = null!;

    internal static LiquidityPoolEntry Decode(XdrReader reader)
    {
        reader.ReadFixedOpaque(32); // liquidityPoolID
        return new LiquidityPoolEntry { body = bodyUnion.Decode(reader) };
    }

    public abstract class bodyUnion
    {
        internal static bodyUnion Decode(XdrReader reader)
        {
            var type = reader.ReadInt();
            if (type != 0)
                throw XdrReader.Unsupported("LiquidityPoolEntry.body", type);
            LiquidityPoolConstantProductParameters.Decode(reader); // params
            return new LiquidityPoolConstantProduct
            {
                constantProduct = new LiquidityPoolConstantProduct.constantProductStruct
                {
                    reserveA = reader.ReadLong(),
                    reserveB = reader.ReadLong()
                }
            };
        }

        public sealed class LiquidityPoolConstantProduct : bodyUnion
        {
            public constantProductStruct constantProduct = null!;

            public class constantProductStruct
            {
                public long reserveA;
                public long reserveB;
            }
        }
    }
}

// XDR: union LiquidityPoolParameters switch (LiquidityPoolType type)
//   { case LIQUIDITY_POOL_CONSTANT_PRODUCT: LiquidityPoolConstantProductParameters constantProduct; }
public abstract class LiquidityPoolParameters
{
    internal static void Encode(XdrWriter writer, LiquidityPoolParameters value)
    {
        switch (value)
        {
            case LiquidityPoolConstantProduct constantProduct:
                writer.WriteInt(0); // LIQUIDITY_POOL_CONSTANT_PRODUCT
                LiquidityPoolConstantProductParameters.Encode(writer, constantProduct.constantProduct);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    public sealed class LiquidityPoolConstantProduct : LiquidityPoolParameters
    {
        public LiquidityPoolConstantProductParameters constantProduct = null!;
    }
}

// XDR: struct LiquidityPoolConstantProductParameters { Asset assetA; Asset assetB; int32 fee; }
public class LiquidityPoolConstantProductParameters
{
    public Asset assetA = null!;
    public Asset assetB = null!;
    public int fee;

    internal static void Encode(XdrWriter writer, LiquidityPoolConstantProductParameters value)
    {
        Asset.Encode(writer, value.assetA);
        Asset.Encode(writer, value.assetB);
        writer.WriteInt(value.fee);
    }

    internal static LiquidityPoolConstantProductParameters Decode(XdrReader reader) => new()
    {
        assetA = Asset.Decode(reader),
        assetB = Asset.Decode(reader),
        fee = reader.ReadInt()
    };
}
