/*
 * Defines the row records that the WPF views display for traffic, protocol fields, scan results
 * and option lists, plus a mutable DataRow that holds the display state of one data point. Every
 * DataRow property write goes through Set from BindableBase. UpdateValue stores a new reading and
 * then marks the row Good, while ApplyQuality on its own can set any quality, text colour and
 * background.
 */
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// FunctionCode defaults to an empty string, so rows without a function code can leave it out.
/// </summary>
public sealed record TrafficRow(
    string Time,
    string Device,
    string Transport,
    string Direction,
    string CorrelationId,
    int ByteCount,
    string Elapsed,
    string HexFrame,
    string Detail,
    string FunctionCode = "");
public sealed record ProtocolFieldRow(string Section, string Field, string Value);
public sealed record ScanResultRow(string Kind, string Candidate, bool Responded, string Detail, string ResponseTime);
public sealed record ReadFunctionOption(string Name, ModbusFunction Function);
public sealed record AddressDisplayModeOption(string Label, AddressDisplayMode Mode);

/// <summary>
/// Offset and Address are fixed when the row is built. The display fields start as "--" and quality
/// starts as NeverRead until a value or quality is applied.
/// </summary>
public sealed class DataRow(int offset, int address, string displayAddress, string name, string unit) : BindableBase
{
    private string _displayAddress = displayAddress;
    private string _name = name;
    private double _numericValue;
    private string _unit = unit;
    private DateTimeOffset? _timestamp;
    private string _value = "--";
    private string _signedOrBit = "--";
    private string _hexValue = "--";
    private string _alarmState = "--";
    private string _background = "Transparent";
    private DataQuality _quality = DataQuality.NeverRead;
    private string _qualityText = "未读取";
    private string _qualityForeground = "#667085";

    public int Offset { get; } = offset;
    public int Address { get; } = address;
    public string DisplayAddress { get => _displayAddress; private set => Set(ref _displayAddress, value); }
    /// <summary>
    /// Assigning through this property always marks the name as custom. Call SetName directly to
    /// apply a name that is not custom.
    /// </summary>
    public string Name { get => _name; set => SetName(value, true); }
    public bool IsCustomName { get; private set; }
    public string Value { get => _value; private set => Set(ref _value, value); }
    public string SignedOrBit { get => _signedOrBit; private set => Set(ref _signedOrBit, value); }
    public string HexValue { get => _hexValue; private set => Set(ref _hexValue, value); }
    public double NumericValue { get => _numericValue; private set => Set(ref _numericValue, value); }
    public string Unit { get => _unit; set => Set(ref _unit, value); }
    public string AlarmState { get => _alarmState; private set => Set(ref _alarmState, value); }
    public string Background { get => _background; private set => Set(ref _background, value); }
    public DataQuality Quality { get => _quality; private set => Set(ref _quality, value); }
    public string QualityText { get => _qualityText; private set => Set(ref _qualityText, value); }
    public string QualityForeground { get => _qualityForeground; private set => Set(ref _qualityForeground, value); }
    public DateTimeOffset? Timestamp { get => _timestamp; private set => Set(ref _timestamp, value); }

    public void SetName(string value, bool isCustom)
    {
        // A blank or whitespace-only name is ignored, so the old name and IsCustomName stay as
        // they were. Longer names are cut down, so a 70-character name keeps only its first 64
        // characters.
        var trimmed = value.Trim();
        if (trimmed.Length == 0) return;
        if (trimmed.Length > 64) trimmed = trimmed[..64];
        Set(ref _name, trimmed);
        IsCustomName = isCustom;
    }

    public void UpdateDisplayAddress(string value) => DisplayAddress = value;

    public void UpdateValue(string value, string signedOrBit, string hexValue, double numericValue, string unit, string alarmState, string background, DateTimeOffset timestamp)
    {
        Value = value;
        SignedOrBit = signedOrBit;
        HexValue = hexValue;
        NumericValue = numericValue;
        // The unit is overwritten on every reading, which replaces any unit a user typed in.
        Unit = unit;
        AlarmState = alarmState;
        Timestamp = timestamp;
        // Quality is applied last, and the background passed in becomes the row's Background.
        ApplyQuality(DataQuality.Good, "良好", "#18794E", background);
    }

    /// <summary>
    /// Value and Timestamp are left alone, so a row set to a non-Good quality still shows its last
    /// reading.
    /// </summary>
    public void ApplyQuality(DataQuality quality, string text, string foreground, string background)
    {
        Quality = quality;
        QualityText = text;
        QualityForeground = foreground;
        Background = background;
    }
}
