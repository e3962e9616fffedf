/*
 * Holds one device's connection settings as strings bound to the UI. It validates and converts
 * them into a serial or TCP/UDP definition only when connecting, then builds the IModbusSession
 * that matches Mode. `_session` is the shared state: it is set only after a connect succeeds and
 * is cleared by a reconnect or a disconnect. Reads can drop the session and reconnect in a bounded
 * retry loop, while writes make a single attempt. Every counted result updates the health
 * counters. Connection events and traffic frames go to the two sinks passed to the constructor.
 */
using System.Collections.ObjectModel;
using System.IO;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// ModbusTcp comes first, so a device without a saved mode connects over Modbus TCP.
/// </summary>
public enum ConnectionMode { ModbusTcp, ModbusUdp, RtuOverTcp, AsciiOverTcp, AsciiOverUdp, SerialRtu, SerialAscii }

public sealed class DeviceViewModel : BindableBase, IAsyncDisposable
{
    /// <summary>
    /// Set to 1 by Interlocked.Exchange in DisposeAsync, so a second or concurrent dispose call
    /// returns immediately.
    /// </summary>
    private int _disposeStarted;
    /// <summary>
    /// Receives (kind, text) pairs, such as CONNECT with the endpoint description or DISCONNECT
    /// with the device name.
    /// </summary>
    private readonly Action<string, string> _eventSink;
    /// <summary>
    /// Each frame the session reports is passed here together with this device, so one sink can
    /// serve several devices.
    /// </summary>
    private readonly Action<DeviceViewModel, TrafficFrame> _trafficSink;

    private string _name;

    private ConnectionMode _mode;
    /// <summary>
    /// The numeric TCP settings are kept as text so the bound text boxes can hold any input;
    /// ConnectAsync parses them and checks their ranges.
    /// </summary>
    private string _host = "127.0.0.1";
    private string _tcpPort = "502";
    private string _tcpConnectTimeoutMilliseconds = "2000";
    private string _tcpResponseTimeoutMilliseconds = "1000";
    private string _tcpRequestIntervalMilliseconds = "0";
    private bool _tcpNoDelay = true;
    private bool _tcpKeepAlive = true;

    /// <summary>
    /// Starts blank, so the RefreshAvailableSerialPorts call in the constructor selects the first
    /// discovered port, if there is one.
    /// </summary>
    private string _serialPortName = "";
    private string _baudRate = "9600";
    /// <summary>
    /// Parity and stop bits are stored as enum member names so CreateSerialDefinition can turn them
    /// back into enums with Enum.Parse.
    /// </summary>
    private string _parity = nameof(SerialParity.None);
    private string _dataBits = "8";
    private string _stopBits = nameof(SerialStopBits.One);
    /// <summary>
    /// The serial timings and buffer sizes below are checked together in ValidateSerialSettings
    /// before any serial session is built.
    /// </summary>
    private string _responseTimeoutMilliseconds = "1000";
    private string _writeTimeoutMilliseconds = "1000";
    private string _requestIntervalMilliseconds = "20";
    private SerialHandshake _handshake;
    private bool _dtrEnable;
    private bool _rtsEnable;
    private string _readBufferSize = "4096";
    private string _writeBufferSize = "2048";
    private string _status = "Not connected";
    private bool _autoReconnect = true;
    /// <summary>
    /// The reconnect settings are parsed again on every ExecuteReadAsync call, so edits apply to
    /// the next read.
    /// </summary>
    private string _reconnectDelayMilliseconds = "1000";
    private string _maximumReconnectAttempts = "3";
    private string _healthStatus = "Idle";
    /// <summary>
    /// These counters are changed only by RecordHealth; nothing in this class resets them.
    /// </summary>
    private long _successfulRequests;
    private long _failedRequests;
    private int _consecutiveFailures;
    /// <summary>
    /// Null until a session's ConnectAsync completes; ResetSessionForReconnectAsync and
    /// DisconnectAsync set it back to null.
    /// </summary>
    private IModbusSession? _session;

