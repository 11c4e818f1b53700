using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TVChannelStudio.App.Services;

public sealed class DeviceIdService
{
    public string GetDeviceId()
    {
        var machineGuid = ReadMachineGuid();
        var raw = string.IsNullOrWhiteSpace(machineGuid)
            ? Environment.MachineName + "|" + Environment.OSVersion.VersionString
            : machineGuid.Trim();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToUpperInvariant();
        return $"TVCS-{hash[..8]}-{hash[8..16]}-{hash[16..24]}-{hash[24..32]}";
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
            return null;
        }
    }
}
