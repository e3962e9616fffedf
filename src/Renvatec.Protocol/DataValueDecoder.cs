/*
 * Turns a run of register bytes into a list of typed values, taking one, two or four registers per
 * value by type, then applies scale and offset and records each value's starting address and
 * register hex. Registers are first read big-endian. 32-bit types then go through RegisterCodec
 * with the chosen byte order, and 64-bit types are rearranged by Get64Bytes. Trailing registers
 * that cannot fill a whole value are dropped.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Renvatec.Protocol;

/// <summary>
/// The 16-bit types span one register, the 32-bit types two and the 64-bit types four, which is the
/// step used in Decode.
/// </summary>
public enum DisplayDataType { UInt16, Int16, UInt32, Int32, Float32, UInt64, Int64, Float64 }

/// <summary>
/// Abcd comes first, so an unset order reads as the big-endian wire order.
/// </summary>
public enum ByteOrder { Abcd, Badc, Cdab, Dcba }

/// <summary>
/// Address is the start address plus the register index of the value's first register.
/// </summary>
public sealed record DecodedDataValue(
    int Address,
    string RawHex,
    double NumericValue,
    string DisplayValue);

public static class DataValueDecoder
{
    public static IReadOnlyList<DecodedDataValue> Decode(
        ReadOnlySpan<byte> data,
        ushort startAddress,
        DisplayDataType type,
        ByteOrder byteOrder,
        double scale,
        double offset)
    {
        if (!double.IsFinite(scale) || !double.IsFinite(offset))
        {
            throw new ArgumentOutOfRangeException(nameof(scale));
        }

        if ((data.Length % 2) != 0)
        {
            throw new ArgumentException("Register data length must be even.", nameof(data));
        }

        // Each register is read big-endian. The byte order only rearranges bytes across the
        // registers that make up one value.
        var registers = new ushort[data.Length / 2];
        for (var index = 0; index < registers.Length; index++)
        {
            registers[index] = BinaryPrimitives.ReadUInt16BigEndian(
                data.Slice(index * 2, 2));
        }

        // Example: 10 bytes is five registers. Float32 steps by two and yields values at indexes 0
        // and 2, and register 4 is left over and dropped.
        var step = type switch
        {
            DisplayDataType.UInt16 or DisplayDataType.Int16 => 1,
            DisplayDataType.UInt32 or DisplayDataType.Int32 or DisplayDataType.Float32 => 2,
            _ => 4
        };

        var decoded = new List<DecodedDataValue>(registers.Length / step);
        for (var index = 0; index + step <= registers.Length; index += step)
        {
            // Each type is widened to double before scaling.
            double raw = type switch
            {
                DisplayDataType.UInt16 => registers[index],
                DisplayDataType.Int16 => unchecked((short)registers[index]),
                DisplayDataType.UInt32 => unchecked((uint)RegisterCodec.ToInt32(registers.AsSpan(index, 2), byteOrder)),
                DisplayDataType.Int32 => RegisterCodec.ToInt32(registers.AsSpan(index, 2), byteOrder),
                DisplayDataType.Float32 => RegisterCodec.ToSingle(registers.AsSpan(index, 2), byteOrder),
                DisplayDataType.UInt64 => BinaryPrimitives.ReadUInt64BigEndian(Get64Bytes(registers.AsSpan(index, 4), byteOrder)),
                DisplayDataType.Int64 => BinaryPrimitives.ReadInt64BigEndian(Get64Bytes(registers.AsSpan(index, 4), byteOrder)),
                DisplayDataType.Float64 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(Get64Bytes(registers.AsSpan(index, 4), byteOrder))),
                _ => throw new ArgumentOutOfRangeException(nameof(type))
            };
            var value = (raw * scale) + offset;
            // Shows registers in wire order regardless of byte order, for example "4148 0000".
            var rawText = string.Join(" ", registers.Skip(index).Take(step).Select(register => $"{register:X4}"));
            // Address is an int, so startAddress plus index can pass 65535 without wrapping. The
            // display text always uses G9.
            decoded.Add(new DecodedDataValue(
                startAddress + index,
                rawText,
                value,
                value.ToString("G9", CultureInfo.InvariantCulture)));
        }

        return decoded;
    }

    /// <summary>
    /// Lays the four registers out big-endian as bytes A through H, then rearranges them into ABCD
    /// order for a big-endian read. This is the same mapping as Reorder's eight-byte branch in
    /// DataPointMultiParser.
    /// </summary>
    private static byte[] Get64Bytes(ReadOnlySpan<ushort> registers, ByteOrder order)
    {
        var raw = new byte[8];
        for (var index = 0; index < 4; index++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(raw.AsSpan(index * 2), registers[index]);
        }
        return order switch
        {
            ByteOrder.Abcd => raw,
            ByteOrder.Badc => [raw[1], raw[0], raw[3], raw[2], raw[5], raw[4], raw[7], raw[6]],
            ByteOrder.Cdab => [raw[4], raw[5], raw[6], raw[7], raw[0], raw[1], raw[2], raw[3]],
            ByteOrder.Dcba => raw.Reverse().ToArray(),
            _ => throw new ArgumentOutOfRangeException(nameof(order))
        };
    }
}
