/*
 * Whole-machine CPU and memory use for the studio's status bars, read from Windows through
 * GetSystemTimes and GlobalMemoryStatusEx. CPU use is measured between two calls, so the first
 * call returns 0.
 */
using System.Runtime.InteropServices;

namespace TVChannelStudio.App.Services;

public sealed class SystemPerformanceService
{
    private ulong _lastIdle;
    private ulong _lastTotal;

    public double GetCpuUsagePercent()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        // Kernel time includes idle time, so kernel plus user is the total.
        var total = kernel + user;
        var idleDelta = idle - _lastIdle;
        var totalDelta = total - _lastTotal;
        var first = _lastTotal == 0;
        (_lastIdle, _lastTotal) = (idle, total);
        return first || totalDelta == 0 ? 0 : Math.Clamp(100.0 * (totalDelta - idleDelta) / totalDelta, 0, 100);
    }

    /// <summary>
    /// Percent in use, used GB and total GB.
    /// </summary>
    public (double, double, double) GetMemoryUsage()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!OperatingSystem.IsWindows() || !GlobalMemoryStatusEx(ref status) || status.TotalPhysical == 0) return (0, 0, 0);
        const double gigabyte = 1024d * 1024 * 1024;
        var used = status.TotalPhysical - status.AvailablePhysical;
        return (100.0 * used / status.TotalPhysical, used / gigabyte, status.TotalPhysical / gigabyte);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idleTime, out ulong kernelTime, out ulong userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
}
