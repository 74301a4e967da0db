// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// StrKey: version byte | payload | CRC16-XModem of both (little-endian), in RFC 4648 base32.
namespace Stellar.Utilities;

public static class StrKey
{
    private const byte AccountIdVersion = 6 << 3;   // G...
    private const byte SecretSeedVersion = 18 << 3; // S...
    private const byte ContractVersion = 2 << 3;    // C...

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string EncodeStellarAccountId(byte[] data) => Encode(AccountIdVersion, data);

    public static byte[] DecodeContractId(string data) => Decode(ContractVersion, data);

    internal static byte[] DecodeStellarAccountId(string data) => Decode(AccountIdVersion, data);

    internal static string EncodeStellarSecretSeed(byte[] data) => Encode(SecretSeedVersion, data);

    internal static byte[] DecodeStellarSecretSeed(string data) => Decode(SecretSeedVersion, data);

    private static string Encode(byte version, byte[] payload)
    {
        var data = new byte[payload.Length + 3];
        data[0] = version;
        payload.CopyTo(data, 1);
        var checksum = Crc16XModem(data.AsSpan(0, payload.Length + 1));
        data[^2] = (byte)checksum;
        data[^1] = (byte)(checksum >> 8);
        return Base32Encode(data);
    }

    private static byte[] Decode(byte version, string encoded)
    {
        var data = Base32Decode(encoded);
        // All three kinds used here carry a 32-byte key.
        if (data.Length != 35 || data[0] != version)
            throw new FormatException($"Not a valid StrKey of this kind: {encoded}");
        var checksum = Crc16XModem(data.AsSpan(0, 33));
        if (data[33] != (byte)checksum || data[34] != (byte)(checksum >> 8))
            throw new FormatException($"StrKey checksum does not match: {encoded}");
        return data[1..33];
    }

    private static ushort Crc16XModem(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (var b in data)
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    private static string Base32Encode(byte[] data)
    {
        var result = new System.Text.StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                result.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        if (bits > 0)
            result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
        return result.ToString();
    }

    private static byte[] Base32Decode(string encoded)
    {
        var result = new List<byte>(encoded.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in encoded)
        {
            var value = Base32Alphabet.IndexOf(c);
            if (value < 0)
                throw new FormatException($"Not a valid StrKey: {encoded}");
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                result.Add((byte)(buffer >> (bits - 8)));
                bits -= 8;
            }
        }
        return result.ToArray();
    }
}
