/*
 * Queues privacy-filtered product telemetry as JSON lines in a local data directory and uploads
 * them in batches to an HTTPS or loopback server. StartSessionAsync writes a session heartbeat
 * file, reports a previous session that was left active as abandoned, tracks session.started and
 * starts a background loop that refreshes the heartbeat and flushes the queue on each timer tick.
 * Track checks remote configuration, sampling, the event allowlist and a property-name filter
 * before appending under _fileGate and counting feature use. EndSessionAsync records session.ended
 * with the top feature counts, stops the loop, makes a final bounded flush and deletes the session
 * file. Flushing refreshes expired remote configuration, posts up to 100 queued events and removes
 * them on success or permanent rejection, while local I/O and network failures are swallowed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renvatec.Application;

namespace Renvatec.Infrastructure;

/// <summary>
/// Without an upload interval the queue is sent once a minute, which is also how often the
/// session heartbeat is written.
/// </summary>
public sealed record TelemetryOptions(Uri ServerBaseUri, string DataDirectory, string ApplicationVersion, string BuildChannel,
    TimeSpan? UploadInterval = null)
{
    /// <summary>
    /// RunBackgroundAsync uses this as its timer period, so every upload attempt and heartbeat
    /// check happens on this beat.
    /// </summary>
    public TimeSpan EffectiveUploadInterval => UploadInterval ?? TimeSpan.FromMinutes(1);
}

/// <summary>Telemetry is non-blocking and never stores reads, writes, paths, IP addresses, ports or customer data.</summary>
public sealed class ProductTelemetryService : ITelemetryService, IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Track and EndSessionAsync drop any name not in this set, and RefreshRemoteConfigAsync also
    /// ignores remotely disabled names that are not listed here.
    /// </summary>
    private static readonly HashSet<string> AllowedEvents = new(StringComparer.Ordinal)
    {
        "session.started", "session.ended", "session.abandoned", "application.startup_failed",
        "application.unhandled_exception", "connection.completed", "read_once.completed",
        "polling.session", "write.completed", "scan.completed", "recording.session",
        "export.completed", "trend.opened", "alarm.summary", "project.opened", "project.saved",
        "activation.completed"
    };
    /// <summary>
    /// Matched as substrings of each property key after it is lowercased and stripped of
    /// underscores and hyphens, so a key such as "Server-IP" becomes "serverip", contains "ip", and
    /// causes the whole property set to be rejected.
    /// </summary>
    private static readonly string[] ForbiddenPropertyFragments =
    [
        "address", "value", "host", "ip", "portname", "serialport", "filename", "filepath", "path",
        "username", "computername", "machinename", "activationcode", "licenseid", "rawframe", "message"
    ];
    private const int SchemaVersion = 1;
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; once the queue file grows past this, AppendEvent rewrites
    /// it with only the newest 2000 lines.
    /// </summary>
    private const long MaximumQueueBytes = 5 * 1024 * 1024;

    private readonly TelemetryOptions _options;
    private readonly HttpClient _client;
    private readonly string _settingsPath;
    private readonly string _sessionPath;
    private readonly string _queuePath;
    private readonly object _fileGate = new();
    private readonly Dictionary<string, long> _featureCounts = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _backgroundCancellation = new();
    private readonly DateTimeOffset _constructedAt = DateTimeOffset.UtcNow;
    private TelemetrySettings _settings;
    /// <summary>
    /// Generated once per service instance and stamped on every event and heartbeat this instance
    /// writes.
    /// </summary>
    private string _sessionId = Guid.NewGuid().ToString();
    private DateTimeOffset _sessionStartedAt;
    private bool _started;
    /// <summary>
    /// An int rather than a bool so EndSessionAsync can claim it with Interlocked.Exchange and
    /// Track can read it with Volatile.Read.
    /// </summary>
    private int _ended;
    /// <summary>
    /// Both flags start true so events are queued before the first remote configuration fetch;
    /// RefreshRemoteConfigAsync overwrites them.
    /// </summary>
    private bool _remoteEnabled = true;
    private bool _sampledIn = true;
    private HashSet<string> _disabledEvents = [];
    private Task? _backgroundTask;
    /// <summary>
    /// Left at its default minimum value, so the first flush always fetches remote configuration.
    /// </summary>
    private DateTimeOffset _configExpiresAt;

    public ProductTelemetryService(HttpClient client, TelemetryOptions options)
    {
        ArgumentNullException.ThrowIfNull(client);
        if (!options.ServerBaseUri.IsAbsoluteUri)
        {
            throw new ArgumentException("Telemetry service URL must be absolute.", nameof(options));
        }
        if (!string.Equals(options.ServerBaseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && !options.ServerBaseUri.IsLoopback)
        {
            throw new ArgumentException("Telemetry service URL must use HTTPS unless it is loopback.", nameof(options));
        }
        _client = client;
        // This three-second timeout is also the budget RunBackgroundAsync gives each periodic
        // flush.
        _client.Timeout = TimeSpan.FromSeconds(3);
        // Resolving the directory to a full path once means later changes of the process current
        // directory do not move the telemetry files.
        _options = options with { DataDirectory = Path.GetFullPath(options.DataDirectory) };
        Directory.CreateDirectory(_options.DataDirectory);
        _settingsPath = Path.Combine(_options.DataDirectory, "telemetry-settings.json");
        _sessionPath = Path.Combine(_options.DataDirectory, "telemetry-session.json");
        _queuePath = Path.Combine(_options.DataDirectory, "telemetry-events.jsonl");
        // Reuses the stored installation id or creates and saves a new one, so every event from
        // this machine carries the same id.
        _settings = LoadSettings();
    }

    public Task StartSessionAsync(
        IReadOnlyDictionary<string, object?>? properties = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Later calls are no-ops, so the session start time and the background loop are set up
        // only once per instance.
        if (_started)
        {
            return Task.CompletedTask;
        }
        _started = true;
        _sessionStartedAt = DateTimeOffset.UtcNow;
        try
        {
            // Only I/O and JSON failures are absorbed here; the session still counts as started,
            // so a retry will not run this again.
            StartEnabledSession(properties);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Optional telemetry must not prevent the primary runtime data path from opening.
        }
        return Task.CompletedTask;
    }

    public void Track(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        // An event that fails any check is silently dropped rather than queued; in particular, one
        // unsafe property key discards the whole event, not just that key.
        if (!_remoteEnabled || !_sampledIn || _disabledEvents.Contains(eventName)
            || Volatile.Read(ref _ended) != 0
            || !AllowedEvents.Contains(eventName)
            || !PropertiesAreSafe(properties))
        {
            return;
        }
        var telemetryEvent = CreateEvent(eventName, _sessionId, DateTimeOffset.UtcNow, properties);
        try
        {
            AppendEvent(telemetryEvent);
            // Session and application lifecycle events are left out of the counts, so featureUsage
            // in session.ended reflects only feature events.
            if (!eventName.StartsWith("session.", StringComparison.Ordinal)
                && !eventName.StartsWith("application.", StringComparison.Ordinal))
            {
                lock (_featureCounts)
                {
                    _featureCounts[eventName] = _featureCounts.GetValueOrDefault(eventName) + 1;
                }
            }
        }
        catch (IOException)
        {
            // The product must not break activation, connection or runtime operations because telemetry storage is locked.
        }
        catch (UnauthorizedAccessException)
        {
            // The product must not break activation, connection or runtime operations because telemetry storage is locked.
        }
    }

    public async Task EndSessionAsync(
        string exitReason,
        IReadOnlyDictionary<string, object?>? properties = null,
        CancellationToken cancellationToken = default)
    {
        // Only the first caller continues; setting the flag also makes Track stop queuing anything
        // further.
        if (Interlocked.Exchange(ref _ended, 1) != 0)
        {
            return;
        }
        object[] featureUsage;
        lock (_featureCounts)
        {
            // Keeps the 25 most frequent event names, e.g. with 30 distinct names counted, the
            // five least used are not reported.
            featureUsage = _featureCounts
                .OrderByDescending(item => item.Value)
                .Take(25)
                .Select(item => new { eventName = item.Key, count = item.Value })
                .ToArray<object>();
            _featureCounts.Clear();
        }
        // Trimmed, lowercased and cut to at most 64 characters, so "  UserClosed " becomes
        // "userclosed".
        var exit = SafeEnum(exitReason);
        // Caller properties are copied first, so the four fixed keys below replace any caller keys
        // with the same names.
        var summary = new Dictionary<string, object?>(properties ?? new Dictionary<string, object?>(), StringComparer.Ordinal)
        {
            ["durationSeconds"] = Math.Max(0L, (long)(DateTimeOffset.UtcNow - _sessionStartedAt).TotalSeconds),
            ["exitReason"] = exit,
            ["featureUsage"] = featureUsage,
            ["privacySafe"] = true
        };
        // The summary must pass the same gates as Track, except that the allowlist and ended flag
        // are not checked here because _ended is already set.
        if (_remoteEnabled && _sampledIn && !_disabledEvents.Contains("session.ended") && PropertiesAreSafe(summary))
        {
            try
            {
                AppendEvent(CreateEvent("session.ended", _sessionId, DateTimeOffset.UtcNow, summary));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Locked telemetry storage must not block application shutdown.
            }
        }
        // The background loop is cancelled before the final flush, and the wait below is capped at
        // one second so shutdown is not held up by it.
        await _backgroundCancellation.CancelAsync().ConfigureAwait(false);
        if (_backgroundTask is not null)
        {
            try
            {
                // WaitAsync throws TimeoutException when the loop does not finish in time, and
                // cancellation of the loop or the caller token surfaces as
                // OperationCanceledException.
                await _backgroundTask.WaitAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Process exit must not wait on an unreachable telemetry service.
            }
            catch (OperationCanceledException)
            {
                // Process exit must not wait on an unreachable telemetry service.
            }
        }
        try
        {
            // The session file is deleted only after the final flush, and its absence is what
            // tells the next StartSessionAsync that this session ended cleanly.
            await FlushAsync(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            if (File.Exists(_sessionPath))
            {
                File.Delete(_sessionPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The clean-exit marker is advisory; local telemetry files must not block application shutdown.
        }
    }

    public async Task FlushAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // A zero or negative budget skips the flush entirely instead of cancelling immediately.
        if (timeout <= TimeSpan.Zero)
        {
            return;
        }
        // Linking lets either the caller token or the timeout stop the upload; the resulting
        // cancellation is caught below and leaves the queue intact.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(timeout);
        try
        {
            await FlushCoreAsync(timeoutCancellation.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or UnauthorizedAccessException
            or TaskCanceledException or JsonException)
        {
            // Repeated telemetry failures always end after the bounded delivery window; the queue keeps the local backlog.
        }
    }

    /// <summary>Releases background telemetry work and its cancellation resources.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the PeriodicTimer wait in RunBackgroundAsync, which is why
        // OperationCanceledException is expected when awaiting the task.
        _backgroundCancellation.Cancel();
        if (_backgroundTask is not null)
        {
            try
            {
                await _backgroundTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Product shutdown is not blocked by optional telemetry delivery.
            }
        }
        _backgroundCancellation.Dispose();
    }

    private void StartEnabledSession(IReadOnlyDictionary<string, object?>? properties)
    {
        var previous = LoadJson<TelemetrySessionState>(_sessionPath);
        // A leftover file that is still marked active, belongs to another session and had a
        // heartbeat in the last 31 days is reported as abandoned; older or cleanly ended sessions
        // are ignored.
        if (previous is { Active: true } && previous.SessionId != _sessionId
            && DateTimeOffset.UtcNow - previous.LastHeartbeatUtc <= TimeSpan.FromDays(31))
        {
            // Duration runs from the previous start to its last heartbeat, e.g. started at 10:00
            // and last heartbeat at 10:42 gives 2520 seconds.
            var duration = Math.Max(0L, (long)(previous.LastHeartbeatUtc - previous.StartedAtUtc).TotalSeconds);
            // The event carries the previous session id, so the server attributes it to the
            // session that was cut short.
            AppendEvent(CreateEvent(
                "session.abandoned",
                previous.SessionId,
                DateTimeOffset.UtcNow,
                new Dictionary<string, object?>
                {
                    ["durationSeconds"] = duration,
                    ["exitReason"] = "unexpected"
                }));
        }
        // Overwrites the previous session file with this session's state, so the abandoned check
        // above must run first.
        SaveSessionHeartbeat();
        var startup = new Dictionary<string, object?>(properties ?? new Dictionary<string, object?>(), StringComparer.Ordinal)
        {
            ["startupDurationMs"] = Math.Max(0L, (long)(DateTimeOffset.UtcNow - _constructedAt).TotalMilliseconds)
        };
        // Goes through Track so session.started is subject to the same configuration, sampling and
        // property filters.
        Track("session.started", startup);
        // The null-coalescing assignment guarantees at most one background loop per instance.
        _backgroundTask ??= RunBackgroundAsync(_backgroundCancellation.Token);
    }

    private async Task RunBackgroundAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_options.EffectiveUploadInterval);
        var lastHeartbeat = DateTimeOffset.UtcNow;
        // The loop ends when the token is cancelled, which makes WaitForNextTickAsync throw.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            // With a 30-second interval, the first tick is 30 seconds in and skips, and the second
            // tick at 60 seconds writes the heartbeat; with one minute or longer, every tick
            // writes it.
            if (DateTimeOffset.UtcNow - lastHeartbeat >= TimeSpan.FromMinutes(1))
            {
                try
                {
                    SaveSessionHeartbeat();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A locked or unwritable session file must not stop the background upload loop.
                }
                lastHeartbeat = DateTimeOffset.UtcNow;
            }
            // Each tick's flush is capped at the HttpClient timeout, so one slow upload cannot stall
            // the loop.
            await FlushAsync(_client.Timeout, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task FlushCoreAsync(CancellationToken cancellationToken)
    {
        // Configuration is refreshed before uploading so a disabled or sampled-out state takes
        // effect on this flush.
        if (DateTimeOffset.UtcNow >= _configExpiresAt)
        {
            await RefreshRemoteConfigAsync(cancellationToken).ConfigureAwait(false);
        }
        // When telemetry is disabled or this installation is sampled out, the local backlog is
        // discarded rather than uploaded.
        if (!_remoteEnabled || !_sampledIn)
        {
            lock (_fileGate)
            {
                DeleteIfExists(_queuePath);
            }
            return;
        }
        List<JsonElement> batch;
        // The queue is read under the lock but posted outside it, so Track can keep appending
        // during the upload; events added meanwhile survive because removal is by event id.
        lock (_fileGate)
        {
            // The first 100 lines are the oldest queued events, so uploads drain the queue in
            // order.
            batch = ReadQueueUnsafe().Take(100).ToList();
        }
        if (batch.Count == 0)
        {
            return;
        }
        using var response = await _client.PostAsJsonAsync(
            new Uri(_options.ServerBaseUri, "v1/telemetry/events"),
            new { sentAtUtc = DateTime.UtcNow, events = batch },
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Remove only events rejected permanently (invalid data), never retriable transport or rate-limit failures.
            var statusCode = (int)response.StatusCode;
            // Client errors other than 429 drop the batch so it is not resent forever; server
            // errors and 429 keep it for the next tick.
            if (statusCode is >= 400 and < 500 && response.StatusCode != System.Net.HttpStatusCode.TooManyRequests)
            {
                RemoveEvents(batch.Select(EventId).ToHashSet(StringComparer.Ordinal));
            }
            return;
        }
        RemoveEvents(batch.Select(EventId).ToHashSet(StringComparer.Ordinal));
    }

    private async Task RefreshRemoteConfigAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A non-success status makes GetFromJsonAsync throw HttpRequestException, which the
            // catch below turns into a five-minute retry.
            var response = await _client.GetFromJsonAsync<TelemetryRemoteConfig>(
                new Uri(_options.ServerBaseUri, "v1/telemetry/config?appVersion=" + Uri.EscapeDataString(_options.ApplicationVersion)),
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            if (response is null)
            {
                return;
            }
            _remoteEnabled = response.Enabled;
            var sampleRate = Math.Clamp(response.SampleRate, 0d, 1d);
            // Hashing the installation id gives each installation a fixed value in [0, 1), so with
            // a rate of 0.25 the same installations stay sampled in across runs.
            _sampledIn = StableSample(_settings.InstallationId) < sampleRate;
            _disabledEvents = response.DisabledEvents.Where(AllowedEvents.Contains).ToHashSet(StringComparer.Ordinal);
            // The time to live is held between one minute and one day, e.g. a server value of 10
            // seconds becomes 60.
            _configExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(response.ConfigTtlSeconds, 60, 86_400));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The last-known configuration stays in force; the configuration is fetched again after a short delay.
            _configExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
        }
    }

    private TelemetryEventEnvelope CreateEvent(
        string name,
        string sessionId,
        DateTimeOffset occurredAt,
        IReadOnlyDictionary<string, object?>? properties)
    {
        // Each envelope gets a fresh event id, which FlushCoreAsync later uses to remove exactly
        // the events it uploaded.
        return new TelemetryEventEnvelope(
            SchemaVersion,
            Guid.NewGuid().ToString(),
            name,
            occurredAt.UtcDateTime,
            _settings.InstallationId,
            sessionId,
            _options.ApplicationVersion,
            _options.BuildChannel,
            Environment.OSVersion.VersionString,
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            RuntimeInformation.FrameworkDescription,
            CultureInfo.CurrentUICulture.Name,
            "",
            "",
            properties ?? new Dictionary<string, object?>());
    }

    private void AppendEvent(TelemetryEventEnvelope telemetryEvent)
    {
        // Serialization happens before taking the lock to keep the locked section to file work
        // only.
        var line = JsonSerializer.Serialize(telemetryEvent, JsonOptions);
        lock (_fileGate)
        {
            Directory.CreateDirectory(_options.DataDirectory);
            File.AppendAllText(_queuePath, line + Environment.NewLine, new UTF8Encoding(false));
            // The size is checked after the append, so the newest event is always among the 2000
            // lines kept by the trim.
            if (new FileInfo(_queuePath).Length > MaximumQueueBytes)
            {
                var retained = ReadQueueUnsafe().TakeLast(2000).ToList();
                WriteQueueUnsafe(retained);
            }
        }
    }

    /// <summary>
    /// The Unsafe suffix marks that the caller must already hold _fileGate; each caller here does.
    /// </summary>
    private List<JsonElement> ReadQueueUnsafe()
    {
        var events = new List<JsonElement>();
        if (!File.Exists(_queuePath))
        {
            return events;
        }
        foreach (var line in File.ReadLines(_queuePath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }
            try
            {
                // A line that fails to parse, such as a half-written last line, is skipped and the
                // rest are kept.
                events.Add(JsonSerializer.Deserialize<JsonElement>(line));
            }
            catch (JsonException)
            {
                // Preserve other valid queued events if a process stopped while writing a file.
            }
        }
        return events;
    }

    private void RemoveEvents(HashSet<string> eventIds)
    {
        lock (_fileGate)
        {
            // Reading the file again under the lock keeps events that were appended after the
            // batch was read.
            var remaining = ReadQueueUnsafe().Where(item => !eventIds.Contains(EventId(item))).ToList();
            WriteQueueUnsafe(remaining);
        }
    }

    private void WriteQueueUnsafe(IReadOnlyList<JsonElement> events)
    {
        // An empty result deletes the file instead of leaving an empty queue behind.
        if (events.Count == 0)
        {
            DeleteIfExists(_queuePath);
            return;
        }
        // Writing to a temporary file and moving it over the queue means the queue is either the
        // old or the new complete file, never partly written.
        var temporaryPath = _queuePath + ".tmp";
        File.WriteAllLines(temporaryPath, events.Select(item => item.GetRawText()), new UTF8Encoding(false));
        File.Move(temporaryPath, _queuePath, overwrite: true);
    }

    private void SaveSessionHeartbeat()
    {
        // Always written as active; a clean exit is signalled by deleting the file in
        // EndSessionAsync, not by clearing this flag.
        SaveJsonAtomic(_sessionPath, new TelemetrySessionState(_sessionId, _sessionStartedAt, DateTimeOffset.UtcNow, true));
    }

    private TelemetrySettings LoadSettings()
    {
        var existing = LoadJson<TelemetrySettings>(_settingsPath);
        // A missing, unreadable or non-GUID id is replaced with a new GUID that is saved for later
        // runs.
        if (existing is not null && Guid.TryParse(existing.InstallationId, out _))
        {
            return existing;
        }
        var created = new TelemetrySettings(Guid.NewGuid().ToString());
        SaveJsonAtomic(_settingsPath, created);
        return created;
    }

    /// <summary>
    /// Any read or parse failure is reported as null, the same as a missing file.
    /// </summary>
    private static T? LoadJson<T>(string path) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void SaveJsonAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static bool PropertiesAreSafe(IReadOnlyDictionary<string, object?>? properties)
    {
        if (properties is null)
        {
            return true;
        }
        foreach (var key in properties.Keys)
        {
            // For example "File_Path" normalizes to "filepath", which matches a forbidden
            // fragment.
            var normalized = key.Replace("_", "", StringComparison.Ordinal)
                .Replace("-", "", StringComparison.Ordinal)
                .ToLowerInvariant();
            if (ForbiddenPropertyFragments.Any(normalized.Contains))
            {
                return false;
            }
        }
        try
        {
            // Properties larger than 16 KiB when serialized are rejected, and values the
            // serializer cannot handle throw NotSupportedException and are rejected too.
            return JsonSerializer.SerializeToUtf8Bytes(properties, JsonOptions).Length <= 16 * 1024;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    private static string EventId(JsonElement item)
        => item.TryGetProperty("eventId", out var value) ? value.GetString() ?? "" : "";

    private static double StableSample(string installationId)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(installationId));
        // The first four hash bytes read as an unsigned 32-bit integer are divided by 2^32, so a
        // value of 2,147,483,648 gives 0.5 and the result is always below 1.
        return BitConverter.ToUInt32(hash, 0) / 4_294_967_296d;
    }

    private static string SafeEnum(string value)
        => string.Concat(value.Trim().ToLowerInvariant().Take(64));

    private static void DeleteIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup only; process shutdown must not be blocked by the optional telemetry subsystem.
        }
    }

    private sealed record TelemetrySettings(string InstallationId);
    private sealed record TelemetrySessionState(string SessionId, DateTimeOffset StartedAtUtc, DateTimeOffset LastHeartbeatUtc, bool Active);
    /// <summary>
    /// Read with web defaults, so the server's camelCase JSON names bind to these properties
    /// case-insensitively.
    /// </summary>
    private sealed record TelemetryRemoteConfig(bool Enabled, double SampleRate, int BatchSize, string[] DisabledEvents, int ConfigTtlSeconds);

    /// <summary>
    /// Serialized with web defaults, so EventId is written as "eventId", which is the name
    /// EventId() reads back from queued lines.
    /// </summary>
    private sealed record TelemetryEventEnvelope(
        int SchemaVersion,
        string EventId,
        string EventName,
        DateTime OccurredAtUtc,
        string InstallationId,
        string SessionId,
        string ApplicationVersion,
        string BuildChannel,
        string OsVersion,
        string Architecture,
        string RuntimeVersion,
        string Locale,
        string LicensePlan,
        string LicenseState,
        IReadOnlyDictionary<string, object?> Properties);
}
