/*
 * GPU load and video encoder load read from Windows' "GPU Engine" performance counters, for GPUs
 * that nvidia-smi does not report (Intel, AMD). Each engine instance is summed by its type; a
 * reading that cannot be made is null.
 */
using System.Diagnostics;

namespace TVChannelStudio.App.Services;

public sealed class WindowsGpuCounterService : IDisposable
{
    private readonly Dictionary<string, PerformanceCounter> _counters = new();

    /// <summary>
    /// Item1 is the 3D engine load and Item2 the video encode engine load, in percent.
    /// </summary>
    public (double?, double?)? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            double gpu = 0, encoder = 0;
            foreach (var instance in new PerformanceCounterCategory("GPU Engine").GetInstanceNames())
            {
                var is3D = instance.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase);
                var isEncode = instance.EndsWith("engtype_VideoEncode", StringComparison.OrdinalIgnoreCase);
                if (!is3D && !isEncode) continue;
                if (!_counters.TryGetValue(instance, out var counter))
                    _counters[instance] = counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", instance, true);
                var value = counter.NextValue();
                if (is3D) gpu += value; else encoder += value;
            }
            return (Math.Min(gpu, 100), Math.Min(encoder, 100));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var counter in _counters.Values) counter.Dispose();
        _counters.Clear();
    }
}
