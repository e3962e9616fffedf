/*
 * Turns a decimal text value into the 16-bit registers that hold it on the device. The text is
 * parsed and mapped back from engineering units through (value − offset) / scale. The result is
 * checked against the target type, either as an exact integer within range or as a finite float.
 * It is then written as big-endian bytes, rearranged to the requested byte order, and split into
 * big-endian register words. RegisterWidth gives the register count of each type, which matches
 * the length of the array that EncodeEngineeringValue returns.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Renvatec.Protocol;

public static class DataValueEncoder
{
    /// <summary>
    /// Each register holds two bytes, so the width is the type's byte size divided by two: 16-bit
    /// types take 1 register, 32-bit types 2 and 64-bit types 4.
    /// </summary>
    public static int RegisterWidth(DisplayDataType type) => type switch
    {
        DisplayDataType.UInt16 or DisplayDataType.Int16 => 1,
        DisplayDataType.UInt32 or DisplayDataType.Int32 or DisplayDataType.Float32 => 2,
        DisplayDataType.UInt64 or DisplayDataType.Int64 or DisplayDataType.Float64 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>
    /// Every validation runs before any bytes are built, so a bad input, scale, offset or
    /// out-of-range result throws an exception and never returns a partial array.
    /// </summary>
    public static ushort[] EncodeEngineeringValue(
        string input, DisplayDataType type, ByteOrder byteOrder, double scale, double offset)
    {
        // Parsing uses the invariant culture, so only '.' is accepted as the decimal separator.
        // NumberStyles.Float accepts a sign and an exponent but not thousands separators, and text
        // that parses to infinity or NaN is rejected here.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var engineering)
            || !double.IsFinite(engineering))
        {
            throw new ArgumentException("请输入有效数值，使用小数点作为小数分隔符。", nameof(input));
        }

        // A zero scale would make the division below infinite or NaN, so it is refused up front.
        if (!double.IsFinite(scale) || scale == 0)
        {
            throw new ArgumentException("Scale 必须是非零有限数值。", nameof(scale));
        }
        if (!double.IsFinite(offset))
        {
            throw new ArgumentException("Offset 必须是有限数值。", nameof(offset));
        }

        // For example, input "12" with offset 2 and scale 0.5 gives (12 − 2) / 0.5 = 20.
        var raw = (engineering - offset) / scale;
        // Finite inputs can still overflow, for example a large value divided by a very small
        // scale.
        if (!double.IsFinite(raw))
        {
            throw new ArgumentOutOfRangeException(nameof(input), "反向换算结果超出范围。");
        }

        // Integer types go through ToInteger, which returns an integral double already inside the
        // type's range, so each cast is exact.
        var bytes = type switch
        {
            DisplayDataType.UInt16 => UInt16Bytes((ushort)ToInteger(raw, ushort.MinValue, ushort.MaxValue, "UInt16")),
            DisplayDataType.Int16 => Int16Bytes((short)ToInteger(raw, short.MinValue, short.MaxValue, "Int16")),
            DisplayDataType.UInt32 => UInt32Bytes((uint)ToInteger(raw, uint.MinValue, uint.MaxValue, "UInt32")),
            DisplayDataType.Int32 => Int32Bytes((int)ToInteger(raw, int.MinValue, int.MaxValue, "Int32")),
            DisplayDataType.Float32 => Float32Bytes(ToFiniteSingle(raw)),
            DisplayDataType.UInt64 => UInt64Bytes((ulong)ToInteger(raw, ulong.MinValue, ulong.MaxValue, "UInt64")),
            DisplayDataType.Int64 => Int64Bytes((long)ToInteger(raw, long.MinValue, long.MaxValue, "Int64")),
            DisplayDataType.Float64 => Float64Bytes(raw),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };

        // With 2-byte types the order is ignored, and ApplyOrder returns the array unchanged.
        var ordered = ApplyOrder(bytes, byteOrder);
        var registers = new ushort[ordered.Length / 2];
        for (var i = 0; i < registers.Length; i++)
        {
            // Consecutive byte pairs become registers, high byte first. Float32 1.0 is 3F 80 00
            // 00: Abcd gives [0x3F80, 0x0000] and Cdab gives [0x0000, 0x3F80].
            registers[i] = BinaryPrimitives.ReadUInt16BigEndian(ordered.AsSpan(i * 2, 2));
        }
        return registers;
    }

    /// <summary>
    /// The value must be within a relative tolerance of a whole number. For example,
    /// 20.0000000000001 rounds to 20 and passes, while 2.5 is off by 0.5 and throws instead of
    /// being rounded.
    /// </summary>
    private static double ToInteger(double value, double minimum, double maximum, string type)
    {
        var rounded = Math.Round(value);
        // The tolerance grows with magnitude, max(1, |value|) × 1e-12, because large doubles
        // cannot represent small fractions. Below magnitude 1 it stays fixed at 1e-12.
        var tolerance = Math.Max(1, Math.Abs(value)) * 1e-12;
        if (Math.Abs(value - rounded) > tolerance)
        {
            throw new ArgumentException(type + " 的反向换算结果必须是整数。");
        }
        // For the 64-bit types the upper bounds are doubles that round up to 2^64 and 2^63, one
        // past the largest value, so a rounded value equal to such a bound is out of range too.
        if (rounded < minimum || rounded > maximum || (maximum >= long.MaxValue && rounded == maximum))
        {
            throw new ArgumentOutOfRangeException(nameof(value), type + " 数值超出允许范围。");
        }
        // The returned value is the rounded one, so the near-integer residue allowed by the
        // tolerance is discarded.
        return rounded;
    }

    /// <summary>
    /// Narrowing to float rounds to the nearest single-precision value. Only a result that becomes
    /// infinite, because it lies beyond the float range, is rejected.
    /// </summary>
    private static float ToFiniteSingle(double value)
    {
        var result = (float)value;
        if (!float.IsFinite(result))
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Float32 数值超出允许范围。");
        }
        return result;
    }

    private static byte[] UInt16Bytes(ushort value) { var data = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(data, value); return data; }
    private static byte[] Int16Bytes(short value) { var data = new byte[2]; BinaryPrimitives.WriteInt16BigEndian(data, value); return data; }
    private static byte[] UInt32Bytes(uint value) { var data = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(data, value); return data; }
    private static byte[] Int32Bytes(int value) { var data = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(data, value); return data; }
    /// <summary>
    /// The IEEE 754 bit pattern is written as an integer, so the float's bytes go out most
    /// significant first like the integer types.
    /// </summary>
    private static byte[] Float32Bytes(float value) { var data = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(data, BitConverter.SingleToInt32Bits(value)); return data; }
    private static byte[] UInt64Bytes(ulong value) { var data = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(data, value); return data; }
    private static byte[] Int64Bytes(long value) { var data = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(data, value); return data; }
    private static byte[] Float64Bytes(double value) { var data = new byte[8]; BinaryPrimitives.WriteInt64BigEndian(data, BitConverter.DoubleToInt64Bits(value)); return data; }

    /// <summary>
    /// The input is big-endian (Abcd). Badc swaps bytes within each 16-bit word. Cdab swaps the two
    /// halves, 16-bit words for 4 bytes and 32-bit halves for 8 bytes. Dcba reverses every byte.
    /// </summary>
    private static byte[] ApplyOrder(byte[] source, ByteOrder order)
    {
        // A single register has no word order to change, so every order value returns it as is.
        if (source.Length == 2)
        {
            return source;
        }

        // With 8 bytes 01..08: Badc gives 02 01 04 03 06 05 08 07, Cdab gives 05 06 07 08 01 02 03
        // 04, and Dcba gives 08 07 ... 01. Unknown order values throw.
        return (source.Length, order) switch
        {
            (_, ByteOrder.Abcd) => source,
            (_, ByteOrder.Badc) => source.Chunk(2).SelectMany(pair => pair.Reverse()).ToArray(),
            (4, ByteOrder.Cdab) => [source[2], source[3], source[0], source[1]],
            (8, ByteOrder.Cdab) => [source[4], source[5], source[6], source[7], source[0], source[1], source[2], source[3]],
            (_, ByteOrder.Dcba) => source.Reverse().ToArray(),
            _ => throw new ArgumentOutOfRangeException(nameof(order))
        };
    }
}
