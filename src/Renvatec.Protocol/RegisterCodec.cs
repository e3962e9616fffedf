using System.Buffers.Binary;

namespace Renvatec.Protocol;

/// <summary>
/// Reads a 32-bit value from two registers laid out big-endian (ABCD) and then reordered with the
/// same permutation DataValueEncoder applies; each permutation is its own inverse, so an encoded
/// value decodes back.
/// </summary>
public static class RegisterCodec
{
    public static int ToInt32(ReadOnlySpan<ushort> registers, ByteOrder order)
    {
        if (registers.Length != 2)
        {
            throw new ArgumentException("A 32-bit value needs two registers.", nameof(registers));
        }

        Span<byte> raw = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(raw, registers[0]);
        BinaryPrimitives.WriteUInt16BigEndian(raw[2..], registers[1]);
        Span<byte> ordered = order switch
        {
            ByteOrder.Abcd => [raw[0], raw[1], raw[2], raw[3]],
            ByteOrder.Badc => [raw[1], raw[0], raw[3], raw[2]],
            ByteOrder.Cdab => [raw[2], raw[3], raw[0], raw[1]],
            ByteOrder.Dcba => [raw[3], raw[2], raw[1], raw[0]],
            _ => throw new ArgumentOutOfRangeException(nameof(order))
        };
        return BinaryPrimitives.ReadInt32BigEndian(ordered);
    }

    public static float ToSingle(ReadOnlySpan<ushort> registers, ByteOrder order) =>
        BitConverter.Int32BitsToSingle(ToInt32(registers, order));
}
