/*
 * Holds the current licence snapshot and the signed envelope it came from. Licences move between
 * the online service, a local cache, an optional portable copy beside the program, and offline
 * import and export. InitializeAsync loads the cache at startup, falls back to the portable file
 * when the cache is empty, verifies the envelope and may start a heartbeat refresh. Activation,
 * refresh and import all end in InstallAsync, which verifies, caches, writes the portable copy and
 * publishes. Every state change goes through Publish, which replaces Snapshot and raises
 * SnapshotChanged.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed partial class LicenseManager : IDisposable
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// How far NotBefore or IssuedAt may lie ahead of the local clock before Evaluate reports
    /// ClockInvalid. For example, with now at 10:00, an IssuedAt of 10:04 passes and 10:06 fails.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);
    private readonly string _product;
    private readonly int _majorVersion;
    private readonly ILicenseVerifier _verifier;
    private readonly ILicensePolicy _policy;
    private readonly ILicenseCache _cache;
    private readonly ILicenseActivationService _activationService;
    private readonly ILicenseDeviceIdentityProvider _identityProvider;
    private readonly ILicenseClock _clock;
    /// <summary>
    /// Absolute path of the portable licence copy, or null when none was given; null turns off both
    /// loading and writing that copy.
    /// </summary>
    private readonly string? _portableLicensePath;
    /// <summary>
    /// Envelope behind the installed licence, sent back to the server on refresh and deactivation;
    /// null means there is nothing to refresh or deactivate.
    /// </summary>
    private SignedLicenseEnvelope? _currentEnvelope;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names for the envelope and request
    /// files.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Outcome of the last load, write or delete of the portable file, kept as text because those
    /// failures are not thrown.
    /// </summary>
    public string PortableLicenseStatus { get; private set; } = "尚未生成离线验证文件";

    public LicenseManager(string product, int majorVersion, ILicenseVerifier verifier, ILicensePolicy policy, ILicenseCache cache,
        ILicenseActivationService activationService, ILicenseDeviceIdentityProvider identityProvider, ILicenseClock? clock = null,
        string? portableLicensePath = null)
    {
        _product = string.IsNullOrWhiteSpace(product) ? throw new ArgumentException("Product is required.", nameof(product)) : product;
        _majorVersion = majorVersion > 0 ? majorVersion : throw new ArgumentOutOfRangeException(nameof(majorVersion));
        _verifier = verifier;
        _policy = policy;
        _cache = cache;
        _activationService = activationService;
        _identityProvider = identityProvider;
        _clock = clock ?? new SystemLicenseClock();
        // Resolved to an absolute path once, so later file operations do not depend on the current
        // directory at that time.
        _portableLicensePath = string.IsNullOrWhiteSpace(portableLicensePath) ? null : Path.GetFullPath(portableLicensePath);
        // Read once; every binding check and request made by this instance uses this identity.
        DeviceIdentity = _identityProvider.GetCurrent();
        Snapshot = LicenseSnapshot.Unactivated(_product, _majorVersion);
    }

    public event Action<LicenseSnapshot>? SnapshotChanged;
    public LicenseSnapshot Snapshot { get; private set; }
    public LicenseDeviceIdentity DeviceIdentity { get; }
    public bool OnlineActivationConfigured => _activationService.IsConfigured;
    public bool LicenseVerificationConfigured => _verifier is not UnconfiguredLicenseVerifier;
    public bool HasCachedLicense => _currentEnvelope is not null;
    /// <summary>
    /// Evaluated against the current Snapshot and clock on each call. An Active snapshot whose
    /// ExpiresAt has passed is therefore refused without any republish.
    /// </summary>
    public bool IsAllowed(Capability capability, out string reason) => _policy.IsAllowed(capability, Snapshot, _clock.UtcNow, out reason);

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        LicenseCacheEntry? entry;
        try
        {
            entry = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or IOException or CryptographicException)
        {
            Publish(Failed("本地许可证缓存不可用：" + exception.Message));
            return;
        }

        if (entry is null)
        {
            // An empty cache falls back to the portable file, which publishes and reseeds the
            // cache on success; otherwise the state is Unactivated.
            if (await TryLoadPortableLicenseAsync(cancellationToken).ConfigureAwait(false))
                return;
            Publish(LicenseSnapshot.Unactivated(_product, _majorVersion));
            return;
        }

        if (entry.SchemaVersion != CurrentSchemaVersion)
        {
            Publish(Failed($"不支持的本地许可证缓存版本 {entry.SchemaVersion}。"));
            return;
        }

        DateTimeOffset now = _clock.UtcNow;
        // A saved trusted time more than a day ahead of now suggests the clock was turned back.
        // For example, trusted at day 10 12:00 with now at day 9 11:00 gives 12:00 > day 10 11:00,
        // so it fails.
        if (entry.LastTrustedUtc > now + TimeSpan.FromDays(1))
        {
            Publish(Failed("系统时间与许可证缓存不一致，已禁用授权能力。请校正系统时间后重新启动。"));
            return;
        }

        LicenseSnapshot snapshot;
        try
        {
            // Only the listed exception types become a published failure;
            // InvalidOperationException from the unconfigured verifier propagates out of
            // InitializeAsync.
            snapshot = VerifyAndEvaluate(entry.Envelope, now, serviceUnavailable: false);
        }
        catch (Exception exception) when (exception is InvalidDataException or FormatException or CryptographicException or JsonException)
        {
            Publish(Failed("本地许可证验证失败：" + exception.Message));
            return;
        }

        // A prior-version grace snapshot is published, but its envelope is not kept.
        // HasCachedLicense stays false and no refresh is attempted.
        if (snapshot.State == LicenseState.PriorVersionGrace)
        {
            Publish(snapshot);
            return;
        }

        _currentEnvelope = entry.Envelope;
        Publish(snapshot);
        // The heartbeat refresh runs only when the service is configured and the snapshot asks for
        // it.
        if (_activationService.IsConfigured && snapshot.ShouldHeartbeat(now))
            await TryRefreshAfterInitializationAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseSnapshot> ActivateAsync(string activationCode, bool releaseExistingDevice = false, CancellationToken cancellationToken = default)
    {
        // The check applies to the trimmed code: "  ABCDEFG  " becomes 7 characters and is
        // rejected.
        string normalizedCode = activationCode.Trim();
        if (normalizedCode.Length is < 8 or > 256)
            throw new ArgumentException("激活码长度必须为 8..256 个字符。", nameof(activationCode));
        if (!_activationService.IsConfigured)
            throw new InvalidOperationException("尚未配置在线激活服务。请使用离线激活或配置服务地址。");

        LicenseActivationRequest request = new(_product, _majorVersion, normalizedCode, DeviceIdentity.DeviceName,
            DeviceIdentity.DeviceBindingHash, releaseExistingDevice);
        LicenseServiceResult result = await _activationService.ActivateAsync(request, cancellationToken).ConfigureAwait(false);
        // The server time is passed as the trusted time, and InstallAsync still bounds it by the
        // local clock.
        return await InstallAsync(result.License, result.ServerTimeUtc, cancellationToken).ConfigureAwait(false);
    }

    public async Task<LicenseSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        SignedLicenseEnvelope current = _currentEnvelope ?? throw new InvalidOperationException("当前没有可刷新的许可证。");
        if (!_activationService.IsConfigured)
            throw new InvalidOperationException("尚未配置在线激活服务。");

        try
        {
            LicenseServiceResult result = await _activationService.RefreshAsync(
                new LicenseRefreshRequest(_product, _majorVersion, current, DeviceIdentity.DeviceBindingHash),
                cancellationToken).ConfigureAwait(false);
            return await InstallAsync(result.License, result.ServerTimeUtc, cancellationToken).ConfigureAwait(false);
        }
        catch (LicenseServiceException exception) when (exception.ErrorCode is "invalid_license" or "invalid_activation_code")
        {
            await ClearLocalAsync(cancellationToken).ConfigureAwait(false);
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            LicenseSnapshot degraded = Evaluate(Snapshot, _clock.UtcNow, serviceUnavailable: true) with
            {
                Reason = "激活服务暂时不可用：" + exception.Message
            };
            Publish(degraded);
            throw;
        }
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        SignedLicenseEnvelope current = _currentEnvelope ?? throw new InvalidOperationException("当前没有可停用的许可证。");
        if (!_activationService.IsConfigured)
            throw new InvalidOperationException("在线服务不可用时不能完成服务器停用；可选择仅清除本机缓存。");
        // Server deactivation comes first; if it throws, the local cache and envelope are kept.
        await _activationService.DeactivateAsync(new LicenseDeactivationRequest(_product, _majorVersion, current, DeviceIdentity.DeviceBindingHash),
            cancellationToken).ConfigureAwait(false);
        await ClearLocalAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearLocalAsync(CancellationToken cancellationToken = default)
    {
        // If clearing the cache throws, the envelope is still held and nothing is published.
        await _cache.ClearAsync(cancellationToken).ConfigureAwait(false);
        if (_portableLicensePath is not null)
        {
            try
            {
                if (File.Exists(_portableLicensePath))
                    File.Delete(_portableLicensePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                PortableLicenseStatus = "离线验证文件无法删除：" + exception.Message;
            }
        }

        _currentEnvelope = null;
        Publish(LicenseSnapshot.Unactivated(_product, _majorVersion));
    }

    public async Task<LicenseSnapshot> ImportOfflineLicenseAsync(string path, CancellationToken cancellationToken = default)
    {
        string json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        // A JSON null deserialises to null and is reported as an empty file; malformed JSON throws
        // JsonException to the caller.
        SignedLicenseEnvelope envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(json, JsonOptions)
                                        ?? throw new InvalidDataException("离线许可证文件为空。");
        if (envelope.SchemaVersion != CurrentSchemaVersion)
            throw new InvalidDataException($"不支持的离线许可证版本 {envelope.SchemaVersion}。");
        // An imported file has no server time, so local time is the trusted time.
        return await InstallAsync(envelope, _clock.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    public async Task ExportOfflineRequestAsync(string path, CancellationToken cancellationToken = default)
    {
        DateTimeOffset now = _clock.UtcNow;
        // 24 random bytes encode to exactly 32 Base64 characters with no padding, so the nonce is
        // 32 URL-safe characters.
        string nonce = Base64Url(RandomNumberGenerator.GetBytes(24));
        OfflineActivationRequest request = new(CurrentSchemaVersion, Guid.NewGuid(), _product, _majorVersion,
            DeviceIdentity.DeviceName, DeviceIdentity.DeviceBindingHash, now, nonce);
        string json = JsonSerializer.Serialize(request, JsonOptions);
        await WriteAtomicAsync(path, json, cancellationToken).ConfigureAwait(false);
    }

    private async Task<LicenseSnapshot> InstallAsync(SignedLicenseEnvelope envelope, DateTimeOffset trustedUtc, CancellationToken cancellationToken)
    {
        if (envelope.SchemaVersion != CurrentSchemaVersion)
            throw new InvalidDataException($"不支持的许可证信封版本 {envelope.SchemaVersion}。");
        DateTimeOffset localNow = _clock.UtcNow;
        // Validity is judged on the local clock, even when trustedUtc came from the server.
        LicenseSnapshot verified = VerifyAndEvaluate(envelope, localNow, serviceUnavailable: false);
        // Only the device-binding check yields VerificationFailed; signature errors arrive as
        // exceptions from the verifier. Expired or ClockInvalid licences are still cached and
        // published.
        if (verified.State == LicenseState.VerificationFailed)
            throw new InvalidOperationException(verified.Reason);

        // A server time more than a day ahead of local time is discarded, and the saved trusted
        // time is the later of what remains and local now. With local 10:00: server 10:03 gives
        // 10:03, 09:58 gives 10:00, two days ahead gives 10:00.
        DateTimeOffset cacheTime = trustedUtc > localNow + TimeSpan.FromDays(1) ? localNow : trustedUtc;
        await _cache.SaveAsync(new LicenseCacheEntry(CurrentSchemaVersion, envelope, cacheTime > localNow ? cacheTime : localNow, localNow),
            cancellationToken).ConfigureAwait(false);
        // Failures writing the portable copy end up only in PortableLicenseStatus, so installation
        // succeeds with just the cache updated.
        await SavePortableLicenseAsync(envelope, cancellationToken).ConfigureAwait(false);
        _currentEnvelope = envelope;
        Publish(verified);
        return verified;
    }

    private async Task<bool> TryLoadPortableLicenseAsync(CancellationToken cancellationToken)
    {
        if (_portableLicensePath is null || !File.Exists(_portableLicensePath))
            return false;
        try
        {
            string json = await File.ReadAllTextAsync(_portableLicensePath, cancellationToken).ConfigureAwait(false);
            SignedLicenseEnvelope envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(json, JsonOptions)
                ?? throw new InvalidDataException("本地许可证文件为空。");
            if (envelope.SchemaVersion != CurrentSchemaVersion)
                throw new InvalidDataException($"不支持的本地许可证版本 {envelope.SchemaVersion}。");
            DateTimeOffset now = _clock.UtcNow;
            LicenseSnapshot snapshot = VerifyAndEvaluate(envelope, now, serviceUnavailable: false);
            if (snapshot.State == LicenseState.VerificationFailed)
                throw new InvalidOperationException(snapshot.Reason);
            // A successful load reseeds the cache with local now for both times.
            await _cache.SaveAsync(new LicenseCacheEntry(CurrentSchemaVersion, envelope, now, now), cancellationToken).ConfigureAwait(false);
            _currentEnvelope = envelope;
            Publish(snapshot);
            PortableLicenseStatus = "已从程序目录加载离线验证文件：" + _portableLicensePath;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or FormatException or CryptographicException or InvalidOperationException)
        {
            PortableLicenseStatus = "程序目录中的离线验证文件不可用：" + exception.Message;
            return false;
        }
    }

    private async Task SavePortableLicenseAsync(SignedLicenseEnvelope envelope, CancellationToken cancellationToken)
    {
        if (_portableLicensePath is null)
            return;
        try
        {
            string json = JsonSerializer.Serialize(envelope, JsonOptions);
            await WriteAtomicAsync(_portableLicensePath, json, cancellationToken).ConfigureAwait(false);
            PortableLicenseStatus = "离线验证文件已更新：" + _portableLicensePath;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            PortableLicenseStatus = "程序目录不可写，未生成离线验证文件：" + exception.Message;
        }
    }

    private LicenseSnapshot VerifyAndEvaluate(SignedLicenseEnvelope envelope, DateTimeOffset now, bool serviceUnavailable)
    {
        // Blank parts are rejected before reaching the verifier.
        if (string.IsNullOrWhiteSpace(envelope.PayloadBase64Url) || string.IsNullOrWhiteSpace(envelope.SignatureBase64Url))
            throw new InvalidDataException("许可证信封缺少签名数据。");

        LicenseSnapshot snapshot = _verifier.Verify(envelope.PayloadBase64Url, envelope.SignatureBase64Url);
        // A licence without a binding hash is accepted on any device.
        if (!string.IsNullOrWhiteSpace(snapshot.DeviceBindingHash))
        {
            // FixedTimeEquals takes the same time whatever the byte contents and returns false
            // when the lengths differ.
            byte[] actual = Encoding.UTF8.GetBytes(DeviceIdentity.DeviceBindingHash);
            byte[] expected = Encoding.UTF8.GetBytes(snapshot.DeviceBindingHash);
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
                return snapshot with { State = LicenseState.VerificationFailed, Reason = "许可证绑定到另一台设备。" };
        }
        return Evaluate(snapshot, now, serviceUnavailable);
    }

    private static LicenseSnapshot Evaluate(LicenseSnapshot snapshot, DateTimeOffset now, bool serviceUnavailable)
    {
        // Prior-version grace snapshots skip every date check and keep the state the verifier
        // gave.
        if (snapshot.State == LicenseState.PriorVersionGrace)
            return snapshot;
        if (snapshot.NotBefore is not null && snapshot.NotBefore.Value > now + ClockRollbackTolerance)
            return snapshot with { State = LicenseState.ClockInvalid, Reason = "许可证尚未生效或系统时间不正确。" };
        if (snapshot.IssuedAt is not null && snapshot.IssuedAt.Value > now + ClockRollbackTolerance)
            return snapshot with { State = LicenseState.ClockInvalid, Reason = "许可证签发时间晚于当前系统时间。" };

        // A perpetual plan ignores ExpiresAt and GraceEndsAt.
        if (snapshot.Plan == LicensePlan.Perpetual)
            return snapshot with { State = serviceUnavailable ? LicenseState.ServiceUnavailable : LicenseState.Active };

        // Both ends are exclusive: at exactly ExpiresAt the licence drops to the grace check, and
        // at exactly GraceEndsAt it is Expired. A missing ExpiresAt also falls through.
        if (snapshot.ExpiresAt is { } expiresAt && expiresAt > now)
            return snapshot with { State = serviceUnavailable ? LicenseState.ServiceUnavailable : LicenseState.Active };
        if (snapshot.GraceEndsAt is { } graceEndsAt && graceEndsAt > now)
            return snapshot with { State = serviceUnavailable ? LicenseState.ServiceUnavailable : LicenseState.GracePeriod };
        return snapshot with { State = LicenseState.Expired, Reason = "许可证已到期。" };
    }

    /// <summary>
    /// Every load or verification failure is published as this Unactivated snapshot with state
    /// ClockInvalid, whatever the cause; the reason text tells the cases apart.
    /// </summary>
    private LicenseSnapshot Failed(string reason) => LicenseSnapshot.Unactivated(_product, _majorVersion) with
    {
        State = LicenseState.ClockInvalid,
        Reason = reason
    };

    private void Publish(LicenseSnapshot snapshot)
    {
        Snapshot = snapshot;
        // Snapshot is set before handlers run, and they run synchronously on the calling thread.
        SnapshotChanged?.Invoke(snapshot);
    }

    private static async Task WriteAtomicAsync(string path, string content, CancellationToken cancellationToken)
    {
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("目标目录无效。"));
        // A failed write leaves the existing target untouched, because the content only replaces
        // it through the final move; a leftover .tmp file is overwritten on the next write.
        string temporaryPath = fullPath + ".tmp";
        // UTF8Encoding(false) writes no byte-order mark.
        await File.WriteAllTextAsync(temporaryPath, content, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, fullPath, overwrite: true);
    }

    public void Dispose()
    {
        // Only the verifier and activation service are disposed, and only when they implement
        // IDisposable.
        if (_verifier is IDisposable disposableVerifier)
            disposableVerifier.Dispose();
        if (_activationService is IDisposable disposableActivationService)
            disposableActivationService.Dispose();
    }

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');
}
