/*
 * Tests the rule helpers with direct calls. One group maps a read result or an exception to a
 * data-quality grade. Another checks how an alarm tracker turns per-tag level changes into
 * transitions. The last two cover Modbus address conversion between display modes and protocol
 * offsets, and the parsing, formatting and matching of serial payloads. No transport or timing is
 * involved. Only the alarm test depends on call order, because the tracker keeps the last level of
 * each tag between Evaluate calls.
 */
using System.Net.Sockets;
using System.Text;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Tests;

public class DataQualityTests
{
    [Fact]
    public void A_read_result_is_classified_by_what_went_wrong()
    {
        // A reply with no exception code grades as Good. The same function refused with
        // IllegalDataAddress grades as ExceptionResponse, not as a link failure.
        var ok = new ModbusResponse(1, ModbusFunction.ReadHoldingRegisters, [0, 1]);
        var refused = new ModbusResponse(1, ModbusFunction.ReadHoldingRegisters, [], ModbusExceptionCode.IllegalDataAddress);
        Assert.Equal(DataQuality.Good, DataQualityClassifier.FromResult(new RequestResult(ok, null, TimeSpan.Zero)));
        Assert.Equal(DataQuality.ExceptionResponse, DataQualityClassifier.FromResult(new RequestResult(refused, null, TimeSpan.Zero)));
        // A result that carries neither a response nor an error falls to Unknown.
        Assert.Equal(DataQuality.Unknown, DataQualityClassifier.FromResult(new RequestResult(null, null, TimeSpan.Zero)));

        Assert.Equal(DataQuality.Timeout, DataQualityClassifier.FromException(new TimeoutException()));
        // Cancellation of a task is graded like a timeout.
        Assert.Equal(DataQuality.Timeout, DataQualityClassifier.FromException(new TaskCanceledException()));
        Assert.Equal(DataQuality.Disconnected, DataQualityClassifier.FromException(new IOException()));
        Assert.Equal(DataQuality.InvalidData, DataQualityClassifier.FromException(new FormatException()));
        // A protocol exception is not graded as invalid data; it stays Unknown.
        Assert.Equal(DataQuality.Unknown, DataQualityClassifier.FromException(new ModbusProtocolException("bad")));
        // The inner exception is looked at: a SocketException wrapped in a plain Exception grades
        // as Disconnected, while a plain Exception with no inner one stays Unknown.
        Assert.Equal(DataQuality.Disconnected, DataQualityClassifier.FromException(new Exception("wrapper", new SocketException())));
        Assert.Equal(DataQuality.Unknown, DataQualityClassifier.FromException(new Exception("plain")));
    }
}

public class AlarmTests
{
    [Fact]
    public void Level_changes_become_activations_and_recoveries()
    {
        // Each Evaluate below depends on the levels stored by the calls before it, so the order of
        // the steps matters.
        var tracker = new AlarmStateTracker();
        var now = DateTimeOffset.UtcNow;

        // Normal on a tag never seen before yields nothing, so an unseen tag starts out as Normal.
        Assert.Empty(tracker.Evaluate("t1", AlarmLevel.Normal, now));
        var low = Assert.Single(tracker.Evaluate("t1", AlarmLevel.Low, now));
        Assert.Equal((AlarmLevel.Normal, AlarmLevel.Low, AlarmTransitionKind.Activated), (low.Previous, low.Current, low.Kind));
        // Repeating the level already stored yields no transition.
        Assert.Empty(tracker.Evaluate("t1", AlarmLevel.Low, now));

        // Going from Low straight to High gives two transitions in order: Low recovers, then High
        // activates.
        var swap = tracker.Evaluate("t1", AlarmLevel.High, now);
        Assert.Equal([AlarmTransitionKind.Recovered, AlarmTransitionKind.Activated], swap.Select(item => item.Kind));
        Assert.Equal([AlarmLevel.Low, AlarmLevel.High], new[] { swap[0].Previous, swap[1].Current });

        Assert.Equal(AlarmTransitionKind.Recovered, Assert.Single(tracker.Evaluate("t1", AlarmLevel.Normal, now)).Kind);
        // Tags are tracked apart, so t2 starts from Normal even though t1 has history.
        Assert.Single(tracker.Evaluate("t2", AlarmLevel.High, now));
        // After Clear, the same High on t2 is reported again, which shows that Clear forgets the
        // stored levels.
        tracker.Clear();
        Assert.Single(tracker.Evaluate("t2", AlarmLevel.High, now));
        // A tag made only of whitespace is refused.
        Assert.Throws<ArgumentException>(() => tracker.Evaluate(" ", AlarmLevel.High, now));
    }
}

