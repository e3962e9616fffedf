/*
 * Node of a navigation tree with section, device, station and register-group levels. Each node
 * holds fixed identity data plus expand and selection state. It derives its glyph, colours, badge,
 * status text and tooltip from its Kind and from the device or polling task it references. Station
 * nodes aggregate over the device's tasks that share their UnitId. These display values are
 * computed rather than stored, so RefreshStatus must be called after device or task state changes
 * to push new values to bindings, recursively through Children.
 */
using System.Collections.ObjectModel;

namespace Renvatec.Presentation.Wpf;

public enum NavigationNodeKind { Section, Device, Station, RegisterGroup }

public sealed class NavigationNodeViewModel : BindableBase
{
    private bool _isExpanded;
    private bool _isSelected;

    /// <summary>
    /// Device and task may be null. Each display property reaches them through null checks and
    /// falls to its default branch when they are absent.
    /// </summary>
    public NavigationNodeViewModel(string key, NavigationNodeKind kind, string name, DeviceViewModel? device, PollingTaskViewModel? task, string unitId)
    {
        Key = key;
        Kind = kind;
        Name = name;
        Device = device;
        Task = task;
        UnitId = unitId;
    }

    public string Key { get; }

    public NavigationNodeKind Kind { get; }

    public string Name { get; }

    public DeviceViewModel? Device { get; }

    public PollingTaskViewModel? Task { get; }

    public string UnitId { get; }

    public ObservableCollection<NavigationNodeViewModel> Children { get; } = [];

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    /// <summary>
    /// Switch arms are tested in order, so an active alarm outranks polling. For example, a station
    /// with one polling task and one row in HIGH state shows the alarm glyph, not the polling one.
    /// </summary>
    public string StatusGlyph => Kind switch
    {
        NavigationNodeKind.Section => "",
        NavigationNodeKind.Device => Device?.IsConnected == true ? "●" : "○",
        NavigationNodeKind.Station when HasActiveAlarm => "!",
        NavigationNodeKind.Station when StationTasks.Any(task => task.IsPolling) => "●",
        NavigationNodeKind.Station => "○",
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "!",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "●",
        _ => "○"
    };

    public string StatusBrush => Kind switch
    {
        NavigationNodeKind.Section => "Transparent",
        NavigationNodeKind.Device => Device?.IsConnected == true ? "#147D64" : "#E53935",
        NavigationNodeKind.Station when HasActiveAlarm => "#B7791F",
        NavigationNodeKind.Station when StationTasks.Any(task => task.IsPolling) => "#147D64",
        NavigationNodeKind.Station => "#7A8793",
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "#B7791F",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "#147D64",
        _ => "#7A8793"
    };

    /// <summary>
    /// Station text counts only tasks with this node's UnitId: with 3 such tasks and 2 polling, it
    /// reads "2/3" plus the polling label. For groups, recording-and-polling is tested before
    /// recording alone so that both states show.
    /// </summary>
    public string StatusText => Kind switch
    {
        NavigationNodeKind.Section => "",
        NavigationNodeKind.Device => Device?.IsConnected == true ? "已连接" : "未连接",
        NavigationNodeKind.Station when HasActiveAlarm => $"{StationTasks.Count}组 · 报警",
        NavigationNodeKind.Station when StationTasks.Any(task => task.IsPolling) => $"{StationTasks.Count(task => task.IsPolling)}/{StationTasks.Count} 轮询",
        NavigationNodeKind.Station => $"{StationTasks.Count}组",
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "报警",
        NavigationNodeKind.RegisterGroup when Task?.IsRecording == true && Task.IsPolling => "轮询 · REC",
        NavigationNodeKind.RegisterGroup when Task?.IsRecording == true => "REC",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "轮询中",
        _ => "已停止"
    };

    /// <summary>
    /// Register groups reuse StatusText as their badge, so the badge follows the same alarm-first
    /// precedence.
    /// </summary>
    public string BadgeText => Kind switch
    {
        NavigationNodeKind.Station => "ID " + UnitId,
        NavigationNodeKind.RegisterGroup => StatusText,
        _ => ""
    };

    public string BadgeBackground => Kind switch
    {
        NavigationNodeKind.Station => "#1976D2",
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "#FFF0D9",
        NavigationNodeKind.RegisterGroup when Task?.IsRecording == true => "#EDE7F6",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "#E5F6EF",
        _ => "#EEF1F4"
    };

    public string BadgeForeground => Kind switch
    {
        NavigationNodeKind.Station => "White",
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "#A15C00",
        NavigationNodeKind.RegisterGroup when Task?.IsRecording == true => "#6F42C1",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "#147D64",
        _ => "#68737D"
    };

    public string StatusToolTip => Kind switch
    {
        NavigationNodeKind.Device => Device == null ? Name : $"{Device.Name} · {Device.Status} · {Device.HealthStatus}",
        NavigationNodeKind.Station => $"从站 {UnitId} · {StationTasks.Count} 个寄存器分组",
        NavigationNodeKind.RegisterGroup when Task != null => $"{Task.Name} · {Task.AddressLabel} {Task.Address} · 数量 {Task.Quantity} · {Task.Status}",
        _ => Name
    };

    /// <summary>
    /// Rebuilt on every access by filtering the device's tasks on UnitId. It is empty when there is
    /// no device, so such a station counts zero groups.
    /// </summary>
    private List<PollingTaskViewModel> StationTasks => Device?.Tasks.Where(task => task.UnitId == UnitId).ToList() ?? [];

    /// <summary>
    /// An alarm is any data row whose AlarmState is exactly LOW or HIGH. Any other state, including
    /// null, counts as no alarm.
    /// </summary>
    private bool HasActiveAlarm => Kind switch
    {
        NavigationNodeKind.RegisterGroup => Task?.DataRows.Any(row => row.AlarmState is "LOW" or "HIGH") == true,
        NavigationNodeKind.Station => StationTasks.Any(task => task.DataRows.Any(row => row.AlarmState is "LOW" or "HIGH")),
        _ => false
    };

    /// <summary>
    /// Raises change events for every computed display property, then recurses into children, so
    /// refreshing a device node also updates the stations and groups beneath it.
    /// </summary>
    public void RefreshStatus()
    {
        OnPropertyChanged(nameof(StatusGlyph));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(BadgeBackground));
        OnPropertyChanged(nameof(BadgeForeground));
        OnPropertyChanged(nameof(StatusToolTip));
        foreach (var child in Children)
        {
            child.RefreshStatus();
        }
    }
}
