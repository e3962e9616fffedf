using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Protocol;
using WApplication = System.Windows.Application;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// The main window's state: devices and their data windows, the navigation tree, event log,
/// traffic, alarms, scans and the workspace file. Licensed jobs ask LicenseManager first and show
/// its reason when refused.
/// </summary>
public sealed class MainViewModel : BindableBase
{
    /// <summary>
    /// New rows go in at index 0, so when a cap is exceeded the oldest row is dropped from the end.
    /// </summary>
    private const int MaximumTrafficRows = 2000;
    private const int MaximumEventRows = 500;
    /// <summary>
    /// Opening and saving share these options, so a saved file reads back with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions WorkspaceJson = new() { WriteIndented = true };
    private readonly LicenseManager _license;
    private readonly ITelemetryService _telemetry;
    private DeviceViewModel? _selectedDevice;
    private PollingTaskViewModel? _selectedTask;
    private AlarmEventViewModel? _selectedAlarm;
    private string _statusMessage = "就绪";
    private string _licenseStatusText = "";
    /// <summary>
    /// This holds the layout fields the window does not pass to SaveProjectAsync, so they are
    /// written back unchanged. A new project resets it.
    /// </summary>
    private WorkspaceLayout _loadedLayout = new();
    private CancellationTokenSource? _scanCancellation;
    private bool _isScanning;
    private string _scanStatus = "";
    /// <summary>
    /// This counter only ever increases. Closing or opening a project does not reset it, so default
    /// device names never repeat within a run.
    /// </summary>
    private int _deviceNumber;

    public MainViewModel(LicenseManager license, ITelemetryService telemetry)
    {
        _license = license;
        _telemetry = telemetry;
        // The snapshot may change on another thread. OnUiThread posts the update with BeginInvoke,
        // so the manager does not wait for the UI.
        _license.SnapshotChanged += _ => OnUiThread(UpdateLicenseStatus);
        UpdateLicenseStatus();
        AddDeviceCommand = new RelayCommand(() => AddDevice());
        // Every action goes through GuardAsync, so a failure becomes status text and a log line
        // instead of an exception.
        RemoveDeviceCommand = new AsyncCommand(() => GuardAsync(RemoveDeviceAsync), () => SelectedDevice is not null);
        ConnectCommand = new AsyncCommand(() => GuardAsync(ConnectAsync), () => SelectedDevice is not null);
        // The null-forgiving reads of SelectedDevice and SelectedTask rely on CanExecute having
        // required a selection.
        DisconnectCommand = new AsyncCommand(() => GuardAsync(() => SelectedDevice!.DisconnectAsync()), () => SelectedDevice is not null);
        AddDataWindowCommand = new RelayCommand(AddDataWindow, () => SelectedTask is not null);
        RemoveDataWindowCommand = new AsyncCommand(() => GuardAsync(RemoveDataWindowAsync), () => SelectedTask is not null);
        ReadOnceCommand = new AsyncCommand(() => GuardAsync(() => SelectedTask!.ReadOnceAsync()), () => SelectedTask is not null);
        // StartPolling is synchronous, so it is a RelayCommand wrapped by Guard instead of
        // GuardAsync.
        StartPollingCommand = new RelayCommand(() => Guard(() => SelectedTask!.StartPolling()), () => SelectedTask is not null);
        StopPollingCommand = new AsyncCommand(() => GuardAsync(() => SelectedTask!.StopPollingAsync()), () => SelectedTask is not null);
        BulkWriteCommand = new AsyncCommand(() => GuardAsync(() => SelectedTask!.BulkWriteAsync()), () => SelectedTask is not null);
        StopRecordingCommand = new AsyncCommand(() => GuardAsync(() => SelectedTask!.StopRecordingAsync()), () => SelectedTask is not null);
        ClearTrafficCommand = new RelayCommand(TrafficRows.Clear);
        AcknowledgeAlarmCommand = new RelayCommand(() => SelectedAlarm?.Acknowledge(DateTimeOffset.Now));
        UnitScanCommand = new AsyncCommand(() => GuardAsync(UnitScanAsync), () => !IsScanning && SelectedDevice is not null);
        // The baud rate probe opens the serial port itself at each rate, so this scan requires a
        // serial device that is not connected.
        BaudRateScanCommand = new AsyncCommand(() => GuardAsync(BaudRateScanAsync), () => !IsScanning && SelectedDevice is { IsSerial: true, IsConnected: false });
        // Stop only signals cancellation. RunScanAsync clears the token source and the scanning
        // flag.
        StopScanCommand = new RelayCommand(() => _scanCancellation?.Cancel(), () => IsScanning);
    }

