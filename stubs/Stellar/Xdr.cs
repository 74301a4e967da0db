// Stand-in replacement for the Stellar .NET SDK, with only the members the app's code calls.
// XDR (RFC 4506) as the Stellar protocol uses it: big-endian integers, opaque data and strings
// padded to 4 bytes, unions as a 4-byte discriminant followed by the arm.
using System.Buffers.Binary;
using System.Text;

namespace Stellar;

public class XdrWriter
{
    private readonly Stream _stream;

    public XdrWriter(Stream stream)
    {
        _stream = stream;
    }

    internal void WriteInt(int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        _stream.Write(buffer);
    }

    internal void WriteUInt(uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        _stream.Write(buffer);
    }

    internal void WriteLong(long value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        _stream.Write(buffer);
    }

    internal void WriteBool(bool value) => WriteInt(value ? 1 : 0);

    internal void WriteFixedOpaque(byte[] value, int length)
    {
        if (value.Length != length)
            throw new ArgumentException($"XDR opaque[{length}] given {value.Length} bytes");
        _stream.Write(value);
        WritePadding(length);
    }

    internal void WriteVarOpaque(byte[] value, int maxLength)
    {
        if (value.Length > maxLength)
            throw new ArgumentException($"XDR opaque<{maxLength}> given {value.Length} bytes");
        WriteUInt((uint)value.Length);
        _stream.Write(value);
        WritePadding(value.Length);
    }

    internal void WriteString(string value, int maxLength) => WriteVarOpaque(Encoding.UTF8.GetBytes(value), maxLength);

    internal void WriteArray<T>(T[] items, int maxLength, Action<XdrWriter, T> writeItem)
    {
        if (items.Length > maxLength)
            throw new ArgumentException($"XDR array<{maxLength}> given {items.Length} items");
        WriteUInt((uint)items.Length);
        foreach (var item in items)
            writeItem(this, item);
    }

    private void WritePadding(int length)
    {
        for (var i = length; i % 4 != 0; i++)
            _stream.WriteByte(0);
    }
}

internal class XdrReader
{
    private readonly byte[] _data;
    private int _position;

    public XdrReader(byte[] data)
    {
        _data = data;
    }

    public static XdrReader FromBase64(string base64) => new(Convert.FromBase64String(base64));

    private ReadOnlySpan<byte> Take(int count)
    {
        if (_position + count > _data.Length)
            throw new FormatException("XDR data ends early");
        var span = new ReadOnlySpan<byte>(_data, _position, count);
        _position += count;
        return span;
    }

    public int ReadInt() => BinaryPrimitives.ReadInt32BigEndian(Take(4));

    public uint ReadUInt() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));

    public long ReadLong() => BinaryPrimitives.ReadInt64BigEndian(Take(8));

    public ulong ReadULong() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));

    public bool ReadBool() => ReadInt() switch
    {
        0 => false,
        1 => true,
        var value => throw new FormatException($"XDR bool has value {value}")
    };

    public byte[] ReadFixedOpaque(int length)
    {
        var value = Take(length).ToArray();
        SkipPadding(length);
        return value;
    }

    public byte[] ReadVarOpaque(int maxLength)
    {
        var length = ReadUInt();
        if (length > maxLength)
            throw new FormatException($"XDR opaque<{maxLength}> has length {length}");
        return ReadFixedOpaque((int)length);
    }

    public string ReadString(int maxLength) => Encoding.UTF8.GetString(ReadVarOpaque(maxLength));

    public T[] ReadArray<T>(int maxLength, Func<XdrReader, T> readItem)
    {
        var length = ReadUInt();
        if (length > maxLength)
            throw new FormatException($"XDR array<{maxLength}> has length {length}");
        var items = new T[length];
        for (var i = 0; i < items.Length; i++)
            items[i] = readItem(this);
        return items;
    }

    private void SkipPadding(int length)
    {
        for (var i = length; i % 4 != 0; i++)
            if (Take(1)[0] != 0)
                throw new FormatException("XDR padding is not zero");
    }

    // An arm of the protocol this stand-in does not carry.
    public static NotSupportedException Unsupported(string type, int discriminant) =>
        new($"{type} arm {discriminant} is not supported by this Stellar SDK stand-in");
}

public static class TransactionEnvelopeXdr
{
    public static string EncodeToBase64(TransactionEnvelope envelope)
    {
        using var stream = new MemoryStream();
        TransactionEnvelope.Encode(new XdrWriter(stream), envelope);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// A V0 or fee-bump envelope comes back as an empty arm with its body left unread, and any
    /// discriminant other than 0, 2 or 5 throws NotSupportedException. A full SDK decodes every
    /// envelope type in full.
    /// </summary>
    internal static TransactionEnvelope DecodeFromBase64(string base64) =>
        TransactionEnvelope.Decode(XdrReader.FromBase64(base64));
}

public static class LedgerKeyXdr
{
    public static string EncodeToBase64(LedgerKey key)
    {
        using var stream = new MemoryStream();
        LedgerKey.Encode(new XdrWriter(stream), key);
        return Convert.ToBase64String(stream.ToArray());
    }
}

public static class LiquidityPoolParametersXdr
{
    public static void Encode(XdrWriter writer, LiquidityPoolParameters parameters) =>
        LiquidityPoolParameters.Encode(writer, parameters);
}

public static class TransactionResultXdr
{
    public static TransactionResult DecodeFromBase64(string base64) =>
        TransactionResult.Decode(XdrReader.FromBase64(base64));
}