public class AddressFormatTests
{
    [Fact]
    public void Addresses_convert_between_display_modes_and_protocol()
    {
        // Traditional 40010 for holding registers drops the 4 prefix and subtracts one: 0010 gives
        // 10, which gives offset 9. OneBased trims the text and subtracts one. ProtocolZeroBased
        // takes the number unchanged.
        Assert.Equal(9, ModbusAddressFormatter.Parse("40010", AddressDisplayMode.Traditional, ModbusFunction.ReadHoldingRegisters));
        Assert.Equal(9, ModbusAddressFormatter.Parse(" 10 ", AddressDisplayMode.OneBased, ModbusFunction.ReadHoldingRegisters));
        Assert.Equal(9, ModbusAddressFormatter.Parse("9", AddressDisplayMode.ProtocolZeroBased, ModbusFunction.ReadCoils));
        Assert.Equal("40010", ModbusAddressFormatter.Format(9, AddressDisplayMode.Traditional, ModbusFunction.WriteSingleRegister));
        // The Traditional prefix follows the function: 0 for coils, 1 for discrete inputs, 3 for
        // input registers, and 4 for holding-register reads and writes. The result is padded to
        // five digits, so offset 4 on coils gives 00005.
        Assert.Equal("00005", ModbusAddressFormatter.Format(4, AddressDisplayMode.Traditional, ModbusFunction.ReadCoils));
        Assert.Equal("10001", ModbusAddressFormatter.Format(0, AddressDisplayMode.Traditional, ModbusFunction.ReadDiscreteInputs));
        Assert.Equal("30003", ModbusAddressFormatter.Format(2, AddressDisplayMode.Traditional, ModbusFunction.ReadInputRegisters));
        Assert.Equal("1", ModbusAddressFormatter.Format(0, AddressDisplayMode.OneBased, ModbusFunction.ReadCoils));
    }

    [Fact]
    public void Addresses_outside_the_range_are_refused()
    {
        // OneBased 0 and Traditional 30000 (the prefix with register 0) would both map to offset
        // -1. 65536 is past the 16-bit range. Text that is not a number, such as 4x0010, throws a
        // plain ArgumentException instead.
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusAddressFormatter.Parse("0", AddressDisplayMode.OneBased, ModbusFunction.ReadCoils));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusAddressFormatter.Parse("30000", AddressDisplayMode.Traditional, ModbusFunction.ReadInputRegisters));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusAddressFormatter.Parse("65536", AddressDisplayMode.ProtocolZeroBased, ModbusFunction.ReadCoils));
        Assert.Throws<ArgumentException>(() => ModbusAddressFormatter.Parse("4x0010", AddressDisplayMode.Traditional, ModbusFunction.ReadHoldingRegisters));
        // Format refuses 65536, one past the highest 16-bit offset.
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusAddressFormatter.Format(65536, AddressDisplayMode.OneBased, ModbusFunction.ReadCoils));
    }
}

