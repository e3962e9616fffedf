/*
 * Builds the app's license manager, wiring a signature verifier, an activation service, a cache
 * file under local application data and an offline license file beside the executable. The
 * verifier and the activation service each read an environment variable first. Each falls back to
 * a built-in production value when that variable is unset or blank. A malformed key or unusable
 * server URL does not throw here; it yields objects that report the problem later.
 */
using System;
using System.Net.Http;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;

namespace Renvatec.Presentation.Wpf;

public static class LicenseRuntime
{
    public const string Product = "RENVATEC";
    public const int MajorVersion = 1;
    private const string ProductionLicenseServerUrl = "https://license.example/";
    private const string ProductionLicensePublicKeySpkiBase64 = "MFkwEwOKLmFAgg9EPGTUVjCHtt6NPUtDOcGNm2D3ULgsd8G5WkctC08zk2g633btw20P8Ql3X2QUISbi18hsrkahH3KxPEyiITJeuXGJ/7rhnmNCX7I1wNfLlB==";

    public static LicenseManager CreateDefault()
    {
        var verifier = CreateVerifier();
        var activationService = CreateActivationService();
        // The cache goes in the per-user local application data folder, under a subfolder named
        // ModbusMasterStudio rather than after Product.
        var cachePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ModbusMasterStudio",
            "license.cache");
        return new LicenseManager(
            Product,
            MajorVersion,
            verifier,
            new LicensePolicy(),
            new WindowsDpapiLicenseCache(cachePath, Product),
            activationService,
            new WindowsLicenseDeviceIdentityProvider(Product),
            null,
            System.IO.Path.Combine(AppContext.BaseDirectory, "renvatec-offline-license.mmslic"));
    }

    private static ILicenseVerifier CreateVerifier()
    {
        var publicKeyConfig = Environment.GetEnvironmentVariable("RENVATEC_LICENSE_PUBLIC_KEY_SPKI_BASE64")?.Trim();
        if (string.IsNullOrWhiteSpace(publicKeyConfig))
        {
            publicKeyConfig = ProductionLicensePublicKeySpkiBase64;
        }

        try
        {
            // Base64 decoding and key import can both fail. Only FormatException and
            // CryptographicException are caught; other exceptions still propagate to the caller.
            return new EcdsaLicenseVerifier(
                Convert.FromBase64String(publicKeyConfig),
                Product,
                MajorVersion);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return new InvalidConfigurationLicenseVerifier(ex.Message);
        }
    }

    private static ILicenseActivationService CreateActivationService()
    {
        var raw = Environment.GetEnvironmentVariable("RENVATEC_LICENSE_SERVER_URL")?.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            raw = ProductionLicenseServerUrl;
        }

        // A relative value such as "license/" fails TryCreate with UriKind.Absolute, so it gets
        // the unconfigured service instead of an exception.
        if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out var baseUri))
        {
            return new UnconfiguredLicenseActivationService();
        }

        return new HttpLicenseActivationService(new HttpClient(), baseUri);
    }

    /// <summary>
    /// Used when the key cannot be loaded, so construction succeeds and each Verify call throws
    /// with the original error message.
    /// </summary>
    private sealed class InvalidConfigurationLicenseVerifier : ILicenseVerifier
    {
        private readonly string reason;

        public InvalidConfigurationLicenseVerifier(string reason)
        {
            this.reason = reason;
        }

        public LicenseSnapshot Verify(string payloadBase64Url, string signatureBase64Url)
        {
            throw new InvalidOperationException($"许可证公钥配置无效：{reason}");
        }
    }
}
