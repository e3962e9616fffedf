/*
 * Checks that a scan probe's function, start address and quantity form a valid read, then builds
 * the read request for a given unit; ScanEvidence records one unit's outcome.
 */
using System;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed record ScanProbeDefinition(ModbusFunction Function, ushort Address, ushort Quantity)
{
    public ModbusRequest CreateRequest(byte unitId)
    {
        // Coil and discrete-input reads are capped at MaxReadBits and register reads at
        // MaxReadRegisters; the function check below rejects any other code.
        var maxQuantity = Function is ModbusFunction.ReadCoils or ModbusFunction.ReadDiscreteInputs
            ? ModbusCodec.MaxReadBits
            : ModbusCodec.MaxReadRegisters;

        if (Function is not ModbusFunction.ReadCoils and not ModbusFunction.ReadDiscreteInputs
            and not ModbusFunction.ReadHoldingRegisters and not ModbusFunction.ReadInputRegisters)
        {
            throw new ArgumentOutOfRangeException(nameof(Function),
                "Bus scanning only supports read function codes 01, 02, 03 and 04.");
        }

        if (Quantity == 0 || Quantity > maxQuantity)
        {
            throw new ArgumentOutOfRangeException(nameof(Quantity),
                $"The quantity for function {(byte)Function:D2} must be between 1 and {maxQuantity}.");
        }

        // The sum is computed as int, so it cannot wrap; Address 65530 with Quantity 10 ends at
        // 65539 and is rejected.
        if (Address + Quantity - 1 > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(Quantity),
                "The probe address range exceeds 65535.");
        }

        return ModbusCodec.CreateRead(unitId, Function, Address, Quantity);
    }
}

public sealed record ScanEvidence(
    byte UnitId,
    bool Responded,
    ModbusExceptionCode? Exception,
    TimeSpan ResponseTime,
    string Detail);