    public ObservableCollection<DeviceViewModel> Devices { get; } = new();
    public ObservableCollection<NavigationNodeViewModel> NavigationRoots { get; } = new();
    public ObservableCollection<string> EventLog { get; } = new();
    public ObservableCollection<TrafficRow> TrafficRows { get; } = new();
    public ObservableCollection<AlarmEventViewModel> Alarms { get; } = new();
    public ObservableCollection<ScanResultRow> ScanResults { get; } = new();

    public RelayCommand AddDeviceCommand { get; }
    public AsyncCommand RemoveDeviceCommand { get; }
    public AsyncCommand ConnectCommand { get; }
    public AsyncCommand DisconnectCommand { get; }
    public RelayCommand AddDataWindowCommand { get; }
    public AsyncCommand RemoveDataWindowCommand { get; }
    public AsyncCommand ReadOnceCommand { get; }
    public RelayCommand StartPollingCommand { get; }
    public AsyncCommand StopPollingCommand { get; }
    public AsyncCommand BulkWriteCommand { get; }
    public AsyncCommand StopRecordingCommand { get; }
    public RelayCommand ClearTrafficCommand { get; }
    public RelayCommand AcknowledgeAlarmCommand { get; }
    public AsyncCommand UnitScanCommand { get; }
    public AsyncCommand BaudRateScanCommand { get; }
    public RelayCommand StopScanCommand { get; }

    public DeviceViewModel? SelectedDevice
    {
        get => _selectedDevice;
        set { if (Set(ref _selectedDevice, value)) RefreshCommands(); }
    }

    public PollingTaskViewModel? SelectedTask
    {
        get => _selectedTask;
        set { if (Set(ref _selectedTask, value)) RefreshCommands(); }
    }

