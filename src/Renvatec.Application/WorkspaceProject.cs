/*
 * Describes a saved workspace as plain data: the project holds devices, each device holds its
 * polling tasks, each task holds its named data points, and the project also holds the window
 * layout. Most numeric and enum settings are strings, so nothing here validates them and readers
 * must parse them. Every property is init-only with a default that new objects start from.
 */
namespace Renvatec.Application;

using Renvatec.Domain;

public sealed class WorkspaceProject
{
    /// <summary>
    /// SchemaVersion starts at this constant for new objects; a loaded file may carry another
    /// number, which a reader can compare against it.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// Defaults to the moment the object is built, in UTC, not the moment it is written out.
    /// </summary>
    public DateTimeOffset SavedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public List<WorkspaceDevice> Devices { get; init; } = [];
    public WorkspaceLayout Layout { get; init; } = new();
}

public sealed class WorkspaceDevice
{
    public string Name { get; init; } = "设备";
    /// <summary>
    /// TCP and serial settings sit side by side on every device whatever the mode, so switching
    /// ConnectionMode keeps both sets.
    /// </summary>
    public string ConnectionMode { get; init; } = "ModbusTcp";
    public string Host { get; init; } = "127.0.0.1"; public string TcpPort { get; init; } = "502";
    public string TcpConnectTimeoutMilliseconds { get; init; } = "2000"; public string TcpResponseTimeoutMilliseconds { get; init; } = "1000"; public string TcpRequestIntervalMilliseconds { get; init; } = "0";
    public bool TcpNoDelay { get; init; } = true; public bool TcpKeepAlive { get; init; } = true; public bool AutoReconnect { get; init; } = true;
    public string ReconnectDelayMilliseconds { get; init; } = "1000"; public string MaximumReconnectAttempts { get; init; } = "3";
    public string SerialPortName { get; init; } = "COM1";
    public string BaudRate { get; init; } = "9600"; public string Parity { get; init; } = "None";
    public string DataBits { get; init; } = "8"; public string StopBits { get; init; } = "One";
    public string ResponseTimeoutMilliseconds { get; init; } = "1000"; public string WriteTimeoutMilliseconds { get; init; } = "1000"; public string RequestIntervalMilliseconds { get; init; } = "20";
    public string Handshake { get; init; } = "None"; public bool DtrEnable { get; init; } public bool RtsEnable { get; init; }
    public string ReadBufferSize { get; init; } = "4096"; public string WriteBufferSize { get; init; } = "2048";
    public List<WorkspacePollingTask> Tasks { get; init; } = [];
}

public sealed class WorkspacePollingTask
{
    public string Name { get; init; } = "数据窗口"; public bool WasPolling { get; init; }
    /// <summary>
    /// Defaults to 3; this is the only numeric task setting kept as a number rather than as text.
    /// </summary>
    public byte FunctionCode { get; init; } = 3;
    /// <summary>
    /// Enum defaults use nameof, so renaming the enum member changes the stored text and older
    /// files stop matching it. The enums are named in full because the properties share their
    /// names.
    /// </summary>
    public string UnitId { get; init; } = "1"; public string Address { get; init; } = "0"; public string AddressDisplayMode { get; init; } = nameof(Renvatec.Application.AddressDisplayMode.ProtocolZeroBased);
    public string Quantity { get; init; } = "10"; public string IntervalMilliseconds { get; init; } = "1000";
    public string DisplayDataType { get; init; } = nameof(Renvatec.Protocol.DisplayDataType.UInt16);
    public string ByteOrder { get; init; } = nameof(Renvatec.Protocol.ByteOrder.Abcd);
    public string Scale { get; init; } = "1"; public string Offset { get; init; } = "0"; public string Unit { get; init; } = "";
    public string BulkWriteValues { get; init; } = "0,0"; public string PointNames { get; init; } = "";
    public List<WorkspaceDataPoint> Points { get; init; } = [];
    public string LowAlarm { get; init; } = ""; public string HighAlarm { get; init; } = "";
}
public sealed class WorkspaceDataPoint
{
    /// <summary>
    /// Pairs a display name with an integer Offset.
    /// </summary>
    public int Offset { get; init; } public string Name { get; init; } = "";
}

public sealed class WorkspaceLayout
{
    public double Left { get; init; } public double Top { get; init; }
    public double Width { get; init; } = 1360; public double Height { get; init; } = 820;
    /// <summary>
    /// The selected indices default to 0 and are not checked here against Devices or a device's
    /// Tasks.
    /// </summary>
    public bool Maximized { get; init; } public int SelectedDeviceIndex { get; init; }
    public int SelectedTaskIndex { get; init; }
    public int SelectedMainTabIndex { get; init; }
    public bool ShowFileToolbar { get; init; } = true; public bool ShowConnectionToolbar { get; init; } = true;
    public bool ShowRunToolbar { get; init; } = true; public bool ShowRecordToolbar { get; init; } = true;
    public bool IsCompactToolbar { get; init; } = true;
    public bool ShowPointAnalysisView { get; init; } = true;
    /// <summary>
    /// Favorites are kept by device name, and unnamed devices all share the default name, so one
    /// entry can match several devices.
    /// </summary>
    public List<string> FavoriteDeviceNames { get; init; } = [];
}
