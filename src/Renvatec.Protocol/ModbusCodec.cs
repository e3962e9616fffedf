/*
 * Builds, frames and checks Modbus requests and responses. Factory methods validate the unit ID
 * and item count, then store write payloads already in wire byte layout. EncodePdu turns a request
 * into function code, address and count/value fields. EncodeRtu, EncodeTcp and EncodeAscii each
 * wrap that PDU with the unit ID and their own CRC, MBAP header or LRC-plus-hex framing. Each
 * Decode method strips and verifies its framing, then passes the unit ID and PDU to
 * DecodeResponse. That method checks the reply against the same request that was sent. Device
 * exception replies come back as responses, not thrown exceptions.
 */
using System.Buffers.Binary;

namespace Renvatec.Protocol;

/// <summary>
/// The values are the function codes put on the wire.
/// </summary>
public enum ModbusFunction : byte
{
    ReadCoils = 1, ReadDiscreteInputs = 2, ReadHoldingRegisters = 3, ReadInputRegisters = 4,
    WriteSingleCoil = 5, WriteSingleRegister = 6, WriteMultipleCoils = 15, WriteMultipleRegisters = 16
}

/// <summary>
/// The values are the exception codes a device sends after a function code with its high bit set.
/// </summary>
public enum ModbusExceptionCode : byte
{
    IllegalFunction = 1, IllegalDataAddress = 2, IllegalDataValue = 3, ServerDeviceFailure = 4, Acknowledge = 5,
    ServerDeviceBusy = 6, MemoryParityError = 8, GatewayPathUnavailable = 10, GatewayTargetDeviceFailedToRespond = 11
}

public static class ModbusCodec
{
    /// <summary>
    /// These limits apply to read quantities only and are enforced by CreateRead, not by EncodePdu.
    /// </summary>
    public const int MaxReadBits = 2000;
    public const int MaxReadRegisters = 125;

    /// <summary>
    /// The frame is unit ID + PDU + LRC, sent as uppercase hex between ':' and CR LF, so each byte
    /// costs two characters.
    /// </summary>
    public static byte[] EncodeAscii(ModbusRequest request)
    {
        var pdu = EncodePdu(request);
        var frame = new byte[pdu.Length + 2];
        frame[0] = request.UnitId;
        pdu.CopyTo(frame, 1);
        // The LRC covers the unit ID and the PDU, but not the colon or the line ending.
        frame[^1] = ComputeLrc(frame.AsSpan(0, frame.Length - 1));
        return System.Text.Encoding.ASCII.GetBytes(":" + Convert.ToHexString(frame) + "\r\n");
    }

    public static ModbusResponse DecodeAsciiResponse(ModbusRequest request, ReadOnlySpan<byte> frame)
    {
        // Trim removes the trailing CR LF and any surrounding whitespace before the colon check.
        var text = System.Text.Encoding.ASCII.GetString(frame).Trim();
        if (!text.StartsWith(':'))
        {
            throw new ModbusProtocolException("ASCII frame must start with ':'.");
        }

        byte[] bytes;
        // FromHexString rejects odd-length or non-hex text. That error is rethrown as a protocol
        // error so callers handle a single exception type.
        try { bytes = Convert.FromHexString(text[1..]); }
        catch (FormatException exception) { throw new ModbusProtocolException("Invalid ASCII hexadecimal payload: " + exception.Message); }
        // Four bytes is the smallest frame that can be parsed: unit ID, function code, one more
        // byte and the LRC.
        if (bytes.Length < 4) { throw new ModbusProtocolException("ASCII response is too short."); }
        if (ComputeLrc(bytes.AsSpan(0, bytes.Length - 1)) != bytes[^1]) { throw new ModbusProtocolException("Invalid ASCII LRC."); }
        // The unit ID and trailing LRC are removed, leaving only the PDU.
        return DecodeResponse(request, bytes[0], bytes.AsSpan(1, bytes.Length - 2));
    }

