/*
 * Checks the Modbus codec against fixed byte frames and fake replies in RTU, TCP and ASCII
 * framing, covering CRC and LRC checks, exception replies, write echoes and argument limits.
 * FakeSlave builds the replies the decode methods read, so each round trip starts from the encoder
 * that built the request. DataValueTests then checks register decoding with byte order, scale and
 * offset, engineering-value encoding and its range checks, and the parser that reads one block
 * under every layout. Bytes turns register values into big-endian byte pairs, the input shape the
 * decoders take.
 */
using System.Text;
using Renvatec.Protocol;

namespace Renvatec.Tests;

public class ModbusFrameTests
{
    /// <summary>
    /// Unit 1, function 3, start 0, count 10; its RTU form is the first frame asserted below.
    /// </summary>
    private static readonly ModbusRequest ReadTen = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 0, 10);

    [Fact]
    public void Read_request_and_reply_travel_in_rtu_tcp_and_ascii_framing()
    {
        // Unit, function, start and count, then CRC 0xCDC5 sent low byte first as C5 CD.
        Assert.Equal(Convert.FromHexString("01030000000AC5CD"), ModbusCodec.EncodeRtu(ReadTen));
        // Transaction 7, protocol 0, length 6 covering the unit byte and five PDU bytes, then the
        // PDU without a CRC.
        Assert.Equal(Convert.FromHexString("00070000000601030000000A"), ModbusCodec.EncodeTcp(ReadTen, 7));
        // The LRC is the two's complement of the byte sum 01+03+0A = 0x0E, giving F2, placed
        // before CR LF.
        Assert.Equal(":01030000000AF2\r\n", Encoding.ASCII.GetString(ModbusCodec.EncodeAscii(ReadTen)));

        var request = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 4, 2);
        var rtu = ModbusCodec.DecodeRtuResponse(request, FakeSlave.Answer(ModbusCodec.EncodeRtu(request), Framing.Rtu));
        var tcp = ModbusCodec.DecodeTcpResponse(request, 9, FakeSlave.Answer(ModbusCodec.EncodeTcp(request, 9), Framing.Tcp));
        var ascii = ModbusCodec.DecodeAsciiResponse(request, FakeSlave.Answer(ModbusCodec.EncodeAscii(request), Framing.Ascii));
        foreach (var response in new[] { rtu, tcp, ascii })
        {
            Assert.False(response.IsException);
            // Two registers from address 4 read back as 0004 and 0005 in each framing, so all
            // three decoders yield the same payload.
            Assert.Equal(new byte[] { 0, 4, 0, 5 }, response.Data);
        }
    }

    [Fact]
    public void Writes_encode_their_values_and_check_the_echo()
    {
        var single = ModbusCodec.CreateWriteSingleRegister(1, 5, 0x1234);
        // Only the first six bytes are compared, leaving out the CRC.
        Assert.Equal(Convert.FromHexString("010600051234"), ModbusCodec.EncodeRtu(single)[..6]);
        // Function 0x0F, start 1, quantity 2; the byte count and packed bits that follow are not
        // compared.
        Assert.Equal(Convert.FromHexString("0F00010002"), ModbusCodec.EncodePdu(ModbusCodec.CreateWriteMultipleCoils(1, 1, [true, false]))[..5]);
        // A coil set to true is sent as FF 00.
        Assert.Equal(new byte[] { 0xFF, 0x00 }, ModbusCodec.CreateWriteSingleCoil(0, 3, true).Data);

        var echo = ModbusCodec.DecodeRtuResponse(single, FakeSlave.Rtu(1, Convert.FromHexString("0600051234")));
        Assert.Equal(Convert.FromHexString("00051234"), echo.Data);
        // Differs from the request only in the last value byte, so the echo check must refuse it.
        var wrongEcho = FakeSlave.Rtu(1, Convert.FromHexString("0600051235"));
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.DecodeRtuResponse(single, wrongEcho));
    }

    [Fact]
    public void Exception_reply_carries_the_device_code()
    {
        // 0x83 is function 3 with the high bit set, which marks an exception reply, and 0x02 maps
        // to IllegalDataAddress.
        var reply = FakeSlave.Rtu(1, [0x83, 0x02]);
        var response = ModbusCodec.DecodeRtuResponse(ReadTen, reply);
        Assert.True(response.IsException);
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, response.Exception);
    }

    [Fact]
    public void Damaged_or_mismatched_replies_are_rejected()
    {
        var request = ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 0, 2);
        var rtu = FakeSlave.Answer(ModbusCodec.EncodeRtu(request), Framing.Rtu)!;
        // Inverting the last CRC byte must fail with exactly this message.
        rtu[^1] ^= 0xFF;
        Assert.Equal("Invalid RTU CRC.", Assert.Throws<ModbusProtocolException>(() => ModbusCodec.DecodeRtuResponse(request, rtu)).Message);

        var ascii = Encoding.ASCII.GetString(FakeSlave.Answer(ModbusCodec.EncodeAscii(request), Framing.Ascii)!);
        // The first LRC hex digit sits four characters from the end, before the second digit and
        // CR LF; swapping it for another digit breaks the checksum.
        var badLrc = Encoding.ASCII.GetBytes(ascii[..^4] + (ascii[^4] == '0' ? '1' : '0') + ascii[^3..]);
        Assert.Equal("Invalid ASCII LRC.", Assert.Throws<ModbusProtocolException>(() => ModbusCodec.DecodeAsciiResponse(request, badLrc)).Message);

        var tcp = FakeSlave.Answer(ModbusCodec.EncodeTcp(request, 1), Framing.Tcp)!;
        // Encoded with transaction 1 but decoded expecting 2.
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.DecodeTcpResponse(request, 2, tcp));

        // Byte count 2 when two registers need 4.
        var shortRead = FakeSlave.Rtu(1, [0x03, 0x02, 0x00, 0x01]);
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.DecodeRtuResponse(request, shortRead));
        // Unit 2 answers a request sent to unit 1.
        var otherUnit = FakeSlave.Rtu(2, [0x03, 0x04, 0, 0, 0, 1]);
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.DecodeRtuResponse(request, otherUnit));
    }

    [Fact]
    public void Requests_outside_the_protocol_limits_are_refused()
    {
        // One above each count limit, unit 0 for a read, unit 248 for a write, and a write
        // function passed to CreateRead are all out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusCodec.CreateRead(1, ModbusFunction.ReadHoldingRegisters, 0, ModbusCodec.MaxReadRegisters + 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusCodec.CreateRead(1, ModbusFunction.ReadCoils, 0, ModbusCodec.MaxReadBits + 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusCodec.CreateRead(0, ModbusFunction.ReadCoils, 0, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusCodec.CreateWriteSingleRegister(248, 0, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusCodec.CreateRead(1, ModbusFunction.WriteSingleCoil, 0, 1));
    }

    [Fact]
    public void Crc_is_sent_low_byte_first()
    {
        // Compute returns 0xCDC5 but the frame carries C5 then CD; the same bytes in high-first
        // order fail IsValid.
        Assert.Equal(0xCDC5, Crc16.Compute(Convert.FromHexString("01030000000A")));
        Assert.True(Crc16.IsValid(Convert.FromHexString("01030000000AC5CD")));
        Assert.False(Crc16.IsValid(Convert.FromHexString("01030000000ACDC5")));
        Assert.False(Crc16.IsValid([0x01, 0x02, 0x03]));
    }
}

