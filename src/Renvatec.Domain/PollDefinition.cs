/*
 * Describes one repeating poll: connection, unit, function code, start address, quantity and
 * interval.
 */
using System;

namespace Renvatec.Domain;

public sealed record PollDefinition(Guid Id, Guid ConnectionId, byte UnitId, byte FunctionCode, ushort StartAddress, ushort Quantity, TimeSpan Interval);
