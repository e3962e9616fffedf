/*
 * Decides whether received bytes satisfy an expected pattern under one of four modes. With an
 * empty expectation, Prefix accepts anything and Contains accepts nothing.
 */
namespace Renvatec.Application;

public enum SerialMatchMode { Exact, Prefix, Contains, Masked }

public static class SerialResponseMatcher
{
    public static bool IsMatch(ReadOnlySpan<byte> actual, ReadOnlySpan<byte> expected, SerialMatchMode mode,
        ReadOnlySpan<byte> mask = default) => mode switch
        {
            SerialMatchMode.Exact => actual.SequenceEqual(expected),
            SerialMatchMode.Prefix => actual.StartsWith(expected),
            SerialMatchMode.Contains => Contains(actual, expected),
            SerialMatchMode.Masked => Masked(actual, expected, mask),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

    private static bool Contains(ReadOnlySpan<byte> actual, ReadOnlySpan<byte> expected)
    {
        if (expected.Length == 0) return false;
        // Slides a window across actual; when actual is shorter than expected, the bound is
        // negative and the loop never runs.
        for (int index = 0; index <= actual.Length - expected.Length; index++)
            if (actual.Slice(index, expected.Length).SequenceEqual(expected)) return true;
        return false;
    }

    private static bool Masked(ReadOnlySpan<byte> actual, ReadOnlySpan<byte> expected, ReadOnlySpan<byte> mask)
    {
        // Unequal lengths throw rather than return false, so callers must give all three buffers
        // the same length.
        if (actual.Length != expected.Length || mask.Length != expected.Length)
            throw new ArgumentException("掩码、期望报文和实际报文长度必须一致。");
        for (int index = 0; index < actual.Length; index++)
            if ((actual[index] & mask[index]) != (expected[index] & mask[index])) return false;
        return true;
    }
}