public class DataValueTests
{
    /// <summary>
    /// Each register becomes high byte then low byte, so 0x0304 gives 03 04.
    /// </summary>
    private static byte[] Bytes(params ushort[] registers) =>
        registers.SelectMany(register => new[] { (byte)(register >> 8), (byte)register }).ToArray();

    [Fact]
    public void Decoding_applies_type_order_scale_and_offset()
    {
        // Int16 with scale 0.1 and offset 1: 250 gives 25+1 = 26, and 0xFFFF reads as -1, giving
        // -0.1+1 = 0.9; addresses count up from 100.
        var scaled = DataValueDecoder.Decode(Bytes(250, 0xFFFF), 100, DisplayDataType.Int16, ByteOrder.Abcd, 0.1, 1);
        Assert.Equal([26d, 0.9], scaled.Select(value => Math.Round(value.NumericValue, 9)));
        Assert.Equal([100, 101], scaled.Select(value => value.Address));

        // Each layout stores bytes 01 02 03 04 in another register arrangement, and all decode to
        // 0x01020304; for CDAB, 0304 0102 becomes 01 02 03 04.
        Assert.Equal(0x01020304, DataValueDecoder.Decode(Bytes(0x0304, 0x0102), 0, DisplayDataType.Int32, ByteOrder.Cdab, 1, 0)[0].NumericValue);
        Assert.Equal(0x01020304, DataValueDecoder.Decode(Bytes(0x0201, 0x0403), 0, DisplayDataType.Int32, ByteOrder.Badc, 1, 0)[0].NumericValue);
        Assert.Equal(0x01020304, DataValueDecoder.Decode(Bytes(0x0403, 0x0201), 0, DisplayDataType.Int32, ByteOrder.Dcba, 1, 0)[0].NumericValue);
        // UInt32 reads all ones as 4294967295, not -1.
        Assert.Equal(uint.MaxValue, DataValueDecoder.Decode(Bytes(0xFFFF, 0xFFFF), 0, DisplayDataType.UInt32, ByteOrder.Abcd, 1, 0)[0].NumericValue);

        // Five registers hold two whole Float32 values; the fifth is dropped.
        Assert.Equal(2, DataValueDecoder.Decode(Bytes(1, 2, 3, 4, 5), 0, DisplayDataType.Float32, ByteOrder.Abcd, 1, 0).Count);
        // Three bytes do not fill whole registers.
        Assert.Throws<ArgumentException>(() => DataValueDecoder.Decode(new byte[3], 0, DisplayDataType.UInt16, ByteOrder.Abcd, 1, 0));
    }

