/*
 * Display models for a WPF data window. PointAnalysisRow holds one way of decoding a point's
 * registers, with derived text, background colour and group heading. TrendPoint is a timestamped
 * sample, and AlarmNotification is a fixed alarm record. AlarmEventViewModel wraps one
 * notification and copies its value so that a recovery can replace it. It raises change
 * notifications as the event is recovered or acknowledged.
 */
using System;
using Renvatec.Application;

namespace Renvatec.Presentation.Wpf;

public sealed record PointAnalysisRow(
    string DataType,
    string ByteOrder,
    int RegisterCount,
    string RawHex,
    string RawValue,
    string EngineeringValue,
    bool IsAvailable,
    string Status,
    bool IsCurrent)
{
    /// <summary>
    /// A count of zero shows a dash instead of "0".
    /// </summary>
    public string RegisterCountText => RegisterCount == 0 ? "—" : RegisterCount.ToString();
    /// <summary>
    /// The current row is highlighted even when it is unavailable; only rows that are not current
    /// and not available are greyed.
    /// </summary>
    public string Background => IsCurrent ? "#DBEAFE" : IsAvailable ? "Transparent" : "#F2F4F7";
    /// <summary>
    /// Any DataType not listed falls to the last heading.
    /// </summary>
    public string Group =>
        DataType switch
        {
            "Bit" => "位解析",
            "UInt16" or "Int16" => "16 位解析",
            "UInt32" or "Int32" => "32 位整数",
            "Float32" => "32 位浮点",
            "UInt64" or "Int64" => "64 位整数",
            "Float64" => "64 位浮点",
            _ => "解析状态",
        };
}
public sealed record TrendPoint(DateTimeOffset Timestamp, double Value);

public sealed record AlarmNotification(
    string Key,
    string Device,
    string Window,
    string Point,
    string Address,
    string Value,
    string Unit,
    AlarmLevel Level,
    AlarmTransitionKind Kind,
    DateTimeOffset Timestamp);

public sealed class AlarmEventViewModel : BindableBase
{
    private readonly AlarmNotification _notification;
    private DateTimeOffset? _recoveredAt;
    private DateTimeOffset? _acknowledgedAt;
    private string _value;

    public AlarmEventViewModel(AlarmNotification notification)
    {
        _notification = notification;
        _value = _notification.Value;
    }

    public string Key => _notification.Key;
    public DateTimeOffset OccurredAt => _notification.Timestamp;
    /// <summary>
    /// State depends on RecoveredAt, so State is re-raised here; IsActive is raised separately in
    /// Recover.
    /// </summary>
    public DateTimeOffset? RecoveredAt { get => _recoveredAt; private set { if (Set(ref _recoveredAt, value)) OnPropertyChanged(nameof(State)); } }
    public DateTimeOffset? AcknowledgedAt { get => _acknowledgedAt; private set { if (Set(ref _acknowledgedAt, value)) OnPropertyChanged("IsAcknowledged"); } }
    public string Device => _notification.Device;
    public string Window => _notification.Window;
    public string Point => _notification.Point;
    public string Address => _notification.Address;
    public string Value { get => _value; private set => Set(ref _value, value); }
    public string Unit => _notification.Unit;
    /// <summary>
    /// Any level other than Low or High shows the last label.
    /// </summary>
    public string Level => _notification.Level switch { AlarmLevel.Low => "低限", AlarmLevel.High => "高限", _ => "正常" };
    public bool IsActive => !RecoveredAt.HasValue;
    public string State => IsActive ? "活动" : "已恢复";

    /// <summary>
    /// Replaces the value with the reading at recovery; a repeated call overwrites the earlier
    /// timestamp.
    /// </summary>
    public void Recover(DateTimeOffset timestamp, string value)
    {
        Value = value;
        RecoveredAt = timestamp;
        OnPropertyChanged(nameof(IsActive));
    }

    public void Acknowledge(DateTimeOffset timestamp)
    {
        // Only the first acknowledgement time is kept; later calls do nothing.
        AcknowledgedAt ??= timestamp;
    }
}