public class SerialPayloadTests
{
    [Fact]
    public void Payload_text_parses_and_formats_in_each_format()
    {
        // Hex accepts '-', ':' and space as separators, in either letter case.
        Assert.Equal(new byte[] { 0x0A, 0x1B, 0x2C, 0x3D }, SerialPayloadCodec.Parse("0A-1B:2c 3D", SerialPayloadFormat.Hex));
        // Mixed takes literal characters plus the escapes \r, \n, \t, \\ and \x followed by
        // exactly two hex digits.
        Assert.Equal(new byte[] { 0x41, 0x0D, 0x0A, 0x09, 0x7F, 0x5C }, SerialPayloadCodec.Parse(@"A\r\n\t\x7F\\", SerialPayloadFormat.Mixed));
        Assert.Equal("AB"u8.ToArray(), SerialPayloadCodec.Parse("AB", SerialPayloadFormat.Ascii));
        // Empty Ascii text gives an empty payload. Whitespace-only Hex and empty Mixed text are
        // refused further down.
        Assert.Empty(SerialPayloadCodec.Parse("", SerialPayloadFormat.Ascii));

        Assert.Equal("0A 1B", SerialPayloadCodec.Format(new byte[] { 0x0A, 0x1B }, SerialPayloadFormat.Hex));
        // Mixed formatting keeps printable characters such as A and ~ as they are, but writes the
        // control byte and the backslash as \xHH, a form Mixed parsing reads back.
        Assert.Equal(@"A\x0D\x5C~", SerialPayloadCodec.Format(new byte[] { 0x41, 0x0D, 0x5C, 0x7E }, SerialPayloadFormat.Mixed));
        Assert.Equal("OK", SerialPayloadCodec.Format(Encoding.ASCII.GetBytes("OK"), SerialPayloadFormat.Ascii));
    }

    [Fact]
    public void Malformed_payload_text_is_refused()
    {
        // Refused in turn: an odd number of digits, letters that are not hex, and text with no
        // bytes at all.
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse("ABC", SerialPayloadFormat.Hex));
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse("GG", SerialPayloadFormat.Hex));
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse(" ", SerialPayloadFormat.Hex));
        // \x needs two hex digits directly after it. A lone trailing backslash, an unknown escape
        // such as \q, and non-ASCII characters are all refused.
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse(@"\x4", SerialPayloadFormat.Mixed));
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse(@"\x 4", SerialPayloadFormat.Mixed));
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse(@"A\", SerialPayloadFormat.Mixed));
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse(@"\q", SerialPayloadFormat.Mixed));
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse("温度", SerialPayloadFormat.Mixed));
        // Unlike Ascii, Mixed refuses empty text.
        Assert.Throws<ArgumentException>(() => SerialPayloadCodec.Parse("", SerialPayloadFormat.Mixed));
    }

    [Fact]
    public void Responses_match_by_mode()
    {
        byte[] actual = [0x01, 0x03, 0x02, 0x00, 0x2A];
        // Exact needs equal length. Prefix checks only the start. Contains needs the expected
        // bytes as one run in order, and an empty expectation never matches under Contains.
        Assert.True(SerialResponseMatcher.IsMatch(actual, actual, SerialMatchMode.Exact));
        Assert.False(SerialResponseMatcher.IsMatch(actual, actual[..4], SerialMatchMode.Exact));
        Assert.True(SerialResponseMatcher.IsMatch(actual, actual[..2], SerialMatchMode.Prefix));
        Assert.True(SerialResponseMatcher.IsMatch(actual, [0x02, 0x00], SerialMatchMode.Contains));
        Assert.False(SerialResponseMatcher.IsMatch(actual, [0x00, 0x02], SerialMatchMode.Contains));
        Assert.False(SerialResponseMatcher.IsMatch(actual, [], SerialMatchMode.Contains));
        // Masked compares only the bits set in the mask. With FF FF FF 00 00 the last two bytes
        // are ignored, so FF FF in the pattern matches 00 2A. A function byte of 04 against 03
        // still fails.
        Assert.True(SerialResponseMatcher.IsMatch(actual, [0x01, 0x03, 0x02, 0xFF, 0xFF], SerialMatchMode.Masked, [0xFF, 0xFF, 0xFF, 0x00, 0x00]));
        Assert.False(SerialResponseMatcher.IsMatch(actual, [0x01, 0x04, 0x02, 0xFF, 0xFF], SerialMatchMode.Masked, [0xFF, 0xFF, 0xFF, 0x00, 0x00]));
        // A mask whose length differs from the pattern's is refused.
        Assert.Throws<ArgumentException>(() => SerialResponseMatcher.IsMatch(actual, actual, SerialMatchMode.Masked, [0xFF]));
    }
}
