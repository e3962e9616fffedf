/*
 * Checks a signed license whose payload and signature arrive as base64url text. The signature is
 * verified with an ECDSA public key over SHA-256. Only after that is the payload parsed as JSON
 * into LicenseDocument and checked against the expected product, major version and plan rules.
 * Entitlement names are mapped to Capability values, and the result is returned as a
 * LicenseSnapshot. The verifier owns the imported key and releases it in Dispose.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Renvatec.Domain;

namespace Renvatec.Application;

public sealed record SignedLicenseEnvelope(int SchemaVersion, string PayloadBase64Url,
    string SignatureBase64Url);

/// <summary>
/// Shape of the signed JSON payload. The fields after Reason have defaults, so a payload without
/// SchemaVersion deserializes as version 1 and passes the schema check.
/// </summary>
public sealed record LicenseDocument(string Product, int MajorVersion,
    LicensePlan Plan, LicenseState State, string[] Entitlements,
    DateTimeOffset? ExpiresAt, DateTimeOffset? GraceEndsAt, string Reason,
    int SchemaVersion = 1, string LicenseId = "", string DeviceBindingHash = "",
    DateTimeOffset? IssuedAt = null, DateTimeOffset? NotBefore = null,
    DateTimeOffset? LastValidatedAt = null);

public sealed class EcdsaLicenseVerifier : ILicenseVerifier, IDisposable
{
    private readonly ECDsa _publicKey;
    private readonly string _expectedProduct;
    private readonly int _expectedMajorVersion;

    /// <summary>
    /// Expects DER-encoded SubjectPublicKeyInfo bytes. The product name is matched ordinally and
    /// the major version exactly against every verified license.
    /// </summary>
    public EcdsaLicenseVerifier(ReadOnlySpan<byte> subjectPublicKeyInfo, string expectedProduct, int expectedMajorVersion)
    {
        _publicKey = ECDsa.Create();
        _publicKey.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var bytesRead);
        // ImportSubjectPublicKeyInfo silently stops at the first element — an
        // over-length or otherwise malformed embedded key would still load its
        // valid prefix. Reject any key that is not exactly the expected
        // SPKI-encoded public key.
        if (bytesRead != subjectPublicKeyInfo.Length)
            throw new CryptographicException("Unexpected public key data.");
        _expectedProduct = expectedProduct;
        _expectedMajorVersion = expectedMajorVersion;
    }

    public LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url)
    {
        var payload = DecodeBase64Url(payloadBase64Url);
        var signature = DecodeBase64Url(signatureBase64Url);
        // Verification runs over the raw payload bytes before any parsing, so nothing in an
        // unsigned payload is acted on. This overload expects the signature in the fixed-length
        // r||s form rather than DER.
        if (!_publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new CryptographicException("The license signature is invalid.");

        var document = JsonSerializer.Deserialize<LicenseDocument>(payload,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new JsonException("The license payload is empty.");
        if (document.SchemaVersion != 1)
            throw new InvalidOperationException($"Unsupported license schema version {document.SchemaVersion}.");
        if (!string.Equals(document.Product, _expectedProduct, StringComparison.Ordinal)
            || document.MajorVersion != _expectedMajorVersion)
            throw new InvalidOperationException("The license is for another product or major version.");
        if (document.Plan == LicensePlan.None)
            throw new InvalidOperationException("An activated license must specify a plan.");
        if (document.Entitlements is null)
            throw new InvalidOperationException("The license entitlements are missing.");
        // Monthly and Annual plans need an expiry time, while other plans may omit it.
        if (document.Plan is LicensePlan.Monthly or LicensePlan.Annual && document.ExpiresAt is null)
            throw new InvalidOperationException("Subscription licenses must specify an expiry time.");

        var entitlements = new HashSet<Capability>();
        // Names are matched case-insensitively. Unknown names are skipped instead of failing the
        // license, and duplicates collapse in the set.
        foreach (var item in document.Entitlements)
            if (Enum.TryParse<Capability>(item, ignoreCase: true, out var capability))
                entitlements.Add(capability);
        // These two capabilities are granted to every verified license, regardless of the listed
        // entitlements.
        entitlements.Add(Capability.OpenProject);
        entitlements.Add(Capability.ExportData);

        return new LicenseSnapshot(document.Plan, document.State, document.Product,
            document.MajorVersion, entitlements, document.ExpiresAt, document.GraceEndsAt, document.Reason,
            document.LicenseId, document.DeviceBindingHash, document.IssuedAt, document.NotBefore,
            document.LastValidatedAt, document.SchemaVersion);
    }

    private static byte[] DecodeBase64Url(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four. A 22-character input gets (4 - 2) % 4 = 2 '='
        // signs, while a 24-character one gets (4 - 0) % 4 = 0.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

    public void Dispose() => _publicKey.Dispose();
}
