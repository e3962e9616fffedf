/*
 * Drives LicenseManager through start-up, online activation, offline request export, offline
 * import, cache trust and clearing, and also checks LicensePolicy and snapshot heartbeat timing on
 * their own. Every manager comes from Manager(), which shares this instance's in-memory cache, a
 * clock fixed at Now and a portable-file path in a fresh temporary directory, so tests can inspect
 * _cache.Entry and PortablePath after each call. Forged() gives a well-formed envelope bound to
 * this machine whose signature bytes are random, which shows that a correct document alone is not
 * accepted. xUnit builds a new instance per test, so each test gets its own directory, deleted in
 * Dispose.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;

namespace Renvatec.Tests;

/// <summary>
/// LicenseManager through its real verifier, policy, activation client and device identity, all
/// behind the licence check: the verifier holds a public key whose private half was thrown away
/// when it was made, so nothing here can sign a licence, and every fake service refuses.
/// </summary>
public class LicenseTests : IDisposable
{
    private const string Product = "RENVATEC";
    /// <summary>
    /// Turned into bytes with Convert.FromBase64String and handed to the verifier in Manager; no
    /// envelope built here carries a signature made for it.
    /// </summary>
    private const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEfoJW8CWCVDpAsk0Z3F5nX9uDDr1t/jl3xiJwMa+/ChubolLAAegFbqOb9eyGtcD4MJYHNEr+0tnFJWJEnTTR+g==";
    /// <summary>
    /// The same Web options write the forged files and read exported requests, so property names
    /// match in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The capabilities AssertLicensedJobsRefused expects to be refused when no licence holds;
    /// OpenProject and ExportData are checked there as still permitted.
    /// </summary>
    private static readonly Capability[] LicensedJobs = [Capability.Connect, Capability.Poll, Capability.Scan, Capability.Write];
    /// <summary>
    /// FixedClock returns this instant, so issue, request, expiry and grace times in the assertions
    /// can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly MemoryCache _cache = new();
    /// <summary>
    /// A unique directory per instance keeps one test's portable licence file and request files
    /// apart from another's.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("renvatec-licence").FullName;
    /// <summary>
    /// Taken from the same provider the manager uses, so the forged binding and the activation
    /// request body can be compared against what the manager sends.
    /// </summary>
    private readonly string _bindingHash = new WindowsLicenseDeviceIdentityProvider(Product).GetCurrent().DeviceBindingHash;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// Given to the manager as the portable licence file location; tests check it stays absent
    /// after refusals and is gone after ClearLocalAsync.
    /// </summary>
    private string PortablePath => Path.Combine(_directory, "renvatec-offline-license.mmslic");

    /// <summary>
    /// Holds one entry in memory so a test can seed it before start-up and read back what the
    /// manager saved or cleared.
    /// </summary>
    private sealed class MemoryCache : ILicenseCache
    {
        public LicenseCacheEntry? Entry { get; set; }
        public Task<LicenseCacheEntry?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Entry);
        public Task SaveAsync(LicenseCacheEntry entry, CancellationToken cancellationToken) { Entry = entry; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken cancellationToken) { Entry = null; return Task.CompletedTask; }
    }

    private sealed class FixedClock : ILicenseClock
    {
        public DateTimeOffset UtcNow => Now;
    }

    /// <summary>
    /// Without a service argument the manager gets UnconfiguredLicenseActivationService, used by
    /// tests that make no online activation.
    /// </summary>
    private LicenseManager Manager(ILicenseActivationService? service = null) =>
        new(Product, 1, new EcdsaLicenseVerifier(Convert.FromBase64String(PublicKeySpkiBase64), Product, 1), new LicensePolicy(), _cache,
            service ?? new UnconfiguredLicenseActivationService(), new WindowsLicenseDeviceIdentityProvider(Product), new FixedClock(), PortablePath);

    /// <summary>
    /// A perpetual licence for this device with every capability, carrying random bytes where the
    /// signature belongs.
    /// </summary>
    private SignedLicenseEnvelope Forged()
    {
        // Plan, state, capability names and binding all claim full access for this device, and
        // IssuedAt lies a day before Now, so only the signature can make verification fail.
        var document = new LicenseDocument(Product, 1, LicensePlan.Perpetual, LicenseState.Active, ["Connect", "Poll", "Scan", "Write"],
            null, null, "", DeviceBindingHash: _bindingHash, IssuedAt: Now.AddDays(-1));
        // Payload and signature are base64url without padding; the signature field holds 64 random
        // bytes.
        return new SignedLicenseEnvelope(1, Base64Url(JsonSerializer.SerializeToUtf8Bytes(document)), Base64Url(RandomNumberGenerator.GetBytes(64)));
    }

    /// <summary>
    /// Example: bytes FB FF encode to "+/8=", which trims and maps to "-_8".
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static void AssertLicensedJobsRefused(LicenseManager manager, string expectedReason)
    {
        // Opening projects and exporting data are asserted as permitted even while the licensed
        // jobs are refused.
        Assert.True(manager.IsAllowed(Capability.OpenProject, out _));
        Assert.True(manager.IsAllowed(Capability.ExportData, out _));
        foreach (var capability in LicensedJobs)
        {
            Assert.False(manager.IsAllowed(capability, out var reason));
            // StartsWith lets the manager append further text after the expected reason.
            Assert.StartsWith(expectedReason, reason);
        }
    }

    [Fact]
    public async Task Start_with_nothing_cached_refuses_the_licensed_jobs_and_a_forged_file_beside_the_program()
    {
        // The forged envelope sits at the portable path before start-up, so InitializeAsync finds
        // it and must reject it.
        await File.WriteAllTextAsync(PortablePath, JsonSerializer.Serialize(Forged(), Web));
        using var manager = Manager();

        await manager.InitializeAsync();

        // Rejection leaves the state unactivated, reports the file through PortableLicenseStatus
        // and copies nothing into the cache.
        Assert.Equal(LicenseState.Unactivated, manager.Snapshot.State);
        Assert.StartsWith("程序目录中的离线验证文件不可用", manager.PortableLicenseStatus);
        Assert.Null(_cache.Entry);
        AssertLicensedJobsRefused(manager, "产品尚未激活。");
    }

    [Fact]
    public async Task Online_activation_refused_by_the_service_reaches_the_caller_and_nothing_is_installed()
    {
        // Every request gets 403 with a JSON error body, whose code and message the client is
        // expected to carry into LicenseServiceException.
        await using var server = new LoopbackHttpServer((_, _) => (403, """{"error":"invalid_activation_code","message":"激活码无效。"}"""));
        using var manager = Manager(new HttpLicenseActivationService(LoopbackHttpServer.Client(), server.BaseUri));

        // A too-short code fails with ArgumentException; the single recorded request below shows
        // this happens before any HTTP call.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.ActivateAsync("  SHORT  "));
        var refused = await Assert.ThrowsAsync<LicenseServiceException>(() => manager.ActivateAsync("CODE-0000-1234"));

        Assert.Equal(("invalid_activation_code", HttpStatusCode.Forbidden, "激活码无效。"), (refused.ErrorCode, refused.StatusCode, refused.Message));
        var request = Assert.Single(server.Requests);
        Assert.Equal("/v1/licenses/activate", request.Path);
        // The activation body names this device through its binding hash.
        Assert.Contains(_bindingHash, request.Body);
        Assert.Equal(LicenseState.Unactivated, manager.Snapshot.State);
        Assert.Null(_cache.Entry);
        Assert.False(File.Exists(PortablePath));
    }

    [Fact]
    public async Task A_failing_or_unreachable_service_reaches_the_caller_as_an_http_failure()
    {
        // A 503 with a body that is not JSON yields the error code "http_503" and a message naming
        // the status.
        await using var server = new LoopbackHttpServer((_, _) => (503, "unavailable"));
        using var failing = Manager(new HttpLicenseActivationService(LoopbackHttpServer.Client(), server.BaseUri));
        var refused = await Assert.ThrowsAsync<LicenseServiceException>(() => failing.ActivateAsync("CODE-0000-1234"));
        Assert.Equal(("http_503", HttpStatusCode.ServiceUnavailable), (refused.ErrorCode, refused.StatusCode));
        Assert.Contains("HTTP 503", refused.Message);

        // Connecting to Fakes.ClosedPort fails below HTTP, surfacing as HttpRequestException with
        // no status code instead of LicenseServiceException, and the state stays unactivated.
        using var unreachable = Manager(new HttpLicenseActivationService(LoopbackHttpServer.Client(), new Uri($"http://127.0.0.1:{Fakes.ClosedPort()}/")));
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => unreachable.ActivateAsync("CODE-0000-1234"));
        Assert.Null(failure.StatusCode);
        Assert.Equal(LicenseState.Unactivated, unreachable.Snapshot.State);
    }

    [Fact]
    public async Task An_offline_request_names_this_device_with_a_fresh_nonce_each_export()
    {
        using var manager = Manager();
        var path = Path.Combine(_directory, "request.mmsreq");

        await manager.ExportOfflineRequestAsync(path);
        var first = JsonSerializer.Deserialize<OfflineActivationRequest>(await File.ReadAllTextAsync(path), Web)!;
        // The second export overwrites the same path; reading after each export captures both
        // requests.
        await manager.ExportOfflineRequestAsync(path);
        var second = JsonSerializer.Deserialize<OfflineActivationRequest>(await File.ReadAllTextAsync(path), Web)!;

        // RequestedAtUtc equals Now because the manager takes its time from FixedClock.
        Assert.Equal((1, Product, 1, _bindingHash, Now), (first.SchemaVersion, first.Product, first.MajorVersion, first.DeviceBindingHash, first.RequestedAtUtc));
        // Each export draws new Nonce and RequestId values while the device fields stay the same.
        Assert.NotEqual(first.Nonce, second.Nonce);
        Assert.NotEqual(first.RequestId, second.RequestId);
    }

    [Fact]
    public async Task Offline_import_refuses_a_forged_signature_and_a_file_that_is_not_json()
    {
        using var manager = Manager();
        var forged = Path.Combine(_directory, "forged.mmslic");
        await File.WriteAllTextAsync(forged, JsonSerializer.Serialize(Forged(), Web));
        var notJson = Path.Combine(_directory, "notes.mmslic");
        await File.WriteAllTextAsync(notJson, "这不是许可证");

        // A valid JSON envelope with a bad signature fails with CryptographicException, while
        // non-JSON text fails earlier with JsonException; neither leaves a cache entry or a
        // portable file.
        await Assert.ThrowsAsync<CryptographicException>(() => manager.ImportOfflineLicenseAsync(forged));
        await Assert.ThrowsAsync<JsonException>(() => manager.ImportOfflineLicenseAsync(notJson));

        Assert.Null(_cache.Entry);
        Assert.False(File.Exists(PortablePath));
        Assert.False(manager.HasCachedLicense);
        AssertLicensedJobsRefused(manager, "产品尚未激活。");
    }

    /// <summary>
    /// Each row is a label, cache schema version, days after Now for the entry's trusted time and
    /// the expected reason prefix; in the clock row that time lies two days ahead of FixedClock.
    /// </summary>
    public static TheoryData<string, int, int, string> UntrustedCacheEntries => new()
    {
        { "forged signature", 1, 0, "本地许可证验证失败" },
        { "clock set back", 1, 2, "系统时间与许可证缓存不一致" },
        { "unknown cache version", 2, 0, "不支持的本地许可证缓存版本 2" }
    };

    [Theory]
    [MemberData(nameof(UntrustedCacheEntries))]
    public async Task A_cached_licence_that_cannot_be_trusted_blocks_the_licensed_jobs_at_start(string _, int schemaVersion, int trustedDaysAhead, string reason)
    {
        // Seeding the cache before the manager exists makes InitializeAsync load the entry at
        // start.
        _cache.Entry = new LicenseCacheEntry(schemaVersion, Forged(), Now.AddDays(trustedDaysAhead), Now);
        using var manager = Manager();

        await manager.InitializeAsync();

        // All three rows end in ClockInvalid rather than Unactivated, and HasCachedLicense stays
        // false.
        Assert.Equal(LicenseState.ClockInvalid, manager.Snapshot.State);
        Assert.False(manager.HasCachedLicense);
        AssertLicensedJobsRefused(manager, reason);
    }

    [Fact]
    public async Task Clear_removes_the_cache_and_the_offline_file_beside_the_program()
    {
        // A cache entry and a portable file holding an arbitrary JSON object are both present, so
        // clearing must remove both whatever their content.
        _cache.Entry = new LicenseCacheEntry(1, Forged(), Now, Now);
        await File.WriteAllTextAsync(PortablePath, "{}");
        using var manager = Manager();

        await manager.ClearLocalAsync();

        Assert.Null(_cache.Entry);
        Assert.False(File.Exists(PortablePath));
        Assert.Equal(LicenseState.Unactivated, manager.Snapshot.State);
    }

    /// <summary>
    /// Grants only Connect and Poll; null offsets leave expiry or grace unset, otherwise they count
    /// days from Now, and the fixed reason text is what the policy is expected to report on
    /// refusal.
    /// </summary>
    private static LicenseSnapshot Snapshot(LicensePlan plan, LicenseState state, int? expiresInDays, int? graceDays) =>
        new(plan, state, Product, 1, new HashSet<Capability> { Capability.Connect, Capability.Poll },
            expiresInDays is { } expiry ? Now.AddDays(expiry) : null, graceDays is { } days ? Now.AddDays(days) : null, "策略拒绝");

    /// <summary>
    /// Rows trace the rule: Annual Active with a day left allows Connect but not the ungranted
    /// Scan; Active past expiry refuses even with grace left, while GracePeriod allows Poll until
    /// grace passes; Perpetual ignores an expiry 100 days back; Expired refuses; OpenProject and
    /// ExportData pass even when unactivated or revoked.
    /// </summary>
    [Theory]
    [InlineData(LicensePlan.Annual, LicenseState.Active, 1, null, Capability.Connect, true)]
    [InlineData(LicensePlan.Annual, LicenseState.Active, 1, null, Capability.Scan, false)]
    [InlineData(LicensePlan.Annual, LicenseState.Active, -1, 5, Capability.Connect, false)]
    [InlineData(LicensePlan.Annual, LicenseState.GracePeriod, -1, 5, Capability.Poll, true)]
    [InlineData(LicensePlan.Annual, LicenseState.GracePeriod, -5, -1, Capability.Poll, false)]
    [InlineData(LicensePlan.Monthly, LicenseState.ServiceUnavailable, 1, null, Capability.Connect, true)]
    [InlineData(LicensePlan.Perpetual, LicenseState.Active, -100, null, Capability.Connect, true)]
    [InlineData(LicensePlan.Annual, LicenseState.Expired, 1, null, Capability.Connect, false)]
    [InlineData(LicensePlan.None, LicenseState.Unactivated, null, null, Capability.OpenProject, true)]
    [InlineData(LicensePlan.Annual, LicenseState.Revoked, -1, null, Capability.ExportData, true)]
    public void The_policy_needs_an_allowing_state_time_left_and_the_entitlement(LicensePlan plan, LicenseState state, int? expiresInDays,
        int? graceDays, Capability capability, bool allowed)
    {
        Assert.Equal(allowed, new LicensePolicy().IsAllowed(capability, Snapshot(plan, state, expiresInDays, graceDays), Now, out var reason));
        // A refusal returns the snapshot's own reason text; an allowed check returns an empty
        // reason.
        Assert.Equal(allowed ? "" : "策略拒绝", reason);
    }

    [Fact]
    public void A_heartbeat_is_due_when_never_validated_or_a_day_after_the_last()
    {
        var snapshot = Snapshot(LicensePlan.Annual, LicenseState.Active, 30, null);

        // With no LastValidatedAt set, a heartbeat counts as due.
        Assert.True(snapshot.ShouldHeartbeat(Now));
        // Twenty-three hours since validation is not due, while a full day is, so the one-day
        // boundary is inclusive.
        Assert.False((snapshot with { LastValidatedAt = Now.AddHours(-23) }).ShouldHeartbeat(Now));
        Assert.True((snapshot with { LastValidatedAt = Now.AddDays(-1) }).ShouldHeartbeat(Now));
    }
}
