/*
 * Converts between wire addresses (0..65535) and the text a user sees in three display styles. For
 * a given mode and function, Parse and Format are inverses. Traditional mode adds a base that
 * depends on the function, so the same wire address reads differently for coils, discrete inputs,
 * input registers and holding registers.
 */
using Renvatec.Protocol;

namespace Renvatec.Application;

public enum AddressDisplayMode { ProtocolZeroBased, OneBased, Traditional }

public static class ModbusAddressFormatter
{
    public static ushort Parse(string? text, AddressDisplayMode mode, ModbusFunction function)
    {
        // Surrounding whitespace is trimmed, and null or non-numeric text is rejected.
        if (!int.TryParse(text?.Trim(), out var value))
        {
            throw new ArgumentException("Address must be numeric.", nameof(text));
        }

        // Example: "40010" in Traditional mode with ReadHoldingRegisters gives 40010 − 40001 = 9,
        // and "10" in OneBased mode also gives 9.
        var parsed = mode switch
        {
            AddressDisplayMode.ProtocolZeroBased => value,
            AddressDisplayMode.OneBased => value - 1,
            AddressDisplayMode.Traditional => value - TraditionalBase(function),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
        // The range is checked after the offset is applied, so "0" in OneBased mode (−1) or
        // "40000" for holding registers (−1) is rejected.
        if (parsed is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(text), "Address is outside the Modbus range 0..65535.");
        }

        return (ushort)parsed;
    }

    public static string Format(int protocolAddress, AddressDisplayMode mode, ModbusFunction function)
    {
        if (protocolAddress is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(protocolAddress));
        }

        // Example: wire address 9 prints as "9", "10" or, for ReadCoils in Traditional mode,
        // "00010". D5 sets only a minimum width, so holding register 65535 prints as "105536".
        return mode switch
        {
            AddressDisplayMode.ProtocolZeroBased => protocolAddress.ToString(),
            AddressDisplayMode.OneBased => (protocolAddress + 1).ToString(),
            AddressDisplayMode.Traditional => (TraditionalBase(function) + protocolAddress).ToString("D5"),
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
    }

    /// <summary>
    /// Returns the user-facing label shown for each display mode.
    /// </summary>
    public static string Label(AddressDisplayMode mode) => mode switch
    {
        AddressDisplayMode.ProtocolZeroBased => "协议地址（0 基）",
        AddressDisplayMode.OneBased => "用户地址（1 基）",
        AddressDisplayMode.Traditional => "传统地址",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Functions outside these groups throw, so Traditional mode works only with the listed read
    /// and write functions.
    /// </summary>
    private static int TraditionalBase(ModbusFunction function) => function switch
    {
        ModbusFunction.ReadCoils or ModbusFunction.WriteSingleCoil or ModbusFunction.WriteMultipleCoils => 1,
        ModbusFunction.ReadDiscreteInputs => 10_001,
        ModbusFunction.ReadInputRegisters => 30_001,
        ModbusFunction.ReadHoldingRegisters or ModbusFunction.WriteSingleRegister or ModbusFunction.WriteMultipleRegisters => 40_001,
        _ => throw new ArgumentOutOfRangeException(nameof(function))
    };
}
