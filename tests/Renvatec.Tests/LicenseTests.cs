using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;

namespace Renvatec.Tests;

/// <summary>
/// LicenseManager through its real verifier, policy, activation client and device identity. The
/// licences are signed with a key pair made here in memory, which nothing else uses.
/// </summary>
public class LicenseTests : IDisposable
{
    private const string Product = "RENVATEC";
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly MemoryCache _cache = new();
    private readonly FakeClock _clock = new();
    private readonly string _directory = Directory.CreateTempSubdirectory("renvatec-licence").FullName;
    private readonly string _bindingHash = new WindowsLicenseDeviceIdentityProvider(Product).GetCurrent().DeviceBindingHash;

    public void Dispose()
    {
        _signingKey.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private sealed class MemoryCache : ILicenseCache
    {
        public LicenseCacheEntry? Entry { get; set; }
        public Task<LicenseCacheEntry?> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Entry);
        public Task SaveAsync(LicenseCacheEntry entry, CancellationToken cancellationToken) { Entry = entry; return Task.CompletedTask; }
        public Task ClearAsync(CancellationToken cancellationToken) { Entry = null; return Task.CompletedTask; }
    }

    private sealed class FakeClock : ILicenseClock
    {
        public DateTimeOffset UtcNow { get; set; } = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    }

    private LicenseManager Manager(ILicenseActivationService? service = null, string? portablePath = null) =>
        new(Product, 1, new EcdsaLicenseVerifier(_signingKey.ExportSubjectPublicKeyInfo(), Product, 1), new LicensePolicy(), _cache,
            service ?? new UnconfiguredLicenseActivationService(), new WindowsLicenseDeviceIdentityProvider(Product), _clock, portablePath);

    private LicenseDocument Document(LicensePlan plan = LicensePlan.Annual, int expiresInDays = 30, int? graceDays = null,
        string[]? entitlements = null, string? bindingHash = null) =>
        new(Product, 1, plan, LicenseState.Active, entitlements ?? ["Connect", "Poll", "Scan", "Write"],
            _clock.UtcNow.AddDays(expiresInDays), graceDays is { } days ? _clock.UtcNow.AddDays(days) : null, "",
            LicenseId: "LIC-0001-TEST", DeviceBindingHash: bindingHash ?? _bindingHash, IssuedAt: _clock.UtcNow.AddDays(-1));

