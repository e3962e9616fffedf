/*
 * Immutable records hold license data: a cache entry wrapping a signed envelope with trust and
 * cache timestamps, a device identity, activation, refresh and deactivation requests, and a result
 * pairing a license with server time; an HTTP exception subtype adds an error code.
 */
namespace Renvatec.Application;

public sealed record LicenseCacheEntry(
    int SchemaVersion,
    SignedLicenseEnvelope Envelope,
    DateTimeOffset LastTrustedUtc,
    DateTimeOffset CachedAtUtc);

public sealed record LicenseDeviceIdentity(
    string DeviceName,
    string DeviceBindingHash);

/// <summary>
/// ReleaseExistingDevice defaults to false, so a caller has to set it explicitly.
/// </summary>
public sealed record LicenseActivationRequest(
    string Product,
    int MajorVersion,
    string ActivationCode,
    string DeviceName,
    string DeviceBindingHash,
    bool ReleaseExistingDevice = false);

public sealed record LicenseRefreshRequest(
    string Product,
    int MajorVersion,
    SignedLicenseEnvelope CurrentLicense,
    string DeviceBindingHash);

public sealed record LicenseDeactivationRequest(
    string Product,
    int MajorVersion,
    SignedLicenseEnvelope CurrentLicense,
    string DeviceBindingHash);

public sealed record LicenseServiceResult(
    SignedLicenseEnvelope License,
    DateTimeOffset ServerTimeUtc);

public sealed class LicenseServiceException : HttpRequestException
{
    /// <summary>
    /// No inner exception is passed, and the status code stays null unless supplied.
    /// </summary>
    public LicenseServiceException(string message, string errorCode, System.Net.HttpStatusCode? statusCode = null)
        : base(message, null, statusCode)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