    [Fact]
    public void Every_type_and_order_encodes_to_registers_that_decode_back()
    {
        foreach (var type in Enum.GetValues<DisplayDataType>())
        {
            foreach (var order in Enum.GetValues<ByteOrder>())
            {
                // Unsigned types get a positive input so the raw value stays in their range.
                var input = type is DisplayDataType.UInt16 or DisplayDataType.UInt32 or DisplayDataType.UInt64 ? "4660.5" : "-1234.5";
                // With scale 0.5 and offset 2, -1234.5 is stored as (-1234.5-2)/0.5 = -2473 and
                // 4660.5 as 9317, both whole, so integer types hold them exactly.
                var registers = DataValueEncoder.EncodeEngineeringValue(input, type, order, 0.5, 2);
                Assert.Equal(DataValueEncoder.RegisterWidth(type), registers.Length);
                var decoded = DataValueDecoder.Decode(Bytes(registers), 0, type, order, 0.5, 2);
                Assert.Equal(double.Parse(input, System.Globalization.CultureInfo.InvariantCulture), decoded[0].NumericValue, 6);
            }
        }

        // 16909060 is 0x01020304; CDAB puts the low register 0x0304 first.
        Assert.Equal([0x0304, 0x0102], DataValueEncoder.EncodeEngineeringValue("16909060", DisplayDataType.Int32, ByteOrder.Cdab, 1, 0));
    }

    [Fact]
    public void Encoding_refuses_values_the_type_cannot_hold()
    {
        // Raw 25.55/0.1 = 255.5 is not whole, so UInt16 refuses it.
        Assert.Throws<ArgumentException>(() => DataValueEncoder.EncodeEngineeringValue("25.55", DisplayDataType.UInt16, ByteOrder.Abcd, 0.1, 0));
        // 70000 exceeds 65535.
        Assert.Throws<ArgumentOutOfRangeException>(() => DataValueEncoder.EncodeEngineeringValue("70000", DisplayDataType.UInt16, ByteOrder.Abcd, 1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => DataValueEncoder.EncodeEngineeringValue("-1", DisplayDataType.UInt32, ByteOrder.Abcd, 1, 0));
        // A comma as decimal separator is refused.
        Assert.Throws<ArgumentException>(() => DataValueEncoder.EncodeEngineeringValue("12,5", DisplayDataType.Float32, ByteOrder.Abcd, 1, 0));
        // A scale of zero is refused.
        Assert.Throws<ArgumentException>(() => DataValueEncoder.EncodeEngineeringValue("1", DisplayDataType.Float32, ByteOrder.Abcd, 0, 0));
        // 1e300 lies beyond the Float32 range.
        Assert.Throws<ArgumentOutOfRangeException>(() => DataValueEncoder.EncodeEngineeringValue("1e300", DisplayDataType.Float32, ByteOrder.Abcd, 1, 0));
    }

    [Fact]
    public void One_register_block_is_read_under_every_type_and_order()
    {
        // Registers 0x4148 0x0000 read as Float32 12.5, and the trailing 0x0001 gives the 64-bit
        // readings a low bit to show up in.
        var block = Bytes(0x4148, 0x0000, 0x0000, 0x0001);
        // Start register 0, scale 1, offset 0, so engineering and raw values match here.
        var results = DataPointMultiParser.Parse(block, 0, 1, 0);
        Assert.Equal(DataPointMultiParser.ColumnKeys, results.Select(result => result.Key));
        // Two single-register columns plus six multi-register types in four orders each give 2 + 6
        // × 4 = 26 entries, in ColumnKeys order.
        Assert.Equal(2 + 6 * 4, results.Count);
        Assert.Equal("16712", results.Single(result => result.Key == "UInt16").RawValue);
        Assert.Equal("12.5", results.Single(result => result.Key == "Float32_ABCD").RawValue);
        Assert.Equal("1095237632", results.Single(result => result.Key == "Int32_ABCD").RawValue);
        // CDAB swaps the registers, giving 0x00004148 = 16712.
        Assert.Equal("16712", results.Single(result => result.Key == "Int32_CDAB").RawValue);
        Assert.Equal("4704009810788483073", results.Single(result => result.Key == "Int64_ABCD").RawValue);

        // From register 2 only two registers remain: the 64-bit layouts are listed as unavailable.
        var shifted = DataPointMultiParser.Parse(block, 2, 2, 1);
        Assert.All(shifted.Where(result => result.RegisterCount == 4), result => Assert.False(result.IsAvailable));
        // From register 2, UInt32 ABCD reads 0x00000001, and with scale 2 and offset 1 that gives
        // 1×2+1 = 3.
        Assert.Equal("3", shifted.Single(result => result.Key == "UInt32_ABCD").EngineeringValue);
        // Three bytes do not form whole registers, so the parser refuses the block.
        Assert.Throws<ArgumentException>(() => DataPointMultiParser.Parse(new byte[3], 0, 1, 0));
    }
}
