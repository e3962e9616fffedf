/*
 * Converts between typed text and raw serial bytes in three notations: Hex (byte pairs with
 * optional separators), plain Ascii, and Mixed, where printable ASCII stands for itself and
 * escapes give control or binary bytes. Parse and Format dispatch on the format. FormatMixed
 * writes backslash and non-printables as \xNN, so ParseEscaped reads its output back to the same
 * bytes, except empty data, which ParseEscaped rejects.
 */
using System.Globalization;

namespace Renvatec.Application;

public enum SerialPayloadFormat { Hex, Ascii, Mixed }

public static class SerialPayloadCodec
{
    public static byte[] Parse(string text, SerialPayloadFormat format) => format switch
    {
        SerialPayloadFormat.Hex => ParseHex(text),
        SerialPayloadFormat.Ascii => System.Text.Encoding.ASCII.GetBytes(text),
        SerialPayloadFormat.Mixed => ParseEscaped(text),
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    public static string Format(ReadOnlySpan<byte> data, SerialPayloadFormat format) => format switch
    {
        SerialPayloadFormat.Hex => string.Join(" ",
            Convert.ToHexString(data).Chunk(2).Select(static chunk => new string(chunk))),
        SerialPayloadFormat.Ascii => System.Text.Encoding.ASCII.GetString(data),
        SerialPayloadFormat.Mixed => FormatMixed(data),
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };

    private static byte[] ParseHex(string text)
    {
        // Spaces, '-' and ':' are dropped first, so "01-ab:FF" and "01 AB FF" parse to the same
        // three bytes.
        string compact = new(text.Where(character => !char.IsWhiteSpace(character) && character is not ('-' or ':')).ToArray());
        if (compact.Length == 0 || compact.Length % 2 != 0)
            throw new ArgumentException("十六进制内容必须包含完整字节。");
        try { return Convert.FromHexString(compact); }
        catch (FormatException) { throw new ArgumentException("内容包含无效十六进制字符。"); }
    }

    private static byte[] ParseEscaped(string text)
    {
        List<byte> buffer = [];
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            if (character != '\\')
            {
                if (character > 0x7f)
                    throw new ArgumentException("混合模式普通字符必须是 ASCII；二进制字节请使用 \\xNN。");
                buffer.Add((byte)character);
                continue;
            }
            // Moves onto the character after the backslash; a lone backslash at the end of the
            // text is rejected.
            if (++index >= text.Length) throw new ArgumentException("转义符后缺少内容。");
            switch (text[index])
            {
                case 'r': buffer.Add(0x0d); break;
                case 'n': buffer.Add(0x0a); break;
                case 't': buffer.Add(0x09); break;
                case '\\': buffer.Add(0x5c); break;
                case 'x':
                    // Here index sits on 'x', and both hex digits must follow it: "\x4" fails,
                    // while "\x4f" gives 0x4F.
                    if (index + 2 >= text.Length ||
                        !byte.TryParse(text.AsSpan(index + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte value))
                        throw new ArgumentException("\\x 后必须填写两个十六进制字符。");
                    buffer.Add(value);
                    // Skips the two digits; the loop's own increment then steps past them.
                    index += 2;
                    break;
                default:
                    throw new ArgumentException($"不支持的转义序列 \\{text[index]}。");
            }
        }
        if (buffer.Count == 0) throw new ArgumentException("报文不能为空。");
        return buffer.ToArray();
    }

    private static string FormatMixed(ReadOnlySpan<byte> data)
    {
        System.Text.StringBuilder builder = new();
        foreach (byte value in data)
            if (value is >= 0x20 and <= 0x7e && value != 0x5c) builder.Append((char)value);
            else builder.Append($"\\x{value:X2}");
        return builder.ToString();
    }
}
