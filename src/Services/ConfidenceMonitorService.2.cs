using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class ConfidenceMonitorService : IDisposable
{
    private static readonly Regex VideoRegex = new(@"Video:.*?(\d{2,5})x(\d{2,5}).*?(\d+(?:\.\d+)?) fps", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BitrateRegex = new(@"bitrate:\s*(\d+(?:\.\d+)?)kbits/s", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex FpsRegex = new(@"fps=\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private readonly object _sync = new();
    private Process? _process;
    private ConfidenceMetrics _metrics = new();

    public bool IsRunning => _process is not null && !_process.HasExited;

    public ConfidenceMetrics Snapshot()
    {
        lock (_sync)
        {
            return new ConfidenceMetrics
            {
                Resolution = _metrics.Resolution,
                Fps = _metrics.Fps,
                BitrateKbps = _metrics.BitrateKbps,
                LeftDb = _metrics.LeftDb,
                RightDb = _metrics.RightDb,
                LeftPeakDb = _metrics.LeftPeakDb,
                RightPeakDb = _metrics.RightPeakDb,
                VideoActive = _metrics.VideoActive,
                AudioActive = _metrics.AudioActive,
                VideoFrozen = _metrics.VideoFrozen,
                AudioSilenceDetected = _metrics.AudioSilenceDetected,
                Warning = _metrics.Warning,
                LastVideoActivityUtc = _metrics.LastVideoActivityUtc,
                LastAudioActivityUtc = _metrics.LastAudioActivityUtc
            };
        }
    }

    public void Start(string ffmpegPath, string inputUrl)
    {
        Stop();
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
            return;

        lock (_sync)
            _metrics = new ConfidenceMetrics { Warning = "Connecting to confidence monitor" };

        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        foreach (var argument in new[]
        {
            "-hide_banner", "-stats_period", "1", "-loglevel", "info", "-i", inputUrl,
            "-filter_complex", "[0:v]fps=5,scale=640:-2:flags=fast_bilinear,freezedetect=n=-55dB:d=4[v];[0:a]astats=metadata=1:reset=12,ametadata=print,silencedetect=noise=-50dB:d=6[a]",
            "-map", "[v]", "-map", "[a]", "-f", "null", "NUL"
        })
            startInfo.ArgumentList.Add(argument);
        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) ParseLine(e.Data); };
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) ParseLine(e.Data); };
        process.Exited += (_, _) => { lock (_sync) { _metrics.VideoActive = false; _metrics.AudioActive = false; _metrics.Warning = "Confidence monitor stopped"; } };
        try
        {
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            _process = process;
        }
        catch
        {
            process.Dispose();
        }
    }

    private void ParseLine(string line)
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            var video = VideoRegex.Match(line);
            if (video.Success)
            {
                _metrics.Resolution = video.Groups[1].Value + "x" + video.Groups[2].Value;
                if (double.TryParse(video.Groups[3].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var videoFps))
                    _metrics.Fps = videoFps;
            }
            if (FpsRegex.Match(line).Success)
            {
                _metrics.VideoActive = true;
                _metrics.LastVideoActivityUtc = now;
            }
            var bitrate = BitrateRegex.Match(line);
            if (bitrate.Success && double.TryParse(bitrate.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var kbps))
                _metrics.BitrateKbps = (int)Math.Round(kbps);

            if (line.Contains("lavfi.astats.1.RMS_level=", StringComparison.OrdinalIgnoreCase))
            {
                _metrics.LeftDb = ParseDb(line);
                _metrics.AudioActive = true;
                _metrics.LastAudioActivityUtc = now;
            }
            else if (line.Contains("lavfi.astats.2.RMS_level=", StringComparison.OrdinalIgnoreCase))
            {
                _metrics.RightDb = ParseDb(line);
                _metrics.AudioActive = true;
                _metrics.LastAudioActivityUtc = now;
            }
            else if (line.Contains("lavfi.astats.1.Peak_level=", StringComparison.OrdinalIgnoreCase))
            {
                _metrics.LeftPeakDb = ParseDb(line);
                _metrics.AudioActive = true;
                _metrics.LastAudioActivityUtc = now;
            }
            else if (line.Contains("lavfi.astats.2.Peak_level=", StringComparison.OrdinalIgnoreCase))
            {
                _metrics.RightPeakDb = ParseDb(line);
                _metrics.AudioActive = true;
                _metrics.LastAudioActivityUtc = now;
            }
            if (line.Contains("lavfi.freezedetect.freeze_start", StringComparison.OrdinalIgnoreCase))
                _metrics.VideoFrozen = true;
            else if (line.Contains("lavfi.freezedetect.freeze_end", StringComparison.OrdinalIgnoreCase))
                _metrics.VideoFrozen = false;
            if (line.Contains("silence_start:", StringComparison.OrdinalIgnoreCase))
                _metrics.AudioSilenceDetected = true;
            else if (line.Contains("silence_end:", StringComparison.OrdinalIgnoreCase))
                _metrics.AudioSilenceDetected = false;

            if (_metrics.VideoFrozen)
                _metrics.Warning = "VIDEO FREEZE detected";
            else if (_metrics.AudioSilenceDetected)
                _metrics.Warning = "Audio silence detected";
            else if (_metrics.VideoActive && _metrics.AudioActive)
                _metrics.Warning = "Video and audio present";
            else if (_metrics.VideoActive)
                _metrics.Warning = "Video present - checking audio";
        }
    }

    private static double ParseDb(string line)
    {
        var equals = line.IndexOf('=');
        if (equals < 0) return -60;
        var text = line[(equals + 1)..].Trim();
        if (text.Equals("-inf", StringComparison.OrdinalIgnoreCase)) return -60;
        if (!double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value)) return -60;
        return Math.Clamp(value, -60, 0);
    }

    public void Stop()
    {
        var process = _process;
        _process = null;
        if (process is null) return;
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
        try { process.Dispose(); } catch { }
    }

    public void Dispose() => Stop();
}
