/*
 * Builds the serial-port selection list: port names come from the transport, optional descriptive
 * names are scanned from the Windows device registry, and the result is sorted by the number after
 * the first three characters. The registry scan is best-effort and only supplies labels, so a port
 * with no readable entry is listed under its bare name. Display names embed the port name in
 * parentheses unless the description already contains it.
 */
using System.IO;
using Renvatec.Infrastructure;

namespace Renvatec.Presentation.Wpf;

/// <summary>串口选择项。</summary>
public sealed record SerialPortOption(string PortName, string DisplayName);

/// <summary>生成串口选择列表。串口被占用也仍应显示，连接时才由独占打开结果定成败。</summary>
public static class SerialPortCatalog
{
    public static IReadOnlyList<SerialPortOption> GetAvailablePorts()
    {
        // Only these names become options; registry entries can relabel a port but never add one.
        var ports = SerialRtuTransport.GetPortNames();
        var friendlyNames = ReadFriendlyNames();
        return ports
            .Select(port => new SerialPortOption(port, friendlyNames.TryGetValue(port, out var name) && !string.IsNullOrWhiteSpace(name)
                ? FormatDisplayName(port, name)
                : port))
            .OrderBy(option => PortNumber(option.PortName))
            .ThenBy(option => option.PortName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// 从 Windows 设备注册表读取友好名。读取是尽力而为，失败时退回纯端口名。
    /// </summary>
    private static Dictionary<string, string> ReadFriendlyNames()
    {
        // Case-insensitive so a registry "com3" still matches an enumerated "COM3".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return result;
        try
        {
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            if (root is not null) Visit(root, result, 0);
        }
        // 枚举串口已由调用方完成；设备树不可读时仍返回可选择的枚举名。
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
        return result;
    }

    private static void Visit(Microsoft.Win32.RegistryKey key, IDictionary<string, string> result, int depth)
    {
        // The root is depth 0, so keys at most three levels below Enum are examined.
        if (depth > 3) return;
        var port = ReadString(key, "Device Parameters", "PortName");
        if (!string.IsNullOrWhiteSpace(port) && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            var friendly = key.GetValue("FriendlyName") as string;
            // Falls back to DeviceDesc when FriendlyName is missing or blank.
            if (string.IsNullOrWhiteSpace(friendly)) friendly = key.GetValue("DeviceDesc") as string;
            // A later key naming the same port overwrites an earlier one.
            if (!string.IsNullOrWhiteSpace(friendly)) result[port] = NormalizeDeviceDescription(friendly);
        }
        foreach (var childName in key.GetSubKeyNames())
        {
            // Errors on one child are swallowed so an unreadable branch does not stop the rest of
            // the scan.
            try
            {
                using var child = key.OpenSubKey(childName);
                if (child is not null) Visit(child, result, depth + 1);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
        }
    }

    private static string? ReadString(Microsoft.Win32.RegistryKey key, string childName, string valueName)
    {
        using var child = key.OpenSubKey(childName);
        return child?.GetValue(valueName) as string;
    }

    private static string NormalizeDeviceDescription(string value)
    {
        var semicolon = value.LastIndexOf(';');
        // Keeps only the text after the last semicolon, so "abc;USB Serial Port" becomes "USB
        // Serial Port".
        return (semicolon < 0 ? value : value[(semicolon + 1)..]).Trim();
    }

    /// <summary>
    /// Avoids a doubled suffix when the description already ends with something like "(COM3)".
    /// </summary>
    private static string FormatDisplayName(string port, string friendlyName)
        => friendlyName.Contains("(" + port + ")", StringComparison.OrdinalIgnoreCase)
            ? friendlyName
            : $"{friendlyName} ({port})";

    private static int PortNumber(string value)
        => int.TryParse(value.AsSpan(3), out var number) ? number : int.MaxValue;
}
