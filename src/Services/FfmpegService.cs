/*
 * Probes an FFmpeg executable for working NVIDIA, Intel and AMD hardware encoders and starts
 * FFmpeg processes. GetCapabilitiesAsync lists the build's encoders, then runs a short test encode
 * in parallel for each vendor encoder found. The result is cached per full path and codec family,
 * so each executable is probed once until ClearCapabilityCache removes the entry; a faulted probe
 * task stays cached too. CheckAsync turns the H.264 result into a readiness message. Every process
 * is built by Create with redirected streams and no window.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TVChannelStudio.App.Services;

public sealed class FfmpegService
{
    /// <summary>
    /// Wrapping the task in Lazy makes concurrent callers for one key share a single probe task,
    /// even if GetOrAdd runs the value factory more than once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<FfmpegCapabilities>>> CapabilityCache = new(StringComparer.OrdinalIgnoreCase);

    static FfmpegService()
    {
        // Raises the worker-thread minimum to 32 when it is lower, leaving completion-port threads
        // unchanged, so that many workers start without the pool's gradual ramp-up.
        ThreadPool.GetMinThreads(out var workerThreads, out var completionThreads);
        if (workerThreads < 32)
            ThreadPool.SetMinThreads(32, completionThreads);
    }

    /// <summary>
    /// Any exception from the probe, such as a listing timeout, becomes a false result carrying the
    /// exception's message. Only the H.264 family is checked here.
    /// </summary>
    public async Task<(bool Available, string Message)> CheckAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return (false, "FFmpeg executable was not found.");
        try
        {
            var caps = await GetCapabilitiesAsync(path);
            if (!caps.NvidiaNvenc && !caps.IntelQsv && !caps.AmdAmf)
                return (false, $"No usable H.264 GPU encoder. NVIDIA: {caps.NvidiaDetails}; Intel: {caps.IntelDetails}; AMD: {caps.AmdDetails}");
            var workable = new List<string>();
            if (caps.NvidiaNvenc) workable.Add("NVIDIA NVENC");
            if (caps.IntelQsv) workable.Add("Intel Quick Sync");
            if (caps.AmdAmf) workable.Add("AMD AMF");
            // Unavailable vendors feed only the count test below; their details are not added to a
            // success message.
            var unavailable = new List<string>();
            if (!caps.NvidiaNvenc && !string.IsNullOrWhiteSpace(caps.NvidiaDetails)) unavailable.Add("NVIDIA: " + caps.NvidiaDetails);
            if (!caps.IntelQsv && !string.IsNullOrWhiteSpace(caps.IntelDetails)) unavailable.Add("Intel: " + caps.IntelDetails);
            if (!caps.AmdAmf && !string.IsNullOrWhiteSpace(caps.AmdDetails)) unavailable.Add("AMD: " + caps.AmdDetails);
            var message = "FFmpeg is ready. Available encoder(s): " + string.Join(", ", workable) + ".";
            if (unavailable.Count > 0) message += " Unsupported hardware on this PC will be skipped automatically.";
            return (true, message);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// A missing executable gets an uncached all-false result. Using the full path makes relative
    /// and absolute spellings of one file share a cache entry.
    /// </summary>
    public Task<FfmpegCapabilities> GetCapabilitiesAsync(string path, bool hevc = false) =>
        string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            ? Task.FromResult(new FfmpegCapabilities(false, false, false, false, "FFmpeg not found.", "FFmpeg not found.", "FFmpeg not found."))
            : CapabilityCache.GetOrAdd(
                Path.GetFullPath(path) + (hevc ? "|hevc" : "|h264"),
                static (cacheKey, state) => new Lazy<Task<FfmpegCapabilities>>(() => state.self.ProbeCapabilitiesAsync(state.path, state.hevc)),
                (self: this, path, hevc)).Value;

    /// <summary>Clears a cached probe, or every probe. Call this if the same
    /// FFmpeg path is replaced while the application is running.</summary>
    public static void ClearCapabilityCache(string? path = null)
    {
        // A null or blank path clears every entry; otherwise both families for that path are
        // removed.
        if (string.IsNullOrWhiteSpace(path))
        {
            CapabilityCache.Clear();
            return;
        }
        var full = Path.GetFullPath(path);
        CapabilityCache.TryRemove(full + "|h264", out _);
        CapabilityCache.TryRemove(full + "|hevc", out _);
    }

    private async Task<FfmpegCapabilities> ProbeCapabilitiesAsync(string path, bool hevc)
    {
        using var process = Create(path, "-hide_banner -encoders");
        process.Start();
        // Both pipes are drained while waiting, so a full output buffer cannot stall FFmpeg. A 15
        // s timeout throws TimeoutException to the caller.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        await WaitWithTimeoutAsync(process, TimeSpan.FromSeconds(15));
        var encoderText = await stdoutTask + Environment.NewLine + await stderrTask;

        var family = hevc ? "hevc" : "h264";
        static Task<(bool, string)> Missing() => Task.FromResult((false, "encoder is not included in this FFmpeg build"));
        // A plain substring test on the listing: if "h264_nvenc" appears, the test runs with "-c:v
        // h264_nvenc -preset p4"; otherwise the vendor is reported missing without starting a
        // process.
        Task<(bool, string)> Supported(string encoder, string options = "") => encoderText.Contains(encoder, StringComparison.OrdinalIgnoreCase)
            ? TestEncoderAsync(path, "-c:v " + encoder + " " + options)
            : Missing();

        // WhenAll keeps argument order, so results 0, 1 and 2 are NVIDIA, Intel and AMD.
        var results = await Task.WhenAll(
            Supported(family + "_nvenc", "-preset p4"),
            Supported(family + "_qsv"),
            Supported(family + "_amf"));
        return new FfmpegCapabilities(encoderText.Contains("libx264", StringComparison.OrdinalIgnoreCase), results[0].Item1, results[1].Item1, results[2].Item1, results[0].Item2, results[1].Item2, results[2].Item2);
    }

    private async Task<(bool Ok, string Message)> TestEncoderAsync(string path, string encoderOptions)
    {
        // Encodes 8 black 640x360 frames at 25 fps in nv12 and discards them, logging only errors.
        var args = "-hide_banner -loglevel error " +
            "-f lavfi -i color=c=black:s=640x360:r=25 -frames:v 8 " + encoderOptions +
            " -pix_fmt nv12 -f null -";
        using var process = Create(path, args);
        process.Start();
        var stderrTask = process.StandardError.ReadToEndAsync();
        // A timeout here becomes a failed result rather than an exception, so one stuck encoder
        // does not fail the whole probe.
        try { await WaitWithTimeoutAsync(process, TimeSpan.FromSeconds(4)); }
        catch (TimeoutException timeout) { return (false, timeout.Message); }
        var err = await stderrTask;
        return process.ExitCode == 0 ? (true, "ready") : (false, ExtractUsefulError(err));
    }

    /// <summary>
    /// Takes the last three lines that mention driver, unsupported, cannot, failed, error or
    /// invalid, or else the last three lines. It joins them with " / " and keeps the final 500
    /// characters. Empty output gives a generic message.
    /// </summary>
    private static string ExtractUsefulError(string text)
    {
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        if (lines.Count == 0) return "hardware encoder could not start";
        var important = lines
            .Where(line => line.Contains("driver", StringComparison.OrdinalIgnoreCase)
                || line.Contains("unsupported", StringComparison.OrdinalIgnoreCase)
                || line.Contains("not supported", StringComparison.OrdinalIgnoreCase)
                || line.Contains("cannot", StringComparison.OrdinalIgnoreCase)
                || line.Contains("failed", StringComparison.OrdinalIgnoreCase)
                || line.Contains("error", StringComparison.OrdinalIgnoreCase)
                || line.Contains("invalid", StringComparison.OrdinalIgnoreCase))
            .TakeLast(3)
            .ToList();
        if (important.Count == 0) important = lines.TakeLast(3).ToList();
        var message = string.Join(" / ", important);
        return message.Length <= 500 ? message : message[^500..];
    }

    public Process Start(string path, string arguments)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("FFmpeg was not found.", path);
        var process = Create(path, arguments);
        // Raising events lets callers handle Exited. The caller owns the returned process and must
        // dispose it.
        process.EnableRaisingEvents = true;
        process.Start();
        return process;
    }

    /// <summary>
    /// On expiry the process tree is killed, and the TimeoutException reads, for example, "FFmpeg
    /// probe timed out after 15 seconds."
    /// </summary>
    private static async Task WaitWithTimeoutAsync(Process process, TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException($"FFmpeg probe timed out after {timeout.TotalSeconds:0} seconds.");
        }
    }

    private static Process Create(string path, string arguments)
    {
        var startInfo = new ProcessStartInfo(path, arguments)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            CreateNoWindow = true
        };
        // StartInfo.Environment starts as a copy of this process's environment, so an inherited
        // CUDA_CACHE_PATH is kept. Otherwise CudaCache under local app data is used, unless
        // creating it fails.
        if (arguments.Contains("scale_cuda", StringComparison.Ordinal)
            && !startInfo.Environment.ContainsKey("CUDA_CACHE_PATH"))
        {
            var cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TVChannelStudio", "CudaCache");
            try { Directory.CreateDirectory(cacheDir); startInfo.Environment["CUDA_CACHE_PATH"] = cacheDir; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return new Process { StartInfo = startInfo };
    }
}
