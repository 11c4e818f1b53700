/*
 * Runs FFmpeg in the background on a live input and discards its output. The video is thinned to 5
 * fps and fed to freeze detection, and the audio is fed to per-channel level stats and silence
 * detection. Every non-blank line FFmpeg prints, on either stream, goes through ParseLine, which
 * updates one shared metrics object under a lock. Snapshot copies that object under the same lock
 * for readers on other threads. Start stops any earlier run first, and Stop or Dispose kills the
 * process tree if it is still alive.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class ConfidenceMonitorService : IDisposable
{
    /// <summary>
    /// Captures width, height and frame rate from a stream description such as "Video: h264 ...,
    /// 1920x1080, ..., 25 fps", taking the first size and the first fps value on the line. The
    /// analyzer's own output stream (wrapped_avframe, thinned to 5 fps and 640 wide) is skipped, so
    /// the values are those of the channel's stream.
    /// </summary>
    private static readonly Regex VideoRegex = new("Video:(?!\\s*wrapped_avframe).*?(\\d{2,5})x(\\d{2,5}).*?(\\d+(?:\\.\\d+)?) fps", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Reads "bitrate: 1234 kb/s" from the input header and "bitrate= 1234.5kbits/s" from progress
    /// lines.
    /// </summary>
    private static readonly Regex BitrateRegex = new("bitrate[:=]\\s*(\\d+(?:\\.\\d+)?)\\s*kb(?:its)?/s", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "fps=" appears in the periodic progress lines that -stats_period 1 asks for, so a match
    /// means frames are still being decoded.
    /// </summary>
    private static readonly Regex FpsRegex = new("fps=\\s*(\\d+(?:\\.\\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Guards _metrics. ParseLine runs on the stream-reader threads, Exited on another thread, and
    /// Snapshot on the caller's thread.
    /// </summary>
    private readonly object _sync = new();
    private Process? _process;
    private ConfidenceMetrics _metrics = new();
    /// <summary>
    /// The field is read once into a local, so a concurrent Stop that sets it to null cannot cause
    /// a null dereference between the check and HasExited.
    /// </summary>
    public bool IsRunning { get { var p = _process; return p is not null && !p.HasExited; } }
    public ConfidenceMetrics Snapshot()
    {
        // A field-by-field copy gives the caller one consistent set of values that later ParseLine
        // calls cannot change.
        lock (_sync) return new ConfidenceMetrics
        {
            Resolution = _metrics.Resolution, Fps = _metrics.Fps, BitrateKbps = _metrics.BitrateKbps,
            LeftDb = _metrics.LeftDb, RightDb = _metrics.RightDb, LeftPeakDb = _metrics.LeftPeakDb, RightPeakDb = _metrics.RightPeakDb,
            VideoActive = _metrics.VideoActive, AudioActive = _metrics.AudioActive, VideoFrozen = _metrics.VideoFrozen,
            AudioSilenceDetected = _metrics.AudioSilenceDetected, Warning = _metrics.Warning, LastVideoActivityUtc = _metrics.LastVideoActivityUtc, LastAudioActivityUtc = _metrics.LastAudioActivityUtc
        };
    }

    public void Start(string ffmpegPath, string inputUrl)
    {
        Stop();
        // A missing executable returns without starting, and the metrics keep whatever the last
        // run left.
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath)) return;
        // The previous run's values are dropped, and the placeholder warning stays until parsed
        // lines replace it.
        // The handlers below write to this run's own metrics object, ParseLine only while it is the
        // current one, so a killed earlier run's late lines and exit cannot reach a newer run.
        var metrics = new ConfidenceMetrics { Warning = "Connecting to confidence monitor" };
        lock (_sync) _metrics = metrics;
        // Each argument is passed on its own, so quotes or spaces in the input URL need no
        // escaping. Video: 5 fps, 640 wide, frozen if nearly unchanged (-55dB) for 4 s. Audio:
        // astats resets every 12 frames, ametadata=print logs per-channel keys, silence is below
        // -50dB for 6 s. The null muxer writes to NUL.
        var startInfo = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true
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
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) ParseLine(e.Data, metrics); };
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) ParseLine(e.Data, metrics); };
        process.Exited += (_, _) => { lock (_sync) { metrics.VideoActive = false; metrics.AudioActive = false; metrics.Warning = "Confidence monitor stopped"; } };
        // _process is set only after the start and both reads succeed. On failure the process is
        // disposed, _process stays null, because Stop already cleared it, and the warning tells why.
        try { process.Start(); process.BeginErrorReadLine(); process.BeginOutputReadLine(); _process = process; }
        catch (Exception ex) { process.Dispose(); lock (_sync) metrics.Warning = "Confidence monitor stopped: " + ex.Message; }
    }

    private void ParseLine(string line, ConfidenceMetrics run)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(run, _metrics)) return;
            var now = DateTime.UtcNow;
            var m = VideoRegex.Match(line);
            if (m.Success)
            {
                _metrics.Resolution = m.Groups[1].Value + "x" + m.Groups[2].Value;
                if (double.TryParse(m.Groups[3].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var fps)) _metrics.Fps = fps;
            }
            // Only progress lines set VideoActive, and nothing in ParseLine clears it; the Exited
            // handler does.
            if (FpsRegex.Match(line).Success) { _metrics.VideoActive = true; _metrics.LastVideoActivityUtc = now; }
            var bm = BitrateRegex.Match(line);
            if (bm.Success && double.TryParse(bm.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var kb))
                _metrics.BitrateKbps = (int)Math.Round(kb);

            // Channel 1 is stored as left and channel 2 as right. Each ametadata line carries one
            // key, so the first matching branch is the only one. Any of the four keys marks audio
            // as present.
            if (line.Contains("lavfi.astats.1.RMS_level=", StringComparison.OrdinalIgnoreCase))
            { _metrics.LeftDb = ParseDb(line); _metrics.AudioActive = true; _metrics.LastAudioActivityUtc = now; }
            else if (line.Contains("lavfi.astats.2.RMS_level=", StringComparison.OrdinalIgnoreCase))
            { _metrics.RightDb = ParseDb(line); _metrics.AudioActive = true; _metrics.LastAudioActivityUtc = now; }
            else if (line.Contains("lavfi.astats.1.Peak_level=", StringComparison.OrdinalIgnoreCase))
            { _metrics.LeftPeakDb = ParseDb(line); _metrics.AudioActive = true; _metrics.LastAudioActivityUtc = now; }
            else if (line.Contains("lavfi.astats.2.Peak_level=", StringComparison.OrdinalIgnoreCase))
            { _metrics.RightPeakDb = ParseDb(line); _metrics.AudioActive = true; _metrics.LastAudioActivityUtc = now; }

            // Freeze and silence are flags held between their start and end lines, not per-line
            // readings.
            if (line.Contains("lavfi.freezedetect.freeze_start", StringComparison.OrdinalIgnoreCase)) _metrics.VideoFrozen = true;
            else if (line.Contains("lavfi.freezedetect.freeze_end", StringComparison.OrdinalIgnoreCase)) _metrics.VideoFrozen = false;
            if (line.Contains("silence_start:", StringComparison.OrdinalIgnoreCase)) _metrics.AudioSilenceDetected = true;
            else if (line.Contains("silence_end:", StringComparison.OrdinalIgnoreCase)) _metrics.AudioSilenceDetected = false;

            // Freeze outranks silence, and silence outranks presence. With no video activity yet,
            // the warning is left as it was, for example the connecting message.
            if (_metrics.VideoFrozen) _metrics.Warning = "VIDEO FREEZE detected";
            else if (_metrics.AudioSilenceDetected) _metrics.Warning = "Audio silence detected";
            else if (_metrics.VideoActive && _metrics.AudioActive) _metrics.Warning = "Video and audio present";
            else if (_metrics.VideoActive) _metrics.Warning = "Video present - checking audio";
        }
    }
    /// <summary>
    /// Reads the text after the first '='. A missing '=', "-inf" or unparsable text gives -60, and
    /// values are clamped to -60..0, so "-72.4" becomes -60 and "1.5" becomes 0.
    /// </summary>
    private static double ParseDb(string line)
    {
        var idx = line.IndexOf('=');
        if (idx < 0) return -60;
        var value = line[(idx + 1)..].Trim();
        if (value.Equals("-inf", StringComparison.OrdinalIgnoreCase)) return -60;
        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var db) ? Math.Clamp(db, -60, 0) : -60;
    }
    public void Stop()
    {
        // Clearing the field first makes a second Stop a no-op and makes IsRunning report false at
        // once.
        var p = _process; _process = null;
        if (p is null) return;
        // The process can exit between the HasExited check and Kill, so exceptions from both kill
        // and dispose are ignored.
        try { if (!p.HasExited) p.Kill(true); } catch { }
        try { p.Dispose(); } catch { }
    }
    public void Dispose() => Stop();
}
