// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// Ed25519 keys and signatures through BouncyCastle; the network passphrase used for signing.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Stellar.Utilities;

namespace Stellar;

// XDR: union MuxedAccount switch (CryptoKeyType type) { case KEY_TYPE_ED25519: uint256 ed25519; ... }
// The ed25519 arm doubles as the key pair: it keeps the secret seed when it was made from one.
public abstract class MuxedAccount
{
    public static KeyTypeEd25519 FromSecretSeed(string seed) =>
        KeyTypeEd25519.FromSeedBytes(StrKey.DecodeStellarSecretSeed(seed));

    public static KeyTypeEd25519 Random()
    {
        var privateKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        return KeyTypeEd25519.FromSeedBytes(privateKey.GetEncoded());
    }

    public static KeyTypeEd25519 FromAccountId(string accountId) =>
        new() { ed25519 = StrKey.DecodeStellarAccountId(accountId) };

    internal static void Encode(XdrWriter writer, MuxedAccount value)
    {
        switch (value)
        {
            case KeyTypeEd25519 key:
                writer.WriteInt(0); // KEY_TYPE_ED25519
                writer.WriteFixedOpaque(key.ed25519, 32);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static MuxedAccount Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new KeyTypeEd25519 { ed25519 = reader.ReadFixedOpaque(32) },
        var type => throw XdrReader.Unsupported(nameof(MuxedAccount), type)
    };

    public sealed class KeyTypeEd25519 : MuxedAccount
    {
        public byte[] ed25519 = null!;

        private byte[]? _seed;

        internal static KeyTypeEd25519 FromSeedBytes(byte[] seed)
        {
            var privateKey = new Ed25519PrivateKeyParameters(seed, 0);
            return new KeyTypeEd25519 { ed25519 = privateKey.GeneratePublicKey().GetEncoded(), _seed = seed };
        }

        public string AccountId => StrKey.EncodeStellarAccountId(ed25519);

        // Null for a key made from an account id.
        public string? SecretSeed => _seed == null ? null : StrKey.EncodeStellarSecretSeed(_seed);

        public PublicKey XdrPublicKey => new PublicKey.PublicKeyTypeEd25519 { ed25519 = ed25519 };

        public byte[] Sign(byte[] data)
        {
            if (_seed == null)
                throw new InvalidOperationException($"No secret seed for {AccountId}: it cannot sign");
            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(_seed, 0));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        // Whether signature is this key's Ed25519 signature of data (the ledger stand-in checks
        // transaction signatures with it).
        internal bool Verify(byte[] data, byte[] signature)
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(ed25519, 0));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }

        public override string ToString() => AccountId;
    }
}

// XDR: union PublicKey switch (PublicKeyType type) { case PUBLIC_KEY_TYPE_ED25519: uint256 ed25519; }
public abstract class PublicKey
{
    internal static void Encode(XdrWriter writer, PublicKey value)
    {
        switch (value)
        {
            case PublicKeyTypeEd25519 key:
                writer.WriteInt(0); // PUBLIC_KEY_TYPE_ED25519
                writer.WriteFixedOpaque(key.ed25519, 32);
                break;
            default:
                throw new NotSupportedException($"{value.GetType().Name} is not supported by this Stellar SDK stand-in");
        }
    }

    internal static PublicKey Decode(XdrReader reader) => reader.ReadInt() switch
    {
        0 => new PublicKeyTypeEd25519 { ed25519 = reader.ReadFixedOpaque(32) },
        var type => throw XdrReader.Unsupported(nameof(PublicKey), type)
    };

    public sealed class PublicKeyTypeEd25519 : PublicKey
    {
        public byte[] ed25519 = null!;
    }
}

// XDR: typedef PublicKey AccountID;
public class AccountID
{
    public AccountID(PublicKey value)
    {
        InnerValue = value;
    }

    public PublicKey InnerValue { get; set; }

    internal static void Encode(XdrWriter writer, AccountID value) => PublicKey.Encode(writer, value.InnerValue);

    internal static AccountID Decode(XdrReader reader) => new(PublicKey.Decode(reader));
}

// XDR: struct DecoratedSignature { SignatureHint hint; Signature signature; }
public class DecoratedSignature
{
    // Last 4 bytes of the signer's public key.
    public byte[] hint = null!;

    // Ed25519 signature of the transaction hash.
    public byte[] signature = null!;

    internal static void Encode(XdrWriter writer, DecoratedSignature value)
    {
        writer.WriteFixedOpaque(value.hint, 4);
        writer.WriteVarOpaque(value.signature, 64);
    }

    internal static DecoratedSignature Decode(XdrReader reader) => new()
    {
        hint = reader.ReadFixedOpaque(4),
        signature = reader.ReadVarOpaque(64)
    };
}

// The network whose passphrase transactions are signed for (set before Transaction.Sign).
public static class Network
{
    internal static string? Passphrase { get; private set; }

    public static void UseTestNetwork() => Passphrase = "Test SDF Network ; September 2015";

    public static void UsePublicNetwork() => Passphrase = "Public Global Stellar Network ; September 2015";
}