    private SignedLicenseEnvelope Sign(LicenseDocument document, ECDsa? key = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(document);
        var signature = (key ?? _signingKey).SignData(payload, HashAlgorithmName.SHA256);
        return new SignedLicenseEnvelope(1, Base64Url(payload), Base64Url(signature));
    }

    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private async Task<string> OfflineFile(SignedLicenseEnvelope envelope)
    {
        var path = Path.Combine(_directory, Guid.NewGuid() + ".mmslic");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(envelope, Web));
        return path;
    }

    [Fact]
    public async Task Offline_licence_import_unlocks_the_licensed_jobs_and_a_request_exports()
    {
        using var manager = Manager();
        await manager.InitializeAsync();
        Assert.False(manager.IsAllowed(Capability.Connect, out var reason));
        Assert.Equal("产品尚未激活。", reason);
        Assert.True(manager.IsAllowed(Capability.OpenProject, out _));

        var snapshot = await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document())));

        Assert.Equal(LicenseState.Active, snapshot.State);
        Assert.All([Capability.Connect, Capability.Poll, Capability.Scan, Capability.Write],
            capability => Assert.True(manager.IsAllowed(capability, out _)));
        Assert.NotNull(_cache.Entry);

        var requestPath = Path.Combine(_directory, "request.mmsreq");
        await manager.ExportOfflineRequestAsync(requestPath);
        var first = JsonSerializer.Deserialize<OfflineActivationRequest>(await File.ReadAllTextAsync(requestPath), Web)!;
        await manager.ExportOfflineRequestAsync(requestPath);
        var second = JsonSerializer.Deserialize<OfflineActivationRequest>(await File.ReadAllTextAsync(requestPath), Web)!;
        Assert.Equal((Product, 1, _bindingHash), (first.Product, first.MajorVersion, first.DeviceBindingHash));
        Assert.NotEqual(first.Nonce, second.Nonce);
    }

    [Fact]
    public async Task Start_loads_the_cache_or_else_the_offline_file_beside_the_program()
    {
        var portable = Path.Combine(_directory, "renvatec-offline-license.mmslic");
        using (var installer = Manager(portablePath: portable))
        {
            await installer.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document())));
        }

        Assert.True(File.Exists(portable));
        _cache.Entry = null;
        using (var fromFile = Manager(portablePath: portable))
        {
            await fromFile.InitializeAsync();
            Assert.Equal(LicenseState.Active, fromFile.Snapshot.State);
            Assert.StartsWith("已从程序目录加载离线验证文件", fromFile.PortableLicenseStatus);
        }

        Assert.NotNull(_cache.Entry);
        using var fromCache = Manager();
        await fromCache.InitializeAsync();
        Assert.Equal(LicenseState.Active, fromCache.Snapshot.State);

        await fromCache.ClearLocalAsync();
        Assert.Null(_cache.Entry);
        Assert.Equal(LicenseState.Unactivated, fromCache.Snapshot.State);
    }

    [Fact]
    public async Task Online_activation_refresh_and_deactivation_go_through_the_service()
    {
        var license = Sign(Document());
        await using var server = new LoopbackHttpServer((path, body) => path switch
        {
            _ when body.Contains("BAD-CODE-0000") => (403, """{"error":"invalid_activation_code","message":"激活码无效。"}"""),
            "/v1/licenses/deactivate" => (200, "{}"),
            _ => (200, JsonSerializer.Serialize(new LicenseServiceResult(license, _clock.UtcNow), Web))
        });
        using var manager = Manager(new HttpLicenseActivationService(new HttpClient(), server.BaseUri));

        var refused = await Assert.ThrowsAsync<LicenseServiceException>(() => manager.ActivateAsync("BAD-CODE-0000"));
        Assert.Equal(("invalid_activation_code", HttpStatusCode.Forbidden, "激活码无效。"), (refused.ErrorCode, refused.StatusCode, refused.Message));
        Assert.Equal(LicenseState.Unactivated, manager.Snapshot.State);

        Assert.Equal(LicenseState.Active, (await manager.ActivateAsync("GOOD-CODE-1234")).State);
        Assert.Equal(LicenseState.Active, (await manager.RefreshAsync()).State);
        await manager.DeactivateAsync();

        Assert.Equal(LicenseState.Unactivated, manager.Snapshot.State);
        Assert.Null(_cache.Entry);
        Assert.Equal(["/v1/licenses/activate", "/v1/licenses/activate", "/v1/licenses/refresh", "/v1/licenses/deactivate"],
            server.Requests.Select(request => request.Path));
        Assert.Contains(_bindingHash, server.Requests[1].Body);
    }

    [Fact]
    public async Task Refresh_refused_as_an_invalid_licence_clears_the_local_licence()
    {
        await using var server = new LoopbackHttpServer((_, _) => (403, """{"error":"invalid_license","message":"许可证已撤销。"}"""));
        using var manager = Manager(new HttpLicenseActivationService(new HttpClient(), server.BaseUri));
        await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document())));

        var refused = await Assert.ThrowsAsync<LicenseServiceException>(() => manager.RefreshAsync());

        Assert.Equal("invalid_license", refused.ErrorCode);
        Assert.Equal(LicenseState.Unactivated, manager.Snapshot.State);
        Assert.False(manager.HasCachedLicense);
        Assert.Null(_cache.Entry);
    }

    [Fact]
    public async Task A_failed_start_heartbeat_degrades_the_state_without_failing_start()
    {
        await using var server = new LoopbackHttpServer((_, _) => (503, "unavailable"));
        using (var installer = Manager())
        {
            await installer.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document())));
        }

        using var manager = Manager(new HttpLicenseActivationService(new HttpClient(), server.BaseUri));
        await manager.InitializeAsync();

        Assert.Single(server.Requests);
        Assert.Equal(LicenseState.ServiceUnavailable, manager.Snapshot.State);
        Assert.True(manager.IsAllowed(Capability.Poll, out _));
    }

    [Fact]
    public async Task Expiry_and_grace_decide_whether_licensed_jobs_run()
    {
        using var manager = Manager();
        var inGrace = await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document(expiresInDays: -1, graceDays: 2))));
        Assert.Equal(LicenseState.GracePeriod, inGrace.State);
        Assert.True(manager.IsAllowed(Capability.Connect, out _));

        _clock.UtcNow = _clock.UtcNow.AddDays(3);
        Assert.False(manager.IsAllowed(Capability.Connect, out _));
        Assert.True(manager.IsAllowed(Capability.ExportData, out _));

        var expired = await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document(expiresInDays: -1))));
        Assert.Equal(LicenseState.Expired, expired.State);
        Assert.False(manager.IsAllowed(Capability.Write, out var reason));
        Assert.Equal("许可证已到期。", reason);

        var perpetual = await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document(LicensePlan.Perpetual, expiresInDays: -100))));
        Assert.Equal(LicenseState.Active, perpetual.State);
        Assert.True(manager.IsAllowed(Capability.Write, out _));
    }

    [Fact]
    public async Task The_policy_grants_only_the_entitled_capabilities()
    {
        using var manager = Manager();
        await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document(entitlements: ["connect", "Poll", "Teleport"]))));

        Assert.True(manager.IsAllowed(Capability.Connect, out _));
        Assert.True(manager.IsAllowed(Capability.Poll, out _));
        Assert.False(manager.IsAllowed(Capability.Scan, out _));
        Assert.False(manager.IsAllowed(Capability.Write, out _));
        Assert.True(manager.IsAllowed(Capability.OpenProject, out _));
    }

    [Fact]
    public async Task Forged_foreign_and_mistimed_licences_are_refused()
    {
        using var manager = Manager();
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await Assert.ThrowsAsync<CryptographicException>(async () =>
            await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document(), otherKey))));
        var foreign = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document(bindingHash: "another-device")))));
        Assert.Equal("许可证绑定到另一台设备。", foreign.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document() with { Product = "OTHER" }))));
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document(LicensePlan.Monthly) with { ExpiresAt = null }))));
        Assert.Null(_cache.Entry);
        Assert.Equal(LicenseState.Unactivated, manager.Snapshot.State);

        var early = await manager.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document() with { NotBefore = _clock.UtcNow.AddHours(1) })));
        Assert.Equal(LicenseState.ClockInvalid, early.State);
        Assert.False(manager.IsAllowed(Capability.Connect, out _));
    }

    [Fact]
    public async Task A_clock_set_back_behind_the_cache_blocks_licensed_jobs_at_start()
    {
        using (var installer = Manager())
        {
            await installer.ImportOfflineLicenseAsync(await OfflineFile(Sign(Document())));
        }

        _clock.UtcNow = _clock.UtcNow.AddDays(-2);
        using var manager = Manager();
        await manager.InitializeAsync();

        Assert.Equal(LicenseState.ClockInvalid, manager.Snapshot.State);
        Assert.False(manager.IsAllowed(Capability.Connect, out var reason));
        Assert.Contains("系统时间", reason);
    }
}
