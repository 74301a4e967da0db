// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// Transaction results as the network returns them (XDR), read far enough for the app: the fee
// charged, the result code, and the amount a path payment delivered.
namespace Stellar;

// XDR: struct TransactionResult { int64 feeCharged; union switch (TransactionResultCode code) result; union switch (int v) ext; }
public class TransactionResult
{
    public long feeCharged;
    public resultUnion result = null!;

    internal static TransactionResult Decode(XdrReader reader)
    {
        var value = new TransactionResult
        {
            feeCharged = reader.ReadLong(),
            result = resultUnion.Decode(reader)
        };
        var ext = reader.ReadInt();
        if (ext != 0)
            throw XdrReader.Unsupported("TransactionResult.ext", ext);
        return value;
    }

    // One arm per TransactionResultCode; fee-bump results are not carried.
    public abstract class resultUnion
    {
        internal static resultUnion Decode(XdrReader reader) => reader.ReadInt() switch
        {
            0 => new TxSUCCESS { results = reader.ReadArray(int.MaxValue, OperationResult.Decode) },
            -1 => new TxFAILED { results = reader.ReadArray(int.MaxValue, OperationResult.Decode) },
            -2 => new TxTOO_EARLY(),
            -3 => new TxTOO_LATE(),
            -4 => new TxMISSING_OPERATION(),
            -5 => new TxBAD_SEQ(),
            -6 => new TxBAD_AUTH(),
            -7 => new TxINSUFFICIENT_BALANCE(),
            -8 => new TxNO_ACCOUNT(),
            -9 => new TxINSUFFICIENT_FEE(),
            -10 => new TxBAD_AUTH_EXTRA(),
            -11 => new TxINTERNAL_ERROR(),
            -12 => new TxNOT_SUPPORTED(),
            -14 => new TxBAD_SPONSORSHIP(),
            -15 => new TxBAD_MIN_SEQ_AGE_OR_GAP(),
            -16 => new TxMALFORMED(),
            -17 => new TxSOROBAN_INVALID(),
            -18 => new TxFROZEN_KEY_ACCESSED(),
            var code => throw XdrReader.Unsupported("TransactionResult.result", code)
        };

        public sealed class TxSUCCESS : resultUnion
        {
            public OperationResult[] results = null!;
        }

        public sealed class TxFAILED : resultUnion
        {
            public OperationResult[] results = null!;
        }

        public sealed class TxTOO_EARLY : resultUnion { }
        public sealed class TxTOO_LATE : resultUnion { }
        public sealed class TxMISSING_OPERATION : resultUnion { }
        public sealed class TxBAD_SEQ : resultUnion { }
        public sealed class TxBAD_AUTH : resultUnion { }
        public sealed class TxINSUFFICIENT_BALANCE : resultUnion { }
        public sealed class TxNO_ACCOUNT : resultUnion { }
        public sealed class TxINSUFFICIENT_FEE : resultUnion { }
        public sealed class TxBAD_AUTH_EXTRA : resultUnion { }
        public sealed class TxINTERNAL_ERROR : resultUnion { }
        public sealed class TxNOT_SUPPORTED : resultUnion { }
        public sealed class TxBAD_SPONSORSHIP : resultUnion { }
        public sealed class TxBAD_MIN_SEQ_AGE_OR_GAP : resultUnion { }
        public sealed class TxMALFORMED : resultUnion { }
        public sealed class TxSOROBAN_INVALID : resultUnion { }
        public sealed class TxFROZEN_KEY_ACCESSED : resultUnion { }
    }
}

