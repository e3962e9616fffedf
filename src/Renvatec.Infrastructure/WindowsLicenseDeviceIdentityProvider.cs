using System.Security.Cryptography;
using System.Text;
using Renvatec.Application;

namespace Renvatec.Infrastructure;

/// <summary>
/// Binds a licence to this machine: a SHA-256 of the product and the machine's stable id, so the
/// id itself never leaves the machine and each product gets its own hash.
/// </summary>
public sealed class WindowsLicenseDeviceIdentityProvider(string product) : ILicenseDeviceIdentityProvider
{
    public LicenseDeviceIdentity GetCurrent()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(product + "|" + ReadMachineId()));
        return new LicenseDeviceIdentity(Environment.MachineName, Convert.ToHexString(hash));
    }

    /// <summary>
    /// Windows keeps its install GUID in the registry; the program runs only on Windows, so the
    /// machine name is the fallback when the GUID cannot be read.
    /// </summary>
    private static string ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
            {
                return guid.Trim();
            }
        }

        return Environment.MachineName;
    }
}
