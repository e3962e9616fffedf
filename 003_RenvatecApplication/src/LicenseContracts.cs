using Renvatec.Domain;

namespace Renvatec.Application;

/// <summary>
/// Offline activation request written to disk by ExportOfflineRequestAsync; each export carries a
/// fresh RequestId and a 24-byte random nonce, so two exports from one device never match.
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
/// Verifier used when no public key is configured; every verification throws, so no cached or
/// imported license can ever pass.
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

    public Task<LicenseServiceResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken) =>
        Task.FromException<LicenseServiceResult>(NotConfigured());

    public Task<LicenseServiceResult> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken) =>
        Task.FromException<LicenseServiceResult>(NotConfigured());

    public Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken) =>
        Task.FromException(NotConfigured());

    private static InvalidOperationException NotConfigured() =>
        new("尚未配置在线激活服务。可使用离线许可证，或配置 RENVATEC_LICENSE_SERVER_URL。");
}
