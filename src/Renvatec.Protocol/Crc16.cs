/*
 * Computes the Modbus RTU CRC-16 (reflected polynomial 0xA001, start 0xFFFF, no final XOR) and
 * checks that a frame ends with that CRC, low byte first.
 */
namespace Renvatec.Protocol;

public static class Crc16
{
    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (ushort)((crc & 1) != 0
                    ? (crc >> 1) ^ 0xA001
                    : crc >> 1);
            }
        }

        return crc;
    }

    public static bool IsValid(ReadOnlySpan<byte> frame)
    {
        // Needs at least two data bytes ahead of the two CRC bytes.
        if (frame.Length < 4)
        {
            return false;
        }

        var expected = Compute(frame[..^2]);
        return frame[^2] == (byte)expected
            && frame[^1] == (byte)(expected >> 8);
    }
}