    public ObservableCollection<SerialPortOption> SuggestedPortNames { get; } = new();

    public ObservableCollection<PollingTaskViewModel> Tasks { get; } = new();

    public DeviceViewModel(
        string name,
        Action<string, string> eventSink,
        Action<DeviceViewModel, TrafficFrame> trafficSink)
    {
        _name = name;
        _eventSink = eventSink;
        _trafficSink = trafficSink;
        // SerialPortName is still blank at this point, so the first discovered port, if any,
        // becomes the default.
        RefreshAvailableSerialPorts();
    }

    /// <summary>
    /// Callers may pass a list of ports; otherwise the system catalog is queried. Duplicate names
    /// are merged case-insensitively and the first entry is kept, so COM3, com3, COM4 becomes COM3,
    /// COM4.
    /// </summary>
    public void RefreshAvailableSerialPorts(IEnumerable<SerialPortOption>? ports = null)
    {
        // The current name is captured before the list is rebuilt so it can be matched against the
        // new entries below.
        var configuredPort = SerialPortName;
        var discovered = (ports ?? SerialPortCatalog.GetAvailablePorts())
            .GroupBy(option => option.PortName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        SuggestedPortNames.Clear();
        foreach (var option in discovered)
        {
            SuggestedPortNames.Add(option);
        }

        // Matching ignores case, so a configured "com3" is replaced by the discovered spelling
        // "COM3".
        var configured = discovered.FirstOrDefault(option =>
            string.Equals(option.PortName, configuredPort, StringComparison.OrdinalIgnoreCase));
        if (configured is not null)
        {
            SerialPortName = configured.PortName;
        }
        else if (string.IsNullOrWhiteSpace(configuredPort) && SuggestedPortNames.Count > 0)
        {
            // A port is chosen automatically only when none is configured.
            SerialPortName = SuggestedPortNames[0].PortName;
        }
        else
        {
            // A configured port that is not currently present is kept as typed;
            // ValidateSerialSettings rejects it at connect time.
            SerialPortName = configuredPort;
        }
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    /// <summary>
    /// Listed in declaration order, so ModbusTcp is offered first.
    /// </summary>
    public static IReadOnlyList<ConnectionMode> ConnectionModes { get; } = Enum.GetValues<ConnectionMode>();

    public ConnectionMode Mode
    {
        get => _mode;
        set
        {
            // Set returns false when the value is unchanged, and then the derived flags are not
            // re-announced.
            if (!Set(ref _mode, value))
            {
                return;
            }

            // IsTcp, IsSerial and IsNetwork have no setters, so their change has to be raised here
            // for bindings to refresh.
            OnPropertyChanged(nameof(IsTcp));
            OnPropertyChanged(nameof(IsSerial));
            OnPropertyChanged(nameof(IsNetwork));
        }
    }

    /// <summary>
    /// The UDP modes are not TCP but are still network modes. For example, ModbusUdp gives IsTcp
    /// false and IsNetwork true.
    /// </summary>
    public bool IsTcp => Mode is ConnectionMode.ModbusTcp
        or ConnectionMode.RtuOverTcp or ConnectionMode.AsciiOverTcp;

    public bool IsSerial => Mode is ConnectionMode.SerialRtu or ConnectionMode.SerialAscii;

    public bool IsNetwork => !IsSerial;

    public string Host
    {
        get => _host;
        set => Set(ref _host, value);
    }

    public string TcpPort
    {
        get => _tcpPort;
        set => Set(ref _tcpPort, value);
    }

    public string TcpConnectTimeoutMilliseconds
    {
        get => _tcpConnectTimeoutMilliseconds;
        set => Set(ref _tcpConnectTimeoutMilliseconds, value);
    }

    public string TcpResponseTimeoutMilliseconds
    {
        get => _tcpResponseTimeoutMilliseconds;
        set => Set(ref _tcpResponseTimeoutMilliseconds, value);
    }

    public string TcpRequestIntervalMilliseconds
    {
        get => _tcpRequestIntervalMilliseconds;
        set => Set(ref _tcpRequestIntervalMilliseconds, value);
    }

    public bool TcpNoDelay
    {
        get => _tcpNoDelay;
        set => Set(ref _tcpNoDelay, value);
    }

    public bool TcpKeepAlive
    {
        get => _tcpKeepAlive;
        set => Set(ref _tcpKeepAlive, value);
    }

    public string SerialPortName
    {
        get => _serialPortName;
        set => Set(ref _serialPortName, value);
    }

    /// <summary>
    /// These are suggestions only; validation accepts any integer of 300 or more.
    /// </summary>
    public static IReadOnlyList<string> BaudRates { get; } =
    [
        "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200"
    ];

    public string BaudRate
    {
        get => _baudRate;
        set => Set(ref _baudRate, value);
    }

    /// <summary>
    /// Each entry is a SerialParity member name. ValidateSerialSettings checks membership with the
    /// default case-sensitive string comparison.
    /// </summary>
    public static IReadOnlyList<string> ParityOptions { get; } = [nameof(SerialParity.None), nameof(SerialParity.Even), nameof(SerialParity.Odd), nameof(SerialParity.Mark), nameof(SerialParity.Space)];

    public string Parity
    {
        get => _parity;
        set => Set(ref _parity, value);
    }

    /// <summary>
    /// Validation accepts 5 to 8 data bits, which is wider than this list.
    /// </summary>
    public static IReadOnlyList<string> DataBitOptions { get; } = ["7", "8"];

    public string DataBits
    {
        get => _dataBits;
        set => Set(ref _dataBits, value);
    }

    public static IReadOnlyList<string> StopBitOptions { get; } = [nameof(SerialStopBits.One), nameof(SerialStopBits.OnePointFive), nameof(SerialStopBits.Two)];

    public string StopBits
    {
        get => _stopBits;
        set => Set(ref _stopBits, value);
    }

    public string ResponseTimeoutMilliseconds
    {
        get => _responseTimeoutMilliseconds;
        set => Set(ref _responseTimeoutMilliseconds, value);
    }

    public string WriteTimeoutMilliseconds
    {
        get => _writeTimeoutMilliseconds;
        set => Set(ref _writeTimeoutMilliseconds, value);
    }

    public string RequestIntervalMilliseconds
    {
        get => _requestIntervalMilliseconds;
        set => Set(ref _requestIntervalMilliseconds, value);
    }

    public static IReadOnlyList<SerialHandshake> HandshakeOptions { get; } = Enum.GetValues<SerialHandshake>();

    public SerialHandshake Handshake
    {
        get => _handshake;
        set => Set(ref _handshake, value);
    }

    public bool DtrEnable
    {
        get => _dtrEnable;
        set => Set(ref _dtrEnable, value);
    }

    public bool RtsEnable
    {
        get => _rtsEnable;
        set => Set(ref _rtsEnable, value);
    }

    public string ReadBufferSize
    {
        get => _readBufferSize;
        set => Set(ref _readBufferSize, value);
    }

    public string WriteBufferSize
    {
        get => _writeBufferSize;
        set => Set(ref _writeBufferSize, value);
    }

    public string Status
    {
        get => _status;
        // Set only by connect, reconnect and disconnect; the view cannot write it.
        private set => Set(ref _status, value);
    }

    public bool AutoReconnect
    {
        get => _autoReconnect;
        set => Set(ref _autoReconnect, value);
    }

    public string ReconnectDelayMilliseconds
    {
        get => _reconnectDelayMilliseconds;
        set => Set(ref _reconnectDelayMilliseconds, value);
    }

    public string MaximumReconnectAttempts
    {
        get => _maximumReconnectAttempts;
        set => Set(ref _maximumReconnectAttempts, value);
    }

    public string HealthStatus
    {
        get => _healthStatus;
        private set => Set(ref _healthStatus, value);
    }

    public long SuccessfulRequests
    {
        get => _successfulRequests;
        private set => Set(ref _successfulRequests, value);
    }

    public long FailedRequests
    {
        get => _failedRequests;
        private set => Set(ref _failedRequests, value);
    }

    public int ConsecutiveFailures
    {
        get => _consecutiveFailures;
        private set => Set(ref _consecutiveFailures, value);
    }

    /// <summary>
    /// False both when there is no session and when the session reports that it is not connected.
    /// </summary>
    public bool IsConnected => _session?.IsConnected == true;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Calling this while already connected does nothing, so GetSessionAsync can call it
        // freely.
        if (IsConnected)
        {
            return;
        }

        IModbusSession session;
        // Serial settings are validated inside CreateSerialDefinition. As with the TCP checks
        // below, a settings error is thrown before the try block and leaves Status unchanged.
        if (IsSerial)
        {
            var definition = CreateSerialDefinition();
            // Serial ASCII uses the generic encoded session with the ASCII wire format; serial RTU
            // uses the dedicated RTU session. Both take the definition's effective response
            // timeout.
            session = Mode is ConnectionMode.SerialAscii
                ? new ModbusEncodedSession(
                    new SerialAsciiTransport(definition),
                    definition.EffectiveResponseTimeout,
                    ModbusWireFormat.Ascii,
                    "ASCII")
                : new ModbusRtuSession(new SerialRtuTransport(definition), definition.EffectiveResponseTimeout);
        }
        else
        {
            if (!int.TryParse(TcpPort, out var port))
            {
                throw new ArgumentException("TCP port must be numeric.");
            }

            // Each value must parse and fall within its range. For example, a connect timeout of
            // "50" is rejected because the minimum is 100.
            if (!int.TryParse(TcpConnectTimeoutMilliseconds, out var connectTimeout) ||
                connectTimeout is < 100 or > 60_000)
            {
                throw new ArgumentException("TCP connect timeout must be 100..60000 ms.");
            }

            if (!int.TryParse(TcpResponseTimeoutMilliseconds, out var responseTimeout) ||
                responseTimeout is < 50 or > 60_000)
            {
                throw new ArgumentException("TCP response timeout must be 50..60000 ms.");
            }

            if (!int.TryParse(TcpRequestIntervalMilliseconds, out var interval) ||
                interval is < 0 or > 60_000)
            {
                throw new ArgumentException("TCP request interval must be 0..60000 ms.");
            }

            // A new Guid is created on every connect, so each session gets its own definition
            // identity.
            var tcpDefinition = new TcpConnectionDefinition(
                Guid.NewGuid(),
                Name,
                Host.Trim(),
                port,
                TimeSpan.FromMilliseconds(connectTimeout),
                TimeSpan.FromMilliseconds(responseTimeout),
                TimeSpan.FromMilliseconds(interval),
                TcpNoDelay,
                TcpKeepAlive);
            // Only network modes reach this switch, so the default arm covers ModbusTcp. ModbusUdp
            // uses the same session type as ModbusTcp, but over a UDP transport.
            session = Mode switch
            {
                ConnectionMode.ModbusUdp => new ModbusTcpSession(
                    new UdpTransport(tcpDefinition),
                    tcpDefinition.EffectiveResponseTimeout),
                ConnectionMode.RtuOverTcp => new ModbusEncodedSession(
                    new RawTcpTransport(tcpDefinition, asciiDelimited: false),
                    tcpDefinition.EffectiveResponseTimeout,
                    ModbusWireFormat.Rtu,
                    "RTU/TCP"),
                ConnectionMode.AsciiOverTcp => new ModbusEncodedSession(
                    new RawTcpTransport(tcpDefinition, asciiDelimited: true),
                    tcpDefinition.EffectiveResponseTimeout,
                    ModbusWireFormat.Ascii,
                    "ASCII/TCP"),
                ConnectionMode.AsciiOverUdp => new ModbusEncodedSession(
                    new UdpTransport(tcpDefinition),
                    tcpDefinition.EffectiveResponseTimeout,
                    ModbusWireFormat.Ascii,
                    "ASCII/UDP"),
                _ => new ModbusTcpSession(new TcpTransport(tcpDefinition), tcpDefinition.EffectiveResponseTimeout)
            };
        }

        try
        {
            await session.ConnectAsync(cancellationToken);
            // The field is assigned only after the connect succeeds, so a failed attempt never
            // leaves a half-open session in `_session`.
            _session = session;
            // The handler is attached to each new session; a session dropped by reconnect or
            // disconnect is disposed along with its subscription.
            session.TrafficObserved += frame => _trafficSink(this, frame);
            Status = IsNetwork
                ? $"已连接 {Host}:{TcpPort}"
                : $"已连接 {SerialPortName} @ {BaudRate}";
            OnPropertyChanged(nameof(IsConnected));
            // The serial summary joins the data bits, the first letter of the parity name and the
            // stop-bit name. For example, "8", "None" and "One" give "8NOne".
            _eventSink("CONNECT", $"{Name}: " + (IsNetwork
                ? $"{Mode}, {Host}:{TcpPort}"
                : $"{Mode}, {SerialPortName}, {BaudRate}, {DataBits}{Parity[0]}{StopBits}"));
        }
        catch (Exception exception)
        {
            // The unused session is disposed and Status is updated before the original exception
            // is rethrown to the caller.
            await session.DisposeAsync();
            Status = $"连接失败：{DescribeConnectionFailure(exception)}";
            throw;
        }
    }

    /// <summary>
    /// For serial modes, common port exceptions are mapped to a message that names the port. The
    /// arms are tested in order and anything else falls back to the exception message. Network
    /// errors always use the exception message.
    /// </summary>
    private string DescribeConnectionFailure(Exception error) =>
        IsSerial
            ? error switch
            {
                UnauthorizedAccessException => $"串口 {SerialPortName} 被其他程序或设备连接占用",
                IOException => $"串口 {SerialPortName} 不可用、已断开或驱动异常",
                ArgumentException argumentException => argumentException.Message,
                InvalidOperationException => $"串口 {SerialPortName} 已经打开或状态无效",
                _ => error.Message
            }
            : error.Message;

    /// <summary>
    /// Connects lazily on first use; a failed connect propagates its exception to the caller.
    /// </summary>
    public async Task<IModbusSession> GetSessionAsync(CancellationToken cancellationToken)
    {
        if (!IsConnected)
        {
            await ConnectAsync(cancellationToken);
        }

        return _session ?? throw new InvalidOperationException("设备尚未建立可用连接。");
    }

    /// <summary>
    /// The reconnect settings are validated before any request is sent, so invalid values fail even
    /// a read that would have succeeded.
    /// </summary>
    public async Task<RequestResult> ExecuteReadAsync(
        ModbusRequest request,
        RequestPriority priority,
        CancellationToken cancellationToken)
    {
        if (!int.TryParse(ReconnectDelayMilliseconds, out var reconnectDelayMilliseconds) ||
            reconnectDelayMilliseconds is < 100 or > 60_000)
        {
            throw new ArgumentException("Reconnect delay must be 100..60000 ms.");
        }

        if (!int.TryParse(MaximumReconnectAttempts, out var maximumAttempts) ||
            maximumAttempts is < 0 or > 20)
        {
            throw new ArgumentException("Reconnect attempts must be 0..20.");
        }

        // Only poll reads with AutoReconnect enabled retry; reads of any other priority return
        // their first result.
        var retryAllowed = priority == RequestPriority.Poll && AutoReconnect;
        var attempt = 0;
        // With maximumAttempts = 3, the loop runs at most four times: attempt 0 is the first try
        // and attempts 1 to 3 are retries shown as "Reconnecting 1/3" through "3/3". With 0, it
        // runs once.
        while (true)
        {
            RequestResult result;
            try
            {
                result = await (await GetSessionAsync(cancellationToken))
                    .ExecuteAsync(request, priority, cancellationToken);
            }
            catch (Exception exception) when (attempt > 0 && exception is not OperationCanceledException)
            {
                // A reconnect that fails counts as a failed attempt, so the remaining attempts
                // still run.
                result = new RequestResult(null, exception, TimeSpan.Zero);
            }

            // A skipped poll returns without touching the health counters and is never retried.
            if (result.Error is PollRequestSkippedException)
            {
                return result;
            }

            // Every attempt is counted, so a read that fails once and then fails all three retries
            // adds 4 to FailedRequests.
            RecordHealth(result);
            if (result.Error is null || !retryAllowed || attempt >= maximumAttempts)
            {
                return result;
            }

            HealthStatus = $"Reconnecting {attempt + 1}/{maximumAttempts}";
            // Dropping the session makes the next GetSessionAsync call build and connect a new
            // one.
            await ResetSessionForReconnectAsync();
            // Cancelling during the delay ends the read with an OperationCanceledException instead
            // of a result.
            await Task.Delay(reconnectDelayMilliseconds, cancellationToken);
            attempt++;
        }
    }

    /// <summary>
    /// Writes make one attempt with Write priority and never reconnect; a connect failure
    /// propagates as an exception.
    /// </summary>
    public async Task<RequestResult> ExecuteWriteAsync(
        ModbusRequest request,
        CancellationToken cancellationToken)
    {
        var result = await (await GetSessionAsync(cancellationToken))
            .ExecuteAsync(request, RequestPriority.Write, cancellationToken);
        RecordHealth(result);
        return result;
    }

    /// <summary>
    /// On success the consecutive count resets to 0. Three failures in a row followed by one
    /// success take ConsecutiveFailures from 1 to 3 and then back to 0.
    /// </summary>
    private void RecordHealth(RequestResult result)
    {
        if (result.IsSuccess)
        {
            SuccessfulRequests++;
            ConsecutiveFailures = 0;
            HealthStatus =
                $"Healthy · OK {SuccessfulRequests} · Fail {FailedRequests} · {result.Elapsed.TotalMilliseconds:F0} ms · {DateTime.Now:HH:mm:ss}";
        }
        else
        {
            FailedRequests++;
            ConsecutiveFailures++;
            HealthStatus =
                $"Degraded · consecutive {ConsecutiveFailures} · OK {SuccessfulRequests} · Fail {FailedRequests}";
        }
    }

    /// <summary>
    /// The field is cleared before the old session is disposed, so IsConnected already reads false
    /// while disposal runs. Unlike DisconnectAsync, this leaves polling tasks running and raises no
    /// event.
    /// </summary>
    private async Task ResetSessionForReconnectAsync()
    {
        var session = _session;
        _session = null;
        if (session is not null)
        {
            await session.DisposeAsync();
        }

        Status = "Reconnecting";
        OnPropertyChanged(nameof(IsConnected));
    }

    /// <summary>
    /// Each task's polling is stopped before the session is disposed, so polling ends before its
    /// session goes away.
    /// </summary>
    public async Task DisconnectAsync()
    {
        foreach (var task in Tasks)
        {
            await task.StopPollingAsync();
            task.MarkDisconnected();
        }

        if (_session is not null)
        {
            await _session.DisposeAsync();
        }

        // Status is reset and IsConnected is raised even when there was no session, and the
        // DISCONNECT event is still sent.
        _session = null;
        Status = "未连接";
        OnPropertyChanged(nameof(IsConnected));
        _eventSink("DISCONNECT", Name);
    }

    /// <summary>
    /// Validation covers only the stored properties. Override values are parsed without being
    /// checked against the allowed options, so an invalid override surfaces as a parse exception
    /// instead. Trimming writes the name back to SerialPortName, so the bound view shows the
    /// trimmed value.
    /// </summary>
    public SerialConnectionDefinition CreateSerialDefinition(int? overrideBaudRate = null, string? overrideParity = null, string? overrideDataBits = null, string? overrideStopBits = null)
    {
        SerialPortName = SerialPortName.Trim();
        ValidateSerialSettings();
        // Parsing ignores case, although ValidateSerialSettings has already required the stored
        // names to match the option lists exactly.
        var parity = Enum.Parse<SerialParity>(overrideParity ?? Parity, ignoreCase: true);
        var stopBits = Enum.Parse<SerialStopBits>(overrideStopBits ?? StopBits, ignoreCase: true);
        return new SerialConnectionDefinition(
            Guid.NewGuid(),
            Name,
            SerialPortName,
            overrideBaudRate ?? int.Parse(BaudRate),
            parity,
            int.Parse(overrideDataBits ?? DataBits),
            stopBits,
            TimeSpan.FromMilliseconds(int.Parse(ResponseTimeoutMilliseconds)),
            TimeSpan.FromMilliseconds(int.Parse(RequestIntervalMilliseconds)),
            TimeSpan.FromMilliseconds(int.Parse(WriteTimeoutMilliseconds)),
            Handshake,
            DtrEnable,
            RtsEnable,
            int.Parse(ReadBufferSize),
            int.Parse(WriteBufferSize));
    }

    /// <summary>
    /// The checks run in order and the first failure is thrown as an ArgumentException carrying its
    /// own message.
    /// </summary>
    private void ValidateSerialSettings()
    {
        if (string.IsNullOrWhiteSpace(SerialPortName))
        {
            throw new ArgumentException("必须选择串口。");
        }

        // The port list is read fresh on each validation, so a port unplugged after the last
        // refresh is caught here.
        var availablePorts = SerialRtuTransport.GetPortNames();
        if (!availablePorts.Contains(SerialPortName, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"串口 {SerialPortName} 当前不存在或已经拔出，请重新选择。");
        }

        if (!int.TryParse(BaudRate, out var baudRate) ||
            baudRate < 300)
        {
            throw new ArgumentException("波特率无效。");
        }

        if (!int.TryParse(DataBits, out var dataBits) ||
            dataBits is < 5 or > 8)
        {
            throw new ArgumentException("数据位无效。");
        }

        if (!int.TryParse(ResponseTimeoutMilliseconds, out var responseTimeout) ||
            responseTimeout is < 50 or > 60_000)
        {
            throw new ArgumentException("Response timeout must be 50..60000 ms.");
        }

        if (!int.TryParse(WriteTimeoutMilliseconds, out var writeTimeout) ||
            writeTimeout is < 50 or > 60_000)
        {
            throw new ArgumentException("Write timeout must be 50..60000 ms.");
        }

        if (!int.TryParse(RequestIntervalMilliseconds, out var requestInterval) ||
            requestInterval is < 0 or > 60_000)
        {
            throw new ArgumentException("Request interval must be 0..60000 ms.");
        }

        if (!int.TryParse(ReadBufferSize, out var readBufferSize) ||
            readBufferSize is < 128 or > 1_048_576)
        {
            throw new ArgumentException("Read buffer must be 128..1048576 bytes.");
        }

        if (!int.TryParse(WriteBufferSize, out var writeBufferSize) ||
            writeBufferSize is < 128 or > 1_048_576)
        {
            throw new ArgumentException("Write buffer must be 128..1048576 bytes.");
        }

        // Because `or` combines the patterns, this reads as RtsEnable && (Handshake is
        // RequestToSend or RequestToSendXOnXOff): forcing RTS on is rejected only with a handshake
        // that drives RTS.
        if (RtsEnable && Handshake is SerialHandshake.RequestToSend or SerialHandshake.RequestToSendXOnXOff)
        {
            throw new ArgumentException("RTS cannot be forced on while RTS/CTS handshake is enabled.");
        }

        // Uses the default case-sensitive comparison, so "none" is rejected even though Enum.Parse
        // would accept it.
        if (!ParityOptions.Contains(Parity) || !StopBitOptions.Contains(StopBits))
        {
            throw new ArgumentException("校验位或停止位无效。");
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        // Iterates a snapshot so that changes to Tasks during disposal cannot break the
        // enumeration.
        foreach (var task in Tasks.ToArray())
        {
            await task.DisposeAsync();
        }

        // Runs after the tasks are disposed; it still stops each task's polling, closes the
        // session and sends the DISCONNECT event.
        await DisconnectAsync();
    }
}
