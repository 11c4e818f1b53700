/*
 * Finds the nvidia-smi tool, runs one CSV query covering every GPU it reports, and turns each
 * output row into a GpuStatus. If the tool can't be found, can't be run, exits with an error or
 * times out, the result is an empty list rather than an exception. CanStartAnotherChannel then
 * checks one of those statuses against the settings thresholds. It blocks, warns, or allows
 * another encoding channel.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class NvidiaGpuService
{
    public async Task<IReadOnlyList<GpuStatus>> DetectAsync()
    {
        // The probe may start a process and wait up to 1.5 seconds synchronously, so it runs on
        // the thread pool instead of the caller's thread.
        var exe = await Task.Run(FindNvidiaSmi);
        if (string.IsNullOrWhiteSpace(exe)) return Array.Empty<GpuStatus>();
        // With noheader and nounits each output line is bare comma-separated values in the query's
        // field order, so the fields are read by position, p[0] to p[7].
        var output = await RunAsync(exe, "--query-gpu=index,name,utilization.gpu,utilization.encoder,memory.used,memory.total,temperature.gpu,driver_version --format=csv,noheader,nounits");
        if (string.IsNullOrWhiteSpace(output)) return Array.Empty<GpuStatus>();
        var gpus = new List<GpuStatus>();
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var p = line.Split(',').Select(x => x.Trim()).ToArray();
            if (p.Length < 8) continue;
            gpus.Add(new GpuStatus
            {
                Index = ParseInt(p[0]), Name = p[1], GpuUsagePercent = ParseDouble(p[2]),
                EncoderUsagePercent = ParseDouble(p[3]), MemoryUsedMb = ParseDouble(p[4]),
                MemoryTotalMb = ParseDouble(p[5]), TemperatureCelsius = ParseDouble(p[6]), DriverVersion = p[7]
            });
        }
        return gpus;
    }

    public bool CanStartAnotherChannel(GpuStatus gpu, AppSettings settings, out string warning)
    {
        // Any one critical condition blocks: encoder load at or above GpuCriticalPercent, memory
        // use at or above 95 percent, or a temperature of 88 degrees or more.
        if (gpu.EncoderUsagePercent >= settings.GpuCriticalPercent || gpu.MemoryUsagePercent >= 95 || gpu.TemperatureCelsius >= 88)
        {
            warning = "GPU resources are at a critical level. Stop a channel or reduce quality.";
            return false;
        }
        // Past this point the channel is always allowed, and the warning is only advice; an empty
        // string means no warning. Example: with a warning limit of 80 and a critical limit of 95,
        // an encoder load of 85 returns true with the warning text.
        warning = gpu.EncoderUsagePercent >= settings.GpuWarningPercent || gpu.MemoryUsagePercent >= settings.VramWarningPercent
            ? "GPU is close to the configured warning limit." : string.Empty;
        return true;
    }

    private static string? FindNvidiaSmi()
    {
        // Rooted candidates are checked only for existence; bare names depend on process start
        // searching PATH, so they are probed by actually launching them.
        foreach (var path in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "nvidia-smi.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"), "nvidia-smi.exe", "nvidia-smi" })
        {
            if (Path.IsPathRooted(path))
            {
                if (File.Exists(path)) return path;
                continue;
            }
            try
            {
                using var process = new Process { StartInfo = new ProcessStartInfo(path, "--help") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
                process.Start();
                // A probe that starts but hasn't exited within 1.5 seconds is killed, yet it still
                // counts as found because starting succeeded.
                if (!process.WaitForExit(1500)) process.Kill(true);
                return path;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Fields that don't parse become 0 rather than failing the row, so a value such as "[N/A]"
    /// reads as zero usage.
    /// </summary>
    private static int ParseInt(string value) => int.TryParse(value, out var result) ? result : 0;
    private static double ParseDouble(string value) => double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : 0;
    private static async Task<string> RunAsync(string file, string args)
    {
        try
        {
            using var process = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
            process.Start();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            try
            {
                // Both pipes are drained at the same time as the exit wait, so neither redirected
                // buffer can fill and stall the process; one 4-second token bounds all three.
                var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
                var error = process.StandardError.ReadToEndAsync(timeout.Token);
                await Task.WhenAll(output, error, process.WaitForExitAsync(timeout.Token));
                // A non-zero exit code yields an empty string, which DetectAsync treats as no
                // GPUs.
                return process.ExitCode == 0 ? await output : string.Empty;
            }
            catch (OperationCanceledException)
            {
                // On timeout the whole process tree is killed before giving up.
                if (!process.HasExited) process.Kill(true);
                return string.Empty;
            }
        }
        catch { return string.Empty; }
    }
}