// XDR: union OperationResult switch (OperationResultCode code) { case opINNER: union switch (OperationType type) tr;
//   case opBAD_AUTH: ... void; }
public abstract class OperationResult
{
    internal static OperationResult Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new OpINNER { tr = trUnion.Decode(reader) },
        -1 => new OpBAD_AUTH(),
        -2 => new OpNO_ACCOUNT(),
        -3 => new OpNOT_SUPPORTED(),
        -4 => new OpTOO_MANY_SUBENTRIES(),
        -5 => new OpEXCEEDED_WORK_LIMIT(),
        -6 => new OpTOO_MANY_SPONSORING(),
        var code => throw XdrReader.Unsupported(nameof(OperationResult), code)
    };

    public sealed class OpINNER : OperationResult
    {
        public trUnion tr = null!;
    }

    public sealed class OpBAD_AUTH : OperationResult { }
    public sealed class OpNO_ACCOUNT : OperationResult { }
    public sealed class OpNOT_SUPPORTED : OperationResult { }
    public sealed class OpTOO_MANY_SUBENTRIES : OperationResult { }
    public sealed class OpEXCEEDED_WORK_LIMIT : OperationResult { }
    public sealed class OpTOO_MANY_SPONSORING : OperationResult { }

    // Results of the operations the app submits. CreateAccount, Payment and ChangeTrust results are
    // a bare result code (every arm is void), read past here.
    public abstract class trUnion
    {
        internal static trUnion Decode(XdrReader reader)
        {
            var type = reader.ReadInt();
            switch (type)
            {
                case 0:
                    reader.ReadInt(); // CreateAccountResultCode
                    return new CreateAccount();
                case 1:
                    reader.ReadInt(); // PaymentResultCode
                    return new Payment();
                case 6:
                    reader.ReadInt(); // ChangeTrustResultCode
                    return new ChangeTrust();
                case 13:
                    return new PathPaymentStrictSend { pathPaymentStrictSendResult = PathPaymentStrictSendResult.Decode(reader) };
                default:
                    throw XdrReader.Unsupported("OperationResult.tr", type);
            }
        }

        public sealed class CreateAccount : trUnion { }
        public sealed class Payment : trUnion { }
        public sealed class ChangeTrust : trUnion { }

        public sealed class PathPaymentStrictSend : trUnion
        {
            public PathPaymentStrictSendResult pathPaymentStrictSendResult = null!;
        }
    }
}

// XDR: union PathPaymentStrictSendResult switch (PathPaymentStrictSendResultCode code)
//   { case PATH_PAYMENT_STRICT_SEND_SUCCESS: struct { ClaimAtom offers<>; SimplePaymentResult last; } success; ... }
public abstract class PathPaymentStrictSendResult
{
    internal static PathPaymentStrictSendResult Decode(XdrReader reader)
    {
        var code = reader.ReadInt();
        if (code != 0)
            throw XdrReader.Unsupported(nameof(PathPaymentStrictSendResult), code);
        reader.ReadArray(int.MaxValue, SkipClaimAtom); // offers
        return new PathPaymentStrictSendSuccess
        {
            success = new PathPaymentStrictSendSuccess.successStruct { last = SimplePaymentResult.Decode(reader) }
        };
    }

    // XDR: union ClaimAtom switch (ClaimAtomType type) { V0: ClaimOfferAtomV0; ORDER_BOOK: ClaimOfferAtom;
    //   LIQUIDITY_POOL: ClaimLiquidityAtom; } (read past: the app does not look at the offers taken)
    private static bool SkipClaimAtom(XdrReader reader)
    {
        var type = reader.ReadInt();
        switch (type)
        {
            case 0:
                reader.ReadFixedOpaque(32); // sellerEd25519
                reader.ReadLong();          // offerID
                break;
            case 1:
                AccountID.Decode(reader);   // sellerID
                reader.ReadLong();          // offerID
                break;
            case 2:
                reader.ReadFixedOpaque(32); // liquidityPoolID
                break;
            default:
                throw XdrReader.Unsupported("ClaimAtom", type);
        }
        Asset.Decode(reader); // assetSold
        reader.ReadLong();    // amountSold
        Asset.Decode(reader); // assetBought
        reader.ReadLong();    // amountBought
        return true;
    }

    public sealed class PathPaymentStrictSendSuccess : PathPaymentStrictSendResult
    {
        public successStruct success = null!;

        public class successStruct
        {
            public SimplePaymentResult last = null!;
        }
    }
}

// XDR: struct SimplePaymentResult { AccountID destination; Asset asset; int64 amount; }
public class SimplePaymentResult
{
    public long amount;

    internal static SimplePaymentResult Decode(XdrReader reader)
    {
        AccountID.Decode(reader); // destination
        Asset.Decode(reader);     // asset
        return new SimplePaymentResult { amount = reader.ReadLong() };
    }
}
