/*
 * Decodes one register window as every supported type and byte order at once, giving one result
 * row per definition so a user can compare readings side by side. BuildDefinitions yields two
 * single-register rows plus six wider types times four orders, 26 rows in all, and ColumnKeys
 * exposes those keys in the order Parse emits rows. Every row reads from the same register offset,
 * and a row too wide for the remaining data comes back unavailable instead of failing the whole
 * parse. The numeric value and register hex come from DataValueDecoder, while the text is decoded
 * again here from the reordered bytes.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Renvatec.Protocol;

public sealed record PointParseResult(
    string Key,
    DisplayDataType DataType,
    ByteOrder? ByteOrder,
    int RegisterCount,
    string RawHex,
    string RawValue,
    string EngineeringValue,
    double? NumericValue,
    bool IsAvailable,
    string Status);

public static class DataPointMultiParser
{
    /// <summary>
    /// Built from the same definitions as Parse, so index i here names row i of every Parse result.
    /// </summary>
    public static IReadOnlyList<string> ColumnKeys { get; } = BuildDefinitions().Select(item => item.Key).ToArray();

    public static IReadOnlyList<PointParseResult> Parse(ReadOnlySpan<byte> registerData, int registerOffset, double scale, double offset)
    {
        if ((registerData.Length % 2) != 0)
        {
            throw new ArgumentException("Register data length must be even.", nameof(registerData));
        }
        if (registerOffset < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(registerOffset));
        }
        if (!double.IsFinite(scale) || !double.IsFinite(offset))
        {
            throw new ArgumentOutOfRangeException(nameof(scale));
        }

        var results = new List<PointParseResult>();
        foreach (var definition in BuildDefinitions())
        {
            var width = DataValueEncoder.RegisterWidth(definition.Type);
            // Checked, so a huge register offset throws OverflowException instead of wrapping to a
            // negative byte offset.
            var byteOffset = checked(registerOffset * 2);
            var byteCount = width * 2;
            // Written as a subtraction so the bounds check cannot overflow. Example: 8 bytes of
            // data, offset 3 gives byte 6, and a Float32 needs 4 bytes; 8 - 6 = 2 < 4, so that row
            // is marked unavailable and reports the register count it needed.
            if (byteOffset > registerData.Length || registerData.Length - byteOffset < byteCount)
            {
                results.Add(new PointParseResult(definition.Key, definition.Type, definition.Order, width, "--", "--", "--", null, false, $"数据不足：需要 {width} 个寄存器"));
                continue;
            }

            var source = registerData.Slice(byteOffset, byteCount);
            // Decodes with scale 1 and offset 0 so scaling happens once, below. The slice is
            // exactly one value wide, so Decode returns one item. A null order becomes Abcd, which
            // the 16-bit types never consult.
            var decoded = DataValueDecoder.Decode(source, 0, definition.Type, definition.Order.GetValueOrDefault(), 1, 0)[0];
            // Example: raw 1234 with scale 0.1 and offset 0 gives an engineering value of about
            // 123.4.
            var engineering = (decoded.NumericValue * scale) + offset;
            var rawText = DecodeRawText(source, definition.Type, definition.Order.GetValueOrDefault());
            // With identity scaling the exact integer or float text is shown, so 64-bit integers
            // above 2^53 are not rounded through a double. Otherwise the engineering double is
            // printed with G17.
            var text = scale == 1d && offset == 0d
                ? rawText
                : engineering.ToString("G17", CultureInfo.InvariantCulture);
            results.Add(new PointParseResult(
                definition.Key,
                definition.Type,
                definition.Order,
                width,
                "0x" + decoded.RawHex,
                rawText,
                text,
                engineering,
                true,
                "可用"));
        }

        return results;
    }

    /// <summary>
    /// Keys combine type and upper-cased order, for example "Float32_CDAB". The list is rebuilt on
    /// each call.
    /// </summary>
    private static IReadOnlyList<(string Key, DisplayDataType Type, ByteOrder? Order)> BuildDefinitions()
    {
        var list = new List<(string Key, DisplayDataType Type, ByteOrder? Order)>();
        list.Add(("UInt16", DisplayDataType.UInt16, null));
        list.Add(("Int16", DisplayDataType.Int16, null));

        foreach (var type in new[] { DisplayDataType.UInt32, DisplayDataType.Int32, DisplayDataType.Float32, DisplayDataType.UInt64, DisplayDataType.Int64, DisplayDataType.Float64 })
        {
            foreach (var order in Enum.GetValues<ByteOrder>())
            {
                list.Add(($"{type}_{order.ToString().ToUpperInvariant()}", type, order));
            }
        }

        return list;
    }

    /// <summary>
    /// Reorders the bytes into big-endian ABCD order so a single big-endian read works for every
    /// order. G9 and G17 print enough digits to round-trip float and double.
    /// </summary>
    private static string DecodeRawText(ReadOnlySpan<byte> source, DisplayDataType type, ByteOrder order)
    {
        var ordered = Reorder(source, order);
        return type switch
        {
            DisplayDataType.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(ordered).ToString(CultureInfo.InvariantCulture),
            DisplayDataType.Int16 => BinaryPrimitives.ReadInt16BigEndian(ordered).ToString(CultureInfo.InvariantCulture),
            DisplayDataType.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(ordered).ToString(CultureInfo.InvariantCulture),
            DisplayDataType.Int32 => BinaryPrimitives.ReadInt32BigEndian(ordered).ToString(CultureInfo.InvariantCulture),
            DisplayDataType.Float32 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(ordered)).ToString("G9", CultureInfo.InvariantCulture),
            DisplayDataType.UInt64 => BinaryPrimitives.ReadUInt64BigEndian(ordered).ToString(CultureInfo.InvariantCulture),
            DisplayDataType.Int64 => BinaryPrimitives.ReadInt64BigEndian(ordered).ToString(CultureInfo.InvariantCulture),
            DisplayDataType.Float64 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(ordered)).ToString("G17", CultureInfo.InvariantCulture),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
    }

    /// <summary>
    /// Returns a copy, so the caller's span is never modified. Two-byte values ignore the order.
    /// Example for four bytes 01 02 03 04: Badc gives 02 01 04 03, Cdab gives 03 04 01 02, Dcba
    /// gives 04 03 02 01. In the eight-byte branch Cdab swaps the two four-byte halves.
    /// </summary>
    private static byte[] Reorder(ReadOnlySpan<byte> source, ByteOrder order)
    {
        var bytes = source.ToArray();
        if (bytes.Length == 2)
        {
            return bytes;
        }
        return bytes.Length == 4
            ? order switch
            {
                ByteOrder.Abcd => bytes,
                ByteOrder.Badc => [bytes[1], bytes[0], bytes[3], bytes[2]],
                ByteOrder.Cdab => [bytes[2], bytes[3], bytes[0], bytes[1]],
                ByteOrder.Dcba => bytes.Reverse().ToArray(),
                _ => throw new ArgumentOutOfRangeException(nameof(order))
            }
            : order switch
            {
                ByteOrder.Abcd => bytes,
                ByteOrder.Badc => [bytes[1], bytes[0], bytes[3], bytes[2], bytes[5], bytes[4], bytes[7], bytes[6]],
                ByteOrder.Cdab => [bytes[4], bytes[5], bytes[6], bytes[7], bytes[0], bytes[1], bytes[2], bytes[3]],
                ByteOrder.Dcba => bytes.Reverse().ToArray(),
                _ => throw new ArgumentOutOfRangeException(nameof(order))
            };
    }
}