    /// <summary>
    /// The LRC is the two's complement of the byte sum modulo 256, so all bytes plus the LRC add up
    /// to zero. For bytes 01 03 the sum is 4, giving 0xFC.
    /// </summary>
    private static byte ComputeLrc(ReadOnlySpan<byte> bytes)
    {
        byte sum = 0;
        foreach (var value in bytes) { unchecked { sum += value; } }
        unchecked { return (byte)-sum; }
    }

    /// <summary>
    /// Only the four read functions are accepted here. The request carries an empty data array, and
    /// the quantity is sent in its place.
    /// </summary>
    public static ModbusRequest CreateRead(
        byte unitId, ModbusFunction function, ushort address, ushort quantity)
    {
        if (function is not (ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs
            or ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters))
        {
            throw new ArgumentOutOfRangeException(nameof(function));
        }
        // Unit 0 (broadcast) is refused because a read needs a reply from a single device.
        ValidateUnitId(unitId, allowBroadcast: false);

        // Coils and discrete inputs are counted in bits (up to 2000), and registers in 16-bit
        // words (up to 125).
        var maximum = function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs
            ? MaxReadBits : MaxReadRegisters;
        if (quantity == 0 || quantity > maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        return new ModbusRequest(unitId, function, address, quantity, []);
    }

    public static ModbusRequest CreateWriteSingleCoil(byte unitId, ushort address, bool value)
    {
        ValidateUnitId(unitId, true);
        // On is encoded as 0xFF00 and off as 0x0000. This two-byte value is later put on the wire
        // in place of a quantity, and it is what the device is expected to echo.
        return new ModbusRequest(
            unitId, ModbusFunction.WriteSingleCoil, address, 1,
            value ? [0xFF, 0x00] : [0x00, 0x00]);
    }

    public static ModbusRequest CreateWriteSingleRegister(byte unitId, ushort address, ushort value)
    {
        ValidateUnitId(unitId, true);
        var data = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(data, value);
        return new ModbusRequest(
            unitId, ModbusFunction.WriteSingleRegister, address, 1, data);
    }

    /// <summary>
    /// Broadcast unit 0 is allowed, as for every write factory.
    /// </summary>
    public static ModbusRequest CreateWriteMultipleCoils(
        byte unitId, ushort address, IReadOnlyList<bool> values)
    {
        ValidateUnitId(unitId, true);
        ArgumentNullException.ThrowIfNull(values);
        // The 1968 limit matches the 0x07B0 check in EncodePdu.
        if (values.Count is > 1968 or 0) { throw new ArgumentOutOfRangeException(nameof(values)); }

        var data = new byte[(values.Count + 7) / 8];
        for (var i = 0; i < values.Count; i++)
        {
            // Coils are packed least significant bit first. For example, [true, false, true] gives
            // data[0] = 0x05, and 9 values need 2 bytes.
            if (values[i]) { data[i / 8] |= (byte)(1 << (i % 8)); }
        }
        return new ModbusRequest(unitId, ModbusFunction.WriteMultipleCoils, address, checked((ushort)values.Count), data);
    }

    public static ModbusRequest CreateWriteMultipleRegisters(
        byte unitId, ushort address, IReadOnlyList<ushort> values)
    {
        ValidateUnitId(unitId, true);
        ArgumentNullException.ThrowIfNull(values);
        // The 123 limit matches the 0x7B check in EncodePdu. It keeps the payload at 246 bytes, so
        // the byte-count field fits in one byte.
        if (values.Count is > 123 or 0) { throw new ArgumentOutOfRangeException(nameof(values)); }

        var data = new byte[values.Count * 2];
        for (var i = 0; i < values.Count; i++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), values[i]);
        }
        return new ModbusRequest(unitId, ModbusFunction.WriteMultipleRegisters, address, checked((ushort)values.Count), data);
    }

    /// <summary>
    /// Quantity and data length are checked again here because a ModbusRequest can be built
    /// directly without the factory methods.
    /// </summary>
    public static byte[] EncodePdu(ModbusRequest request)
    {
        // Reads and single writes share a 5-byte layout: function code, address, then either the
        // quantity or the two data bytes.
        if (!request.IsWrite || request.Function is ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleRegister)
        {
            var result = new byte[5];
            result[0] = (byte)request.Function;
            BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(1), request.Address);
            if (request.IsWrite)
            {
                if (request.Data.Length != 2) { throw new ArgumentException("Single write requires two data bytes."); }
                request.Data.CopyTo(result, 3);
            }
            else
            {
                BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(3), request.Quantity);
            }
            return result;
        }

        // Multiple writes are limited to 1968 coils or 123 registers.
        var maximum = request.Function == ModbusFunction.WriteMultipleCoils ? 0x07B0 : 0x7B;
        if (request.Quantity == 0 || request.Quantity > maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(request.Quantity));
        }
        // For example, 10 coils need (10 + 7) / 8 = 2 data bytes, and 3 registers need 6.
        var expected = request.Function == ModbusFunction.WriteMultipleCoils
            ? (request.Quantity + 7) / 8 : request.Quantity * 2;
        if (request.Data.Length != expected) { throw new ArgumentException("Write data length does not match quantity."); }

        // The multiple-write header is 6 bytes: function code, address, quantity and a one-byte
        // data count, followed by the data.
        var pdu = new byte[6 + request.Data.Length];
        pdu[0] = (byte)request.Function;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), request.Address);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), request.Quantity);
        pdu[5] = checked((byte)request.Data.Length);
        request.Data.CopyTo(pdu, 6);
        return pdu;
    }

    /// <summary>
    /// The frame is unit ID + PDU + 2-byte CRC, with no text encoding.
    /// </summary>
    public static byte[] EncodeRtu(ModbusRequest request)
    {
        var pdu = EncodePdu(request);
        var frame = new byte[pdu.Length + 3];
        frame[0] = request.UnitId;
        pdu.CopyTo(frame, 1);
        var crc = Crc16.Compute(frame.AsSpan(0, frame.Length - 2));
        // The 16-bit value from Crc16.Compute is appended low byte first.
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>
    /// The 7-byte MBAP header holds the transaction ID, a protocol ID of zero, a length field and
    /// the unit ID, and it carries no checksum.
    /// </summary>
    public static byte[] EncodeTcp(ModbusRequest request, ushort transactionId)
    {
        var pdu = EncodePdu(request);
        var frame = new byte[pdu.Length + 7];
        BinaryPrimitives.WriteUInt16BigEndian(frame, transactionId);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), 0);
        // The length field counts the unit ID plus the PDU. For example, a 5-byte read PDU gives
        // 6.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), checked((ushort)(pdu.Length + 1)));
        frame[6] = request.UnitId;
        pdu.CopyTo(frame, 7);
        return frame;
    }

    public static ModbusResponse DecodeRtuResponse(ModbusRequest request, ReadOnlySpan<byte> frame)
    {
        if (!Crc16.IsValid(frame)) { throw new ModbusProtocolException("Invalid RTU CRC."); }
        // The frame is passed whole to the CRC check. After that, the first byte is the unit ID
        // and the PDU sits between it and the two CRC bytes.
        return DecodeResponse(request, frame[0], frame[1..^2]);
    }

    public static ModbusResponse DecodeTcpResponse(
        ModbusRequest request, ushort transactionId, ReadOnlySpan<byte> frame)
    {
        // Nine bytes is the minimum: the 7-byte MBAP header plus a function code and one more
        // byte.
        if (frame.Length < 9) { throw new ModbusProtocolException("TCP response is too short."); }
        if (BinaryPrimitives.ReadUInt16BigEndian(frame) != transactionId)
        {
            throw new ModbusProtocolException("Transaction ID mismatch.");
        }
        if (BinaryPrimitives.ReadUInt16BigEndian(frame[2..]) != 0)
        {
            throw new ModbusProtocolException("Protocol ID must be zero.");
        }
        // The length field must cover exactly the unit ID and the PDU, meaning every byte after
        // the first six.
        if (BinaryPrimitives.ReadUInt16BigEndian(frame[4..]) != frame.Length - 6)
        {
            throw new ModbusProtocolException("MBAP length mismatch.");
        }
        return DecodeResponse(request, frame[6], frame[7..]);
    }

    /// <summary>
    /// This shared check runs for all three transports once framing has been removed. It must be
    /// given the same request that produced the reply.
    /// </summary>
    private static ModbusResponse DecodeResponse(
        ModbusRequest request, byte unitId, ReadOnlySpan<byte> pdu)
    {
        if (unitId != request.UnitId) { throw new ModbusProtocolException("Unit ID mismatch."); }
        // Two bytes is the minimum, so pdu[1] can be read below as either the exception code or
        // the byte count.
        if (pdu.Length < 2) { throw new ModbusProtocolException("PDU is too short."); }

        // A function code with 0x80 set is a device exception. It is returned with empty data, and
        // the code byte is cast without checking that it is a named value.
        if (pdu[0] == ((byte)request.Function | 0x80))
        {
            return new ModbusResponse(unitId, request.Function, [], (ModbusExceptionCode)pdu[1]);
        }
        if (pdu[0] != (byte)request.Function)
        {
            throw new ModbusProtocolException("Function code mismatch.");
        }

        if (request.IsWrite)
        {
            // A write reply echoes 5 bytes: function code, address, then either the count written
            // or the single value written.
            if (pdu.Length != 5) { throw new ModbusProtocolException("Write response length is invalid."); }
            var address = BinaryPrimitives.ReadUInt16BigEndian(pdu[1..]);
            var quantity = BinaryPrimitives.ReadUInt16BigEndian(pdu[3..]);
            // For single writes the second echoed field is the value itself, so it is compared
            // with the request's two data bytes. For multiple writes it is compared with the
            // quantity.
            var expectedQuantity = request.Function is ModbusFunction.WriteSingleCoil or ModbusFunction.WriteSingleRegister
                ? BinaryPrimitives.ReadUInt16BigEndian(request.Data) : request.Quantity;
            if (address != request.Address || quantity != expectedQuantity)
            {
                throw new ModbusProtocolException("Write echo mismatch.");
            }
            // The response data is the 4 echoed bytes: address followed by value or quantity.
            return new ModbusResponse(unitId, request.Function, pdu[1..].ToArray());
        }

        // For example, 10 coils give a byte count of 2 and a PDU length of 4, while 3 registers
        // give 6 and 8.
        var expectedBytes = request.Function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs
            ? (request.Quantity + 7) / 8 : request.Quantity * 2;
        // The declared byte count and the real length must both match the request, so short or
        // padded replies are rejected.
        if (pdu[1] != expectedBytes || pdu.Length != expectedBytes + 2)
        {
            throw new ModbusProtocolException("Read byte count mismatch.");
        }

        // Only the payload after the byte count is returned, still in wire order: packed bits or
        // big-endian registers.
        return new ModbusResponse(unitId, request.Function, pdu[2..].ToArray());
    }

    /// <summary>
    /// Valid unit IDs are 1 to 247, and 0 only when broadcast is allowed. Values from 248 to 255
    /// are always rejected.
    /// </summary>
    private static void ValidateUnitId(byte unitId, bool allowBroadcast)
    {
        if ((!allowBroadcast && unitId == 0) || unitId > 247)
        {
            throw new ArgumentOutOfRangeException(nameof(unitId));
        }
    }
}

/// <summary>
/// Data is empty for reads and holds wire-ready bytes for writes. For single writes Quantity is 1
/// but is never put on the wire.
/// </summary>
public sealed record ModbusRequest(
    byte UnitId, ModbusFunction Function, ushort Address, ushort Quantity, byte[] Data)
{
    public bool IsWrite => Function is ModbusFunction.WriteSingleCoil
        or ModbusFunction.WriteSingleRegister or ModbusFunction.WriteMultipleCoils
        or ModbusFunction.WriteMultipleRegisters;
}

/// <summary>
/// Data holds the read payload, or the write echo, and is empty when Exception is set.
/// </summary>
public sealed record ModbusResponse(
    byte UnitId, ModbusFunction Function, byte[] Data,
    ModbusExceptionCode? Exception = null)
{
    public bool IsException => Exception is not null;
}

public sealed class ModbusProtocolException(string message) : Exception(message);
