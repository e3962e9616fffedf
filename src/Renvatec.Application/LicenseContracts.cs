/*
 * Declares the services the licence manager depends on: signature verification, capability policy,
 * cache storage, online activation, device identity and time. It also declares the offline
 * activation request record and default implementations. The two unconfigured classes report that
 * nothing is set up. IsConfigured returns false, and every verify or service call fails with
 * InvalidOperationException. SystemLicenseClock returns the real UTC time.
 */
using Renvatec.Domain;

namespace Renvatec.Application;

/// <summary>
/// Checks a signed licence and returns its snapshot; throws when the signature or content is wrong.
/// </summary>
public interface ILicenseVerifier
{
    LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url);
}

/// <summary>
/// Decides whether one capability may be used under a snapshot at a given moment; reason carries
/// the explanation when the answer is false.
/// </summary>
public interface ILicensePolicy
{
    bool IsAllowed(Capability capability, LicenseSnapshot snapshot, DateTimeOffset now, out string reason);
}

/// <summary>
/// LoadAsync gives null when nothing is cached.
/// </summary>
public interface ILicenseCache
{
    Task<LicenseCacheEntry?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(LicenseCacheEntry entry, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

public interface ILicenseActivationService
{
    /// <summary>
    /// The unconfigured implementation returns false here and fails every call, so callers check
    /// this before making any request.
    /// </summary>
    bool IsConfigured { get; }
    Task<LicenseServiceResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken);
    Task<LicenseServiceResult> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken);
    Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken);
}

public interface ILicenseDeviceIdentityProvider
{
    LicenseDeviceIdentity GetCurrent();
}

public interface ILicenseClock
{
    DateTimeOffset UtcNow { get; }
}

/// <summary>
/// Serialised to a JSON file for activating a device without network access; RequestId and Nonce
/// make each exported request distinct.
/// </summary>
public sealed record OfflineActivationRequest(
    int SchemaVersion,
    Guid RequestId,
    string Product,
    int MajorVersion,
    string DeviceName,
    string DeviceBindingHash,
    DateTimeOffset RequestedAtUtc,
    string Nonce);

public sealed class SystemLicenseClock : ILicenseClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>
/// Verify always throws, so no licence can be installed through it; LicenseManager recognises this
/// type to report that verification is not configured.
/// </summary>
public sealed class UnconfiguredLicenseVerifier : ILicenseVerifier
{
    public LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url)
    {
        throw new InvalidOperationException("尚未配置产品许可证公钥，无法验证激活结果。");
    }
}

public sealed class UnconfiguredLicenseActivationService : ILicenseActivationService
{
    public bool IsConfigured => false;

    /// <summary>
    /// Returns a faulted task rather than throwing synchronously, so the exception appears when the
    /// caller awaits.
    /// </summary>
    public Task<LicenseServiceResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken) =>
        Task.FromException<LicenseServiceResult>(NotConfigured());

    public Task<LicenseServiceResult> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken) =>
        Task.FromException<LicenseServiceResult>(NotConfigured());

    public Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken) =>
        Task.FromException(NotConfigured());

    private static InvalidOperationException NotConfigured() =>
        new("尚未配置在线激活服务。可使用离线许可证，或配置 RENVATEC_LICENSE_SERVER_URL。");
}
