/*
 * Defines an immutable record for one read point value, with its source, address, raw and
 * displayed forms.
 */
using System;
using System.Collections.Generic;
using Renvatec.Domain;

namespace Renvatec.Application;

/// <summary>
/// Parse details default to empty strings or null when not supplied.
/// </summary>
public sealed record DataRecord(DateTimeOffset Timestamp, string Device, string Window, byte UnitId, byte FunctionCode, int Address, string PointName, string RawValue, string DisplayValue, string Unit, string Quality, string ParseType = "", string ByteOrder = "", double? Scale = null, double? Offset = null, string RawRegisters = "", string BitValue = "", IReadOnlyDictionary<string, string>? ParsedValues = null);
