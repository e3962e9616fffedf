/*
 * Assembles the telemetry service from a server address, a local storage folder under
 * LocalApplicationData, the application version and a build channel. The address comes from
 * environment variables with a built-in default; a non-absolute address or one of the caught setup
 * exceptions yields the no-op service instead.
 */
using System.Net.Http;
using System.IO;
using System.Reflection;
using Renvatec.Application;
using Renvatec.Infrastructure;

namespace Renvatec.Presentation.Wpf;

/// <summary>组装桌面端匿名健康遥测。</summary>
public static class TelemetryRuntime
{
    private const string ProductionServerUrl = "https://license.example/";

    public static ITelemetryService CreateDefault()
    {
        try
        {
            // Precedence is the telemetry variable, then the license variable, then the constant;
            // blank or whitespace values count as unset.
            var baseUrl = Environment.GetEnvironmentVariable("RENVATEC_TELEMETRY_SERVER_URL")?.Trim();
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = Environment.GetEnvironmentVariable("RENVATEC_LICENSE_SERVER_URL")?.Trim();
            if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = ProductionServerUrl;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) return NullTelemetryService.Instance;

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "ModbusMasterStudio", "Telemetry");
            // Prefers the informational version, then the assembly version, then "unknown".
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                              ?.InformationalVersion ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
            var channel = (Environment.GetEnvironmentVariable("RENVATEC_BUILD_CHANNEL") ?? "").Trim();
            // A missing or blank channel variable means "stable".
            if (string.IsNullOrWhiteSpace(channel)) channel = "stable";
            return new ProductTelemetryService(new HttpClient(), new TelemetryOptions(uri, path, version, channel));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception types are caught here; any other exception propagates to
            // the caller.
            return NullTelemetryService.Instance;
        }
    }
}
