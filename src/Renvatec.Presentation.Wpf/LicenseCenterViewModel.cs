/*
 * Drives the license center screen: it reads everything it shows from the LicenseManager's current
 * snapshot and device identity, and turns user actions into manager calls. Each action passes
 * through RunAsync, which blocks overlapping runs with IsBusy and turns any exception into a
 * status message. For activate, refresh and deactivate, RunAsync also sends one telemetry event.
 * After each run, and whenever the manager raises SnapshotChanged, RefreshSnapshot raises change
 * notifications for the derived properties, rebuilds the capability rows and re-evaluates all four
 * commands. Dispose detaches the view model from the manager's event.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Reflection;
using Renvatec.Application;
using Renvatec.Domain;
using WApplication = System.Windows.Application;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// One row of the capability list; Foreground carries a hex color string chosen by AddCapability.
/// </summary>
public sealed record LicenseCapabilityRow(string Name, string State, string Foreground);

public sealed class LicenseCenterViewModel : BindableBase, IDisposable
{
    private readonly LicenseManager _manager; private readonly ITelemetryService _telemetry;
    private bool _isBusy, _releaseExistingDevice, _showOfflineActivation;
    private string _activationCode = "", _operationStatus = "等待操作";

    /// <summary>
    /// Cleared and refilled with six rows on every RefreshSnapshot, so it reflects IsAllowed as of
    /// the last refresh.
    /// </summary>
    public ObservableCollection<LicenseCapabilityRow> Capabilities { get; } = new();
    public LicenseCenterViewModel(LicenseManager manager, ITelemetryService? telemetry = null)
    {
        // A missing telemetry service is replaced by the null implementation, so Track can be
        // called without null checks.
        _manager = manager; _telemetry = telemetry ?? NullTelemetryService.Instance;
        _manager.SnapshotChanged += OnSnapshotChanged;
        // Activation needs a configured signing key and a code of at least eight characters after
        // trimming; for example "  ABCD1234 " trims to eight and enables the command, while
        // "ABC1234" does not.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => !IsBusy && VerificationConfigured && ActivationCode.Trim().Length >= 8);
        RefreshCommand = new AsyncCommand(RefreshAsync, () => !IsBusy && HasLicense && OnlineActivationConfigured);
        DeactivateCommand = new AsyncCommand(DeactivateAsync, () => !IsBusy && HasLicense && OnlineActivationConfigured);
        // Clearing the local cache does not depend on the online service, unlike refresh and
        // deactivate.
        ClearLocalCommand = new AsyncCommand(ClearLocalAsync, () => !IsBusy && HasLicense);
        // Runs once so bindings and command states start from the manager's current snapshot
        // rather than the field defaults.
        RefreshSnapshot();
    }

    public AsyncCommand ActivateCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand DeactivateCommand { get; }
    public AsyncCommand ClearLocalCommand { get; }
    /// <summary>
    /// Only ActivateCommand depends on the code text, so only it is re-queried, and only when the
    /// value actually changes.
    /// </summary>
    public string ActivationCode { get => _activationCode; set { if (!Set(ref _activationCode, value)) return; ActivateCommand.NotifyCanExecuteChanged(); } }
    /// <summary>
    /// Every command tests IsBusy, so all four are re-queried when it flips, which disables them
    /// while an operation runs.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (!Set(ref _isBusy, value)) return; RefreshCommands(); } }
    public bool ReleaseExistingDevice { get => _releaseExistingDevice; set => Set(ref _releaseExistingDevice, value); }
    public bool ShowOfflineActivation { get => _showOfflineActivation; private set => Set(ref _showOfflineActivation, value); }
    public string OperationStatus { get => _operationStatus; private set => Set(ref _operationStatus, value); }

    public string StateText => StateName(_manager.Snapshot.State);
    public string PlanText => PlanName(_manager.Snapshot.Plan);
    /// <summary>
    /// A perpetual plan shows fixed text whatever ExpiresAt holds; other plans show the expiry in
    /// local time, or a dash when none is set.
    /// </summary>
    public string ExpiryText => _manager.Snapshot.Plan == LicensePlan.Perpetual
        ? "当前大版本永久有效"
        : _manager.Snapshot.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string GraceText => _manager.Snapshot.GraceEndsAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string ReasonText => string.IsNullOrWhiteSpace(_manager.Snapshot.Reason) ? "授权状态正常。" : _manager.Snapshot.Reason;
    public string LicenseIdText => string.IsNullOrWhiteSpace(_manager.Snapshot.LicenseId) ? "—" : _manager.Snapshot.LicenseId;
    /// <summary>
    /// Prefers the entry assembly's informational version, then the executing assembly's numeric
    /// version, then a fixed unknown text.
    /// </summary>
    public string ProductVersion => Assembly.GetEntryAssembly()?
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "未知";
    public string MaskedLicenseId
    {
        get
        {
            var value = _manager.Snapshot.LicenseId;
            if (string.IsNullOrWhiteSpace(value)) return "—";
            // IDs of eight characters or fewer are fully hidden; longer ones keep the first and
            // last four, so "ABCDEFGHIJKL" becomes "ABCD-****-IJKL".
            return value.Length <= 8 ? "****" : value[..4] + "-****-" + value[^4..];
        }
    }
    public string DeviceName => _manager.DeviceIdentity.DeviceName;
    public string DeviceBindingDisplay
    {
        get
        {
            var value = _manager.DeviceIdentity.DeviceBindingHash;
            // Values over 20 characters keep ten from each end around an ellipsis, so a
            // 64-character value displays as 21 characters.
            return value.Length <= 20 ? value : value[..10] + "…" + value[^10..];
        }
    }
    public bool OnlineActivationConfigured => _manager.OnlineActivationConfigured;
    public string OnlineServiceText => OnlineActivationConfigured
        ? "在线激活服务已配置" : "在线服务尚未配置，可使用离线激活";
    public bool VerificationConfigured => _manager.LicenseVerificationConfigured;
    public string VerificationText => VerificationConfigured
        ? "许可证签名公钥已配置" : "尚未配置许可证签名公钥";
    public bool HasLicense => _manager.HasCachedLicense;
    /// <summary>
    /// Expired, Revoked, DeviceMismatch, VerificationFailed and any other state fall to the red default.
    /// </summary>
    public string StateBackground => _manager.Snapshot.State switch
    {
        LicenseState.Active => "#E5F5ED",
        LicenseState.GracePeriod or LicenseState.ServiceUnavailable => "#FFF4D6",
        LicenseState.Unactivated => "#E8F3F8",
        _ => "#FDECEB"
    };
    /// <summary>
    /// Uses the same state grouping as StateBackground so text and background colors stay paired.
    /// </summary>
    public string StateForeground => _manager.Snapshot.State switch
    {
        LicenseState.Active => "#18794E",
        LicenseState.GracePeriod or LicenseState.ServiceUnavailable => "#9A6700",
        LicenseState.Unactivated => "#0B6E99",
        _ => "#B42318"
    };

    /// <summary>
    /// Offline import and export go through the same busy guard and error handling as the commands
    /// but are labelled offline and send no telemetry; a call made while busy returns at once
    /// without doing anything.
    /// </summary>
    public async Task ImportOfflineAsync(string path) => await RunAsync(async () =>
    {
        await _manager.ImportOfflineLicenseAsync(path);
        OperationStatus = "离线许可证已验证并安全保存。";
    });
    public async Task ExportOfflineRequestAsync(string path) => await RunAsync(async () =>
    {
        await _manager.ExportOfflineRequestAsync(path);
        OperationStatus = "离线激活请求已生成。";
    });

    private Task ActivateAsync() => RunAsync("activate", async () =>
    {
        await _manager.ActivateAsync(ActivationCode, ReleaseExistingDevice);
        // The code and release flag are cleared only when activation succeeds, since an exception
        // skips this line and leaves the input for a retry.
        ActivationCode = ""; ReleaseExistingDevice = false;
        OperationStatus = "在线激活成功，许可证已安全保存。";
    });
    private Task RefreshAsync() => RunAsync("refresh", async () =>
    {
        await _manager.RefreshAsync();
        OperationStatus = "授权状态已刷新。";
    });
    private Task DeactivateAsync() => RunAsync("deactivate", async () =>
    {
        await _manager.DeactivateAsync(); OperationStatus = "此设备已停用，本地授权缓存已清除。";
    });
    private Task ClearLocalAsync() => RunAsync(async () =>
    {
        await _manager.ClearLocalAsync(); OperationStatus = "已仅清除本机授权缓存；服务器席位状态未改变。";
    });
    private Task RunAsync(Func<Task> action) => RunAsync("offline", action);
    private async Task RunAsync(string operation, Func<Task> action)
    {
        // A second run while one is in progress returns without touching status or telemetry.
        if (IsBusy) return;
        IsBusy = true; OperationStatus = "正在处理…";
        // Start time for the duration bucket; the measured span covers the action and any failure
        // handling.
        var started = DateTimeOffset.UtcNow;
        var result = "success"; var errorCategory = "";
        try { await action(); }
        catch (Exception exception)
        {
            result = "failure";
            errorCategory = MainViewModel.TelemetryErrorCategory(exception);
            // The exception the call threw is classified, as LicenseManager treats an
            // HttpRequestException as the service being unavailable; the message shown is the
            // innermost one, the root cause.
            var reason = exception.GetBaseException();
            // Set only here, on failure, from the exception's type and message; successful runs do
            // not change it.
            ShowOfflineActivation = IsServerUnavailable(exception);
            OperationStatus = ShowOfflineActivation
                ? "授权服务器无法访问：" + reason.Message + "。可使用离线激活入口。"
                : "操作失败：" + reason.Message;
        }
        finally
        {
            // Only the three online operations are tracked; the plan is read after the action, so
            // it reports the plan the operation left behind.
            if (operation is "activate" or "refresh" or "deactivate")
                _telemetry.Track("activation.completed", new Dictionary<string, object?>
                {
                    ["operation"] = operation, ["result"] = result,
                    ["durationBucket"] = MainViewModel.DurationBucket(DateTimeOffset.UtcNow - started),
                    ["errorCategory"] = errorCategory, ["plan"] = _manager.Snapshot.Plan.ToString().ToLowerInvariant()
                });
            // Runs on success and failure alike, so commands are re-enabled and the view shows
            // whatever state the manager now holds.
            IsBusy = false; RefreshSnapshot();
        }
    }
    /// <summary>
    /// Timeouts, cancellations, HTTP failures with no status code or a 5xx status, and
    /// InvalidOperationExceptions whose message contains either of two fixed substrings count as
    /// the server being unreachable; a 404, for example, does not.
    /// </summary>
    private static bool IsServerUnavailable(Exception exception) =>
        exception is TaskCanceledException or TimeoutException
        || (exception is HttpRequestException http && (!http.StatusCode.HasValue || (int)http.StatusCode >= 500))
        || (exception is InvalidOperationException ex
            && (ex.Message.Contains("未配置", StringComparison.Ordinal)
                || ex.Message.Contains("服务", StringComparison.Ordinal)));
    /// <summary>
    /// When the event arrives on a thread without dispatcher access, the refresh is marshalled
    /// synchronously to the UI dispatcher; with no WPF application running, it runs directly on the
    /// calling thread.
    /// </summary>
    private void OnSnapshotChanged(LicenseSnapshot snapshot)
    {
        var dispatcher = WApplication.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) RefreshSnapshot();
        else dispatcher.Invoke(RefreshSnapshot);
    }
    private void RefreshSnapshot()
    {
        OnPropertyChanged(nameof(StateText)); OnPropertyChanged(nameof(PlanText));
        OnPropertyChanged(nameof(ExpiryText)); OnPropertyChanged(nameof(GraceText));
        OnPropertyChanged(nameof(ReasonText)); OnPropertyChanged(nameof(LicenseIdText));
        OnPropertyChanged(nameof(MaskedLicenseId)); OnPropertyChanged(nameof(DeviceName));
        OnPropertyChanged(nameof(DeviceBindingDisplay)); OnPropertyChanged(nameof(OnlineActivationConfigured));
        OnPropertyChanged(nameof(OnlineServiceText)); OnPropertyChanged(nameof(VerificationConfigured));
        OnPropertyChanged(nameof(VerificationText)); OnPropertyChanged(nameof(HasLicense));
        OnPropertyChanged(nameof(StateBackground)); OnPropertyChanged(nameof(StateForeground));
        // Rows are rebuilt rather than updated, in a fixed order of six capabilities.
        Capabilities.Clear();
        AddCapability(Capability.OpenProject, "打开工程");
        AddCapability(Capability.ExportData, "查看与导出数据");
        AddCapability(Capability.Connect, "连接设备");
        AddCapability(Capability.Poll, "读取与轮询");
        AddCapability(Capability.Scan, "总线扫描");
        AddCapability(Capability.Write, "安全写入");
        RefreshCommands();
    }
    private void AddCapability(Capability capability, string name)
    {
        // The reason IsAllowed reports is discarded; each row shows only available or restricted
        // with a matching color.
        var allowed = _manager.IsAllowed(capability, out _);
        Capabilities.Add(new LicenseCapabilityRow(name, allowed ? "可用" : "受限",
            allowed ? "#18794E" : "#9B2C2C"));
    }
    private void RefreshCommands()
    { ActivateCommand.NotifyCanExecuteChanged(); RefreshCommand.NotifyCanExecuteChanged(); DeactivateCommand.NotifyCanExecuteChanged(); ClearLocalCommand.NotifyCanExecuteChanged(); }
    internal static string PlanName(LicensePlan plan) => plan switch
    { LicensePlan.Monthly => "月付", LicensePlan.Annual => "年付", LicensePlan.Perpetual => "永久买断", _ => "无许可证" };
    /// <summary>
    /// States without a mapping fall back to the enum member's name, whereas PlanName maps every
    /// unlisted plan to the no-license text.
    /// </summary>
    internal static string StateName(LicenseState state) => state switch
    { LicenseState.Unactivated => "未激活", LicenseState.Active => "有效", LicenseState.GracePeriod => "宽限期",
      LicenseState.Expired => "已到期", LicenseState.Revoked => "已撤销", LicenseState.DeviceMismatch => "设备不匹配",
      LicenseState.ServiceUnavailable => "服务不可用", LicenseState.VerificationFailed => "验证失败", _ => state.ToString() };
    /// <summary>
    /// Detaching the handler stops the manager's event from holding a reference to this view model
    /// and from driving refreshes after the window is gone.
    /// </summary>
    public void Dispose() => _manager.SnapshotChanged -= OnSnapshotChanged;
}
