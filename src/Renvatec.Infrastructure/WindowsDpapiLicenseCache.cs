using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renvatec.Application;

namespace Renvatec.Infrastructure;

/// <summary>
/// The cache entry as JSON, encrypted with DPAPI for the current Windows user and the product as
/// entropy, so another user or another product on the machine cannot read or plant it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsDpapiLicenseCache(string path, string product) : ILicenseCache
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path = Path.GetFullPath(path);
    private readonly byte[] _entropy = Encoding.UTF8.GetBytes(product);

    public async Task<LicenseCacheEntry?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        var protectedBytes = await File.ReadAllBytesAsync(_path, cancellationToken).ConfigureAwait(false);
        var json = ProtectedData.Unprotect(protectedBytes, _entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<LicenseCacheEntry>(json, JsonOptions)
               ?? throw new InvalidDataException("The license cache is empty.");
    }

    public async Task SaveAsync(LicenseCacheEntry entry, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(entry, JsonOptions);
        var protectedBytes = ProtectedData.Protect(json, _entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Written beside the target and moved over it, so a crash never leaves half a cache.
        var temporaryPath = _path + ".tmp";
        await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }

        return Task.CompletedTask;
    }
}