    public AlarmEventViewModel? SelectedAlarm { get => _selectedAlarm; set => Set(ref _selectedAlarm, value); }
    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }
    public string LicenseStatusText { get => _licenseStatusText; private set => Set(ref _licenseStatusText, value); }

    /// <summary>
    /// The scan inputs stay strings until a scan starts. A value that does not parse or does not
    /// fit, such as "300" for a unit, throws there and GuardAsync shows it.
    /// </summary>
    public string ScanFirstUnit { get; set; } = "1";
    public string ScanLastUnit { get; set; } = "10";
    public ModbusFunction ScanFunction { get; set; } = ModbusFunction.ReadHoldingRegisters;
    public string ScanAddress { get; set; } = "0";
    public string ScanQuantity { get; set; } = "1";
    public string ScanDelayMilliseconds { get; set; } = "50";
    public string BaudRateCandidates { get; set; } = "9600,19200,38400,57600,115200";
    public bool IsScanning { get => _isScanning; private set { if (Set(ref _isScanning, value)) RefreshCommands(); } }
    public string ScanStatus { get => _scanStatus; private set => Set(ref _scanStatus, value); }

    public DeviceViewModel AddDevice(string? name = null)
    {
        // Log messages are marshalled to the UI thread here. OnTraffic marshals traffic itself.
        var device = new DeviceViewModel(name ?? $"设备 {++_deviceNumber}", (kind, text) => OnUiThread(() => Log(kind, text)), OnTraffic);
        device.PropertyChanged += OnStateChanged;
        device.Tasks.CollectionChanged += (_, _) => RebuildNavigation();
        Devices.Add(device);
        SelectedDevice = device;
        SelectedTask = null;
        RebuildNavigation();
        return device;
    }

    private async Task RemoveDeviceAsync()
    {
        var device = SelectedDevice!;
        // The device is disposed before it leaves the list, so its work stops first. Selection
        // then moves to the first remaining device and its first window, or to null when none
        // remain.
        await device.DisposeAsync();
        Devices.Remove(device);
        SelectedDevice = Devices.FirstOrDefault();
        SelectedTask = SelectedDevice?.Tasks.FirstOrDefault();
        RebuildNavigation();
    }

    private async Task ConnectAsync()
    {
        var device = SelectedDevice!;
        // A refusal returns without throwing, so no connection telemetry is recorded for it.
        if (!_license.IsAllowed(Capability.Connect, out var reason))
        {
            Refuse(reason);
            return;
        }

        var started = DateTimeOffset.UtcNow;
        Exception? error = null;
        try
        {
            await device.ConnectAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            error = exception;
            // The exception is rethrown so GuardAsync shows it. The finally block records
            // telemetry for both outcomes.
            throw;
        }
        finally
        {
            _telemetry.Track("connection.completed", Outcome(started, error, ("connectionMode", device.Mode.ToString())));
        }
    }

    /// <summary>
    /// A new station gets its first data window with the slave id; the tree then shows it.
    /// </summary>
    public void AddStation(byte slaveId) => AddTask(SelectedDevice!, "数据窗口 1", slaveId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Unit ids that do not parse as a byte, and 0, are dropped, and repeats collapse. For example,
    /// "1", "1", "abc", "0" and "7" give 1 and 7.
    /// </summary>
    public IEnumerable<byte> ExistingSlaveIds(DeviceViewModel device) =>
        device.Tasks.Select(task => byte.TryParse(task.UnitId, out var id) ? id : (byte)0).Where(id => id != 0).Distinct();

    private void AddDataWindow()
    {
        var station = SelectedTask!;
        // Numbering is by count, not by the highest existing number. A station holding two windows
        // gets window 3.
        var count = station.Device.Tasks.Count(task => task.UnitId == station.UnitId);
        AddTask(station.Device, $"数据窗口 {count + 1}", station.UnitId);
    }

    private PollingTaskViewModel AddTask(DeviceViewModel device, string name, string unitId)
    {
        var task = new PollingTaskViewModel(device, _license, _telemetry, name, unitId);
        task.PropertyChanged += OnStateChanged;
        task.AlarmRaised += OnAlarm;
        device.Tasks.Add(task);
        SelectedDevice = device;
        SelectedTask = task;
        RebuildNavigation();
        return task;
    }

    private async Task RemoveDataWindowAsync()
    {
        var task = SelectedTask!;
        // After removal, selection prefers another window of the same station, then any window of
        // the device, then null.
        await task.DisposeAsync();
        task.Device.Tasks.Remove(task);
        SelectedTask = task.Device.Tasks.FirstOrDefault(other => other.UnitId == task.UnitId) ?? task.Device.Tasks.FirstOrDefault();
        RebuildNavigation();
    }

    /// <summary>
    /// A device node selects the device and its first data window, a station node its first data
    /// window, a register group node its own.
    /// </summary>
    public void Select(NavigationNodeViewModel? node)
    {
        // The section node has no device, so selecting it leaves the selection unchanged.
        if (node?.Device is not { } device)
        {
            return;
        }

        SelectedDevice = device;
        SelectedTask = node.Task ?? device.Tasks.FirstOrDefault(task => node.Kind != NavigationNodeKind.Station || task.UnitId == node.UnitId);
    }

    private void RebuildNavigation()
    {
        NavigationRoots.Clear();
        var section = new NavigationNodeViewModel("devices", NavigationNodeKind.Section, "设备", null, null, "") { IsExpanded = true };
        foreach (var device in Devices)
        {
            // Node keys come from list positions, so they shift when an earlier device or window
            // is removed.
            var deviceKey = $"device:{Devices.IndexOf(device)}";
            var deviceNode = new NavigationNodeViewModel(deviceKey, NavigationNodeKind.Device, device.Name, device, null, "") { IsExpanded = true };
            // Numeric ids sort by value, so "2" comes before "10". Ids that are not numeric go
            // last. OrderBy is stable, so ties keep their first-seen order.
            foreach (var unitId in device.Tasks.Select(task => task.UnitId).Distinct().OrderBy(id => int.TryParse(id, out var number) ? number : int.MaxValue))
            {
                var stationNode = new NavigationNodeViewModel($"{deviceKey}/station:{unitId}", NavigationNodeKind.Station, $"从站 {unitId}", device, null, unitId) { IsExpanded = true };
                foreach (var task in device.Tasks.Where(task => task.UnitId == unitId))
                {
                    stationNode.Children.Add(new NavigationNodeViewModel($"{stationNode.Key}/task:{device.Tasks.IndexOf(task)}", NavigationNodeKind.RegisterGroup,
                        task.Name, device, task, unitId) { IsSelected = task == SelectedTask });
                }

                deviceNode.Children.Add(stationNode);
            }

            section.Children.Add(deviceNode);
        }

        NavigationRoots.Add(section);
    }

    /// <summary>
    /// Names and slave ids place nodes in the tree, so they rebuild it; any other state only
    /// refreshes the status marks.
    /// </summary>
    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DeviceViewModel.Name) or nameof(PollingTaskViewModel.UnitId))
        {
            RebuildNavigation();
        }
        else
        {
            foreach (var root in NavigationRoots)
            {
                root.RefreshStatus();
            }
        }

        // BaudRateScanCommand's CanExecute reads these two device flags.
        if (e.PropertyName is nameof(DeviceViewModel.IsConnected) or nameof(DeviceViewModel.IsSerial))
        {
            RefreshCommands();
        }
    }

    private void OnAlarm(AlarmNotification notification)
    {
        if (notification.Kind == AlarmTransitionKind.Activated)
        {
            Alarms.Insert(0, new AlarmEventViewModel(notification));
            Log("ALARM", $"{notification.Device}/{notification.Window} {notification.Point} {notification.Value}{notification.Unit}");
        }
        else
        {
            // A recovery updates every still-active entry with the same key, and the entry stays
            // in the list. With no match, the recovery is only logged.
            foreach (var alarm in Alarms.Where(alarm => alarm.Key == notification.Key && alarm.IsActive))
            {
                alarm.Recover(notification.Timestamp, notification.Value);
            }

            Log("RECOVER", $"{notification.Device}/{notification.Window} {notification.Point} {notification.Value}{notification.Unit}");
        }
    }

    /// <summary>
    /// Sessions raise traffic on their worker threads, so each frame is marshalled to the UI
    /// thread before it reaches the bound list.
    /// </summary>
    private void OnTraffic(DeviceViewModel device, TrafficFrame frame)
    {
        // The function column is filled only for transmitted frames whose detail starts with "FC
        // ". For example, "FC 03 …" gives "03 …".
        var function = frame.Direction == TrafficDirection.Transmit && frame.Detail.StartsWith("FC ", StringComparison.Ordinal) ? frame.Detail[3..] : "";
        var row = new TrafficRow(frame.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), device.Name, frame.Transport,
            frame.Direction.ToString(), frame.CorrelationId, frame.Frame.Length,
            frame.Elapsed is { } elapsed ? $"{elapsed.TotalMilliseconds:F0} ms" : "", Convert.ToHexString(frame.Frame), frame.Detail, function);
        // The row is built on the session's thread. Only the list change is marshalled.
        OnUiThread(() =>
        {
            TrafficRows.Insert(0, row);
            if (TrafficRows.Count > MaximumTrafficRows)
            {
                TrafficRows.RemoveAt(TrafficRows.Count - 1);
            }
        });
    }

    private async Task UnitScanAsync()
    {
        var device = SelectedDevice!;
        // Connect is checked only when the scan would have to connect. Reason is overwritten only
        // by the second check, so the refusal names whichever check failed.
        if (!_license.IsAllowed(Capability.Scan, out var reason) ||
            (!device.IsConnected && !_license.IsAllowed(Capability.Connect, out reason)))
        {
            Refuse(reason);
            return;
        }

        var probe = CreateProbe();
        // Inputs are parsed before RunScanAsync, so bad input fails before the previous results
        // are cleared.
        var first = byte.Parse(ScanFirstUnit, CultureInfo.InvariantCulture);
        var last = byte.Parse(ScanLastUnit, CultureInfo.InvariantCulture);
        var delay = TimeSpan.FromMilliseconds(int.Parse(ScanDelayMilliseconds, CultureInfo.InvariantCulture));
        await RunScanAsync("unit", async token =>
        {
            var scanner = new UnitScanner(await device.GetSessionAsync(token));
            await foreach (var evidence in scanner.ScanAsync(first, last, probe, delay, token))
            {
                AddScanResult("站址", evidence.UnitId.ToString(CultureInfo.InvariantCulture), evidence);
            }
        });
    }

    private async Task BaudRateScanAsync()
    {
        var device = SelectedDevice!;
        // Connect is always required here, because the probe opens the port on its own.
        if (!_license.IsAllowed(Capability.Scan, out var reason) || !_license.IsAllowed(Capability.Connect, out reason))
        {
            Refuse(reason);
            return;
        }

        // Empty entries and spaces are dropped. For example, "9600, ,19200" gives 9600 and 19200.
        var candidates = BaudRateCandidates.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(text => int.Parse(text, CultureInfo.InvariantCulture)).ToArray();
        // Every baud rate is probed against ScanFirstUnit only.
        var probe = new SerialBaudRateProbe(device, CreateProbe(), byte.Parse(ScanFirstUnit, CultureInfo.InvariantCulture));
        await RunScanAsync("baud_rate", async token =>
        {
            await foreach (var (baudRate, evidence) in new BaudRateScanner().ScanAsync(candidates, probe, token))
            {
                AddScanResult("波特率", baudRate.ToString(CultureInfo.InvariantCulture), evidence);
            }
        });
    }

    private ScanProbeDefinition CreateProbe() => new(ScanFunction,
        ushort.Parse(ScanAddress, CultureInfo.InvariantCulture), ushort.Parse(ScanQuantity, CultureInfo.InvariantCulture));

    private void AddScanResult(string kind, string candidate, ScanEvidence evidence) =>
        ScanResults.Add(new ScanResultRow(kind, candidate, evidence.Responded, evidence.Detail, $"{evidence.ResponseTime.TotalMilliseconds:F0} ms"));

    private async Task RunScanAsync(string scanType, Func<CancellationToken, Task> scan)
    {
        // Results are cleared first, so the status text and the telemetry counts cover only this
        // scan.
        ScanResults.Clear();
        using var cancellation = new CancellationTokenSource();
        // StopScanCommand reaches the source only through this field. The finally block clears it
        // before the using declaration disposes the source.
        _scanCancellation = cancellation;
        IsScanning = true;
        ScanStatus = "正在扫描…";
        var started = DateTimeOffset.UtcNow;
        Exception? error = null;
        try
        {
            await scan(cancellation.Token);
            ScanStatus = $"扫描完成，{ScanResults.Count(row => row.Responded)} 个候选有响应。";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            ScanStatus = "扫描已停止。";
        }
        catch (Exception exception)
        {
            error = exception;
            ScanStatus = "扫描失败：" + exception.Message;
        }
        finally
        {
            _scanCancellation = null;
            IsScanning = false;
            _telemetry.Track("scan.completed", Outcome(started, error, ("scanType", scanType),
                ("candidateCount", ScanResults.Count), ("respondedCount", ScanResults.Count(row => row.Responded))));
        }
    }

    public async Task NewProjectAsync()
    {
        // CloseDevicesAsync also clears the alarms and the selection.
        await CloseDevicesAsync();
        _loadedLayout = new WorkspaceLayout();
        AddDevice();
    }

    /// <summary>
    /// Returns the saved layout so the window can restore its bounds; polling that was running at
    /// save restarts under the licence check.
    /// </summary>
    public async Task<WorkspaceLayout?> OpenProjectAsync(string path)
    {
        if (!_license.IsAllowed(Capability.OpenProject, out var reason))
        {
            Refuse(reason);
            return null;
        }

        var started = DateTimeOffset.UtcNow;
        // The file is read and checked before the current devices are closed. An empty, unreadable
        // or wrong-version file throws and leaves the open workspace as it was.
        var project = JsonSerializer.Deserialize<WorkspaceProject>(await File.ReadAllTextAsync(path), WorkspaceJson)
                      ?? throw new InvalidDataException("工程文件为空。");
        // Only an exact version match is accepted, so both older and newer files are refused.
        if (project.SchemaVersion != WorkspaceProject.CurrentSchemaVersion)
        {
            throw new InvalidDataException($"不支持的工程文件版本 {project.SchemaVersion}。");
        }

        await CloseDevicesAsync();
        _loadedLayout = project.Layout;
        var restart = new List<PollingTaskViewModel>();
        foreach (var saved in project.Devices)
        {
            var device = AddDevice(saved.Name);
            LoadDevice(device, saved);
            foreach (var savedTask in saved.Tasks)
            {
                var task = AddTask(device, savedTask.Name, savedTask.UnitId);
                task.Load(savedTask);
                if (savedTask.WasPolling)
                {
                    restart.Add(task);
                }
            }
        }

        // Saved indexes may point past the lists when the file was edited by hand.
        SelectedDevice = Devices.ElementAtOrDefault(project.Layout.SelectedDeviceIndex) ?? Devices.FirstOrDefault();
        SelectedTask = SelectedDevice?.Tasks.ElementAtOrDefault(project.Layout.SelectedTaskIndex) ?? SelectedDevice?.Tasks.FirstOrDefault();
        RebuildNavigation();
        // Polling restarts only after every device and window is loaded and the selection is
        // restored.
        foreach (var task in restart)
        {
            task.StartPolling();
        }

        Log("PROJECT", "已打开工程 " + Path.GetFileName(path));
        _telemetry.Track("project.opened", Outcome(started, null, ("deviceCount", Devices.Count)));
        return project.Layout;
    }

    /// <summary>
    /// Layout fields the window does not use are written back as they were loaded.
    /// </summary>
    public async Task SaveProjectAsync(string path, double left, double top, double width, double height, bool maximized)
    {
        var started = DateTimeOffset.UtcNow;
        var project = new WorkspaceProject
        {
            Devices = Devices.Select(SaveDevice).ToList(),
            Layout = new WorkspaceLayout
            {
                Left = left, Top = top, Width = width, Height = height, Maximized = maximized,
                SelectedDeviceIndex = SelectedDevice is null ? 0 : Devices.IndexOf(SelectedDevice),
                SelectedTaskIndex = SelectedTask is null || SelectedDevice is null ? 0 : SelectedDevice.Tasks.IndexOf(SelectedTask),
                SelectedMainTabIndex = _loadedLayout.SelectedMainTabIndex, ShowFileToolbar = _loadedLayout.ShowFileToolbar,
                ShowConnectionToolbar = _loadedLayout.ShowConnectionToolbar, ShowRunToolbar = _loadedLayout.ShowRunToolbar,
                ShowRecordToolbar = _loadedLayout.ShowRecordToolbar, IsCompactToolbar = _loadedLayout.IsCompactToolbar,
                ShowPointAnalysisView = _loadedLayout.ShowPointAnalysisView, FavoriteDeviceNames = _loadedLayout.FavoriteDeviceNames
            }
        };
        // The project is written to a side file and then moved over the target, so a failed write
        // leaves the previous file in place.
        var temporaryPath = path + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(project, WorkspaceJson));
        File.Move(temporaryPath, path, overwrite: true);
        Log("PROJECT", "已保存工程 " + Path.GetFileName(path));
        _telemetry.Track("project.saved", Outcome(started, null, ("deviceCount", Devices.Count)));
    }

    private static WorkspaceDevice SaveDevice(DeviceViewModel device) => new()
    {
        Name = device.Name, ConnectionMode = device.Mode.ToString(), Host = device.Host, TcpPort = device.TcpPort,
        TcpConnectTimeoutMilliseconds = device.TcpConnectTimeoutMilliseconds, TcpResponseTimeoutMilliseconds = device.TcpResponseTimeoutMilliseconds,
        TcpRequestIntervalMilliseconds = device.TcpRequestIntervalMilliseconds, TcpNoDelay = device.TcpNoDelay, TcpKeepAlive = device.TcpKeepAlive,
        AutoReconnect = device.AutoReconnect, ReconnectDelayMilliseconds = device.ReconnectDelayMilliseconds,
        MaximumReconnectAttempts = device.MaximumReconnectAttempts, SerialPortName = device.SerialPortName, BaudRate = device.BaudRate,
        Parity = device.Parity, DataBits = device.DataBits, StopBits = device.StopBits, ResponseTimeoutMilliseconds = device.ResponseTimeoutMilliseconds,
        WriteTimeoutMilliseconds = device.WriteTimeoutMilliseconds, RequestIntervalMilliseconds = device.RequestIntervalMilliseconds,
        Handshake = device.Handshake.ToString(), DtrEnable = device.DtrEnable, RtsEnable = device.RtsEnable,
        ReadBufferSize = device.ReadBufferSize, WriteBufferSize = device.WriteBufferSize,
        Tasks = device.Tasks.Select(task => task.ToWorkspace()).ToList()
    };

    private static void LoadDevice(DeviceViewModel device, WorkspaceDevice saved)
    {
        // An unknown mode name falls back to the enum default instead of failing the load.
        // Handshake is handled the same way.
        device.Mode = Enum.TryParse<ConnectionMode>(saved.ConnectionMode, out var mode) ? mode : default;
        device.Host = saved.Host; device.TcpPort = saved.TcpPort; device.TcpConnectTimeoutMilliseconds = saved.TcpConnectTimeoutMilliseconds;
        device.TcpResponseTimeoutMilliseconds = saved.TcpResponseTimeoutMilliseconds; device.TcpRequestIntervalMilliseconds = saved.TcpRequestIntervalMilliseconds;
        device.TcpNoDelay = saved.TcpNoDelay; device.TcpKeepAlive = saved.TcpKeepAlive; device.AutoReconnect = saved.AutoReconnect;
        device.ReconnectDelayMilliseconds = saved.ReconnectDelayMilliseconds; device.MaximumReconnectAttempts = saved.MaximumReconnectAttempts;
        device.SerialPortName = saved.SerialPortName; device.BaudRate = saved.BaudRate; device.Parity = saved.Parity; device.DataBits = saved.DataBits;
        device.StopBits = saved.StopBits; device.ResponseTimeoutMilliseconds = saved.ResponseTimeoutMilliseconds;
        device.WriteTimeoutMilliseconds = saved.WriteTimeoutMilliseconds; device.RequestIntervalMilliseconds = saved.RequestIntervalMilliseconds;
        device.Handshake = Enum.TryParse<SerialHandshake>(saved.Handshake, out var handshake) ? handshake : default;
        device.DtrEnable = saved.DtrEnable; device.RtsEnable = saved.RtsEnable;
        device.ReadBufferSize = saved.ReadBufferSize; device.WriteBufferSize = saved.WriteBufferSize;
    }

    private async Task CloseDevicesAsync()
    {
        foreach (var device in Devices.ToArray())
        {
            await device.DisposeAsync();
        }

        Devices.Clear();
        Alarms.Clear();
        SelectedDevice = null;
        SelectedTask = null;
        RebuildNavigation();
    }

    /// <summary>
    /// Stops polls and recorders and disconnects every device; each device's DisposeAsync does
    /// all three.
    /// </summary>
    public async Task ShutdownAsync()
    {
        // Only counts are sent, never alarm points or values.
        _telemetry.Track("alarm.summary", new Dictionary<string, object?>
        {
            ["alarmCount"] = Alarms.Count, ["activeCount"] = Alarms.Count(alarm => alarm.IsActive)
        });
        // Unlike CloseDevicesAsync, this leaves the lists and the selection as they are.
        foreach (var device in Devices.ToArray())
        {
            await device.DisposeAsync();
        }
    }

    private void UpdateLicenseStatus()
    {
        var snapshot = _license.Snapshot;
        // The state and plan names are the license center's, so both views word them the same.
        LicenseStatusText = $"授权：{LicenseCenterViewModel.StateName(snapshot.State)} · {LicenseCenterViewModel.PlanName(snapshot.Plan)}" +
                            (snapshot.ExpiresAt is { } expires ? $" · 到期 {expires.ToLocalTime():yyyy-MM-dd}" : "") +
                            (string.IsNullOrWhiteSpace(snapshot.Reason) ? "" : " · " + snapshot.Reason);
    }

    private void Refuse(string reason)
    {
        StatusMessage = "授权限制：" + reason;
        Log("LICENSE", reason);
    }

    public void Log(string kind, string text)
    {
        EventLog.Insert(0, $"{DateTime.Now:HH:mm:ss} [{kind}] {text}");
        if (EventLog.Count > MaximumEventRows)
        {
            EventLog.RemoveAt(EventLog.Count - 1);
        }
    }

    /// <summary>
    /// Commands run as async void, so a failure is shown here instead of reaching the dispatcher,
    /// which would end the program.
    /// </summary>
    public async Task GuardAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            StatusMessage = "操作失败：" + exception.GetBaseException().Message;
            Log("ERROR", exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// The action is synchronous and GuardAsync catches everything, so the discarded task has
    /// already completed when Guard returns.
    /// </summary>
    private void Guard(Action action) => _ = GuardAsync(() => { action(); return Task.CompletedTask; });

    private void RefreshCommands()
    {
        foreach (var command in new[] { RemoveDeviceCommand, ConnectCommand, DisconnectCommand, RemoveDataWindowCommand, ReadOnceCommand,
                     StopPollingCommand, BulkWriteCommand, StopRecordingCommand, UnitScanCommand, BaudRateScanCommand })
        {
            command.NotifyCanExecuteChanged();
        }

        AddDataWindowCommand.NotifyCanExecuteChanged();
        StartPollingCommand.NotifyCanExecuteChanged();
        StopScanCommand.NotifyCanExecuteChanged();
    }

    private static void OnUiThread(Action action)
    {
        var dispatcher = WApplication.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// The common telemetry properties of a finished job; keys avoid every fragment the
    /// telemetry filter refuses.
    /// </summary>
    internal static Dictionary<string, object?> Outcome(DateTimeOffset started, Exception? error, params (string Key, object? Value)[] extra)
    {
        // The extra pairs are applied afterwards, so a matching key replaces one of these three.
        var properties = new Dictionary<string, object?>
        {
            ["result"] = error is null ? "success" : "failure",
            ["durationBucket"] = DurationBucket(DateTimeOffset.UtcNow - started),
            ["errorCategory"] = error is null ? "" : TelemetryErrorCategory(error)
        };
        foreach (var (key, value) in extra)
        {
            properties[key] = value;
        }

        return properties;
    }

    /// <summary>
    /// A coarse class of the failure, never its message, which may name hosts, ports or paths.
    /// </summary>
    public static string TelemetryErrorCategory(Exception exception) => exception.GetBaseException() switch
    {
        LicenseServiceException => "license_service",
        TimeoutException or OperationCanceledException => "timeout",
        HttpRequestException or SocketException or IOException => "network",
        UnauthorizedAccessException => "access_denied",
        System.Security.Cryptography.CryptographicException => "verification",
        ModbusProtocolException or InvalidDataException or JsonException => "invalid_data",
        ArgumentException or FormatException => "invalid_input",
        InvalidOperationException => "invalid_state",
        _ => "other"
    };

    /// <summary>
    /// Each bucket includes its lower bound. For example, exactly 1 s gives "1s_5s" and 299.9 s
    /// gives "30s_5m". A negative duration gives "lt_1s".
    /// </summary>
    public static string DurationBucket(TimeSpan duration) => duration.TotalSeconds switch
    {
        < 1 => "lt_1s",
        < 5 => "1s_5s",
        < 30 => "5s_30s",
        < 300 => "30s_5m",
        < 3600 => "5m_1h",
        _ => "gt_1h"
    };
}

/// <summary>
/// Probes one baud rate by opening the device's serial port at that rate, sending the probe read
/// and closing the port again.
/// </summary>
public sealed class SerialBaudRateProbe(DeviceViewModel device, ScanProbeDefinition probe, byte unitId) : IBaudRateProbe
{
    /// <summary>
    /// Each call opens a fresh session at the given rate, and await using closes it even when the
    /// probe throws. A Modbus exception reply still counts as a response. The detail prefers the
    /// transport error, then the exception reply, then the success text.
    /// </summary>
    public async Task<ScanEvidence> ProbeAsync(int baudRate, CancellationToken cancellationToken)
    {
        var definition = device.CreateSerialDefinition(baudRate);
        await using var session = new ModbusRtuSession(new SerialRtuTransport(definition), definition.EffectiveResponseTimeout);
        await session.ConnectAsync(cancellationToken);
        var result = await session.ExecuteAsync(probe.CreateRequest(unitId), RequestPriority.Scan, cancellationToken);
        return new ScanEvidence(unitId, result.Response is not null, result.Response?.Exception, result.Elapsed,
            result.Error?.Message ?? result.Response?.Exception?.ToString() ?? "有效响应");
    }
}
