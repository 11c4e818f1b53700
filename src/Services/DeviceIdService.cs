/*
 * Derives a device ID from the Windows MachineGuid registry value. If that value cannot be read,
 * it uses the machine name plus the OS version string instead. The chosen text is hashed with
 * SHA-256, and the first 32 of the 64 hex digits are formatted as TVCS- followed by four groups of
 * eight.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace TVChannelStudio.App.Services;

public sealed class DeviceIdService
{
    public string GetDeviceId()
    {
        var machineGuid = ReadMachineGuid();
        var raw = string.IsNullOrWhiteSpace(machineGuid)
            ? Environment.MachineName + "|" + Environment.OSVersion.VersionString
            : machineGuid.Trim();
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToUpperInvariant();
        return $"TVCS-{digest[..8]}-{digest.Substring(8, 8)}-{digest.Substring(16, 8)}-{digest.Substring(24, 8)}";
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            // A registry error counts as no GUID, so GetDeviceId takes the name-and-version
            // fallback.
            return null;
        }
    }

}
