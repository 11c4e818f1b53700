/*
 * Small pure helpers for the argument builder: normalizing user settings to known values, choosing
 * output formats and tee branches, escaping paths for filtergraphs, and reading process results.
 * Unknown inputs map to a default rather than failing, for example the Auto encoder mode, preset
 * p4, aac audio, white text and the Arial font.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    private static string NormalizeMode(string? mode)
    {
        return mode switch
        {
            "NVIDIA GPU" => "NVIDIA GPU",
            "Intel GPU" => "Intel GPU",
            "AMD GPU" => "AMD GPU",
            _ => "Auto"
        };
    }

    /// <summary>
    /// Matches '265' or 'hevc' anywhere in the name, ignoring case, so 'libx265' and 'H.265' both
    /// count.
    /// </summary>
    private static bool IsHevc(string codec)
    {
        return codec.Contains("265", StringComparison.OrdinalIgnoreCase)
            || codec.Contains("hevc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive: 'P7' gives 'p7', and anything outside p1–p7 gives 'p4'.
    /// </summary>
    private static string NormalizeGpuPreset(string preset)
    {
        return preset.ToLowerInvariant() switch
        {
            "p1" => "p1",
            "p2" => "p2",
            "p3" => "p3",
            "p4" => "p4",
            "p5" => "p5",
            "p6" => "p6",
            "p7" => "p7",
            _ => "p4"
        };
    }

    /// <summary>
    /// A null or unknown codec becomes aac.
    /// </summary>
    private static string NormalizeAudioCodec(string? codec)
    {
        return codec?.ToLowerInvariant() switch
        {
            "mp2" => "mp2",
            "ac3" => "ac3",
            _ => "aac"
        };
    }

    /// <summary>
    /// .m3u8 targets become a rolling HLS playlist with four-second segments, eight listed at a
    /// time and older ones deleted. Any other target is written as MPEG-TS.
    /// </summary>
    private static string OutputFormat(string output)
    {
        if (!output.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            return "-f mpegts";
        }

        const int hlsTimeSeconds = 4;
        const int hlsListSize = 8;
        var flags = "delete_segments+independent_segments";
        return $"-f hls -hls_time {hlsTimeSeconds} -hls_list_size {hlsListSize} -hls_flags {flags}";
    }

    private static int GetPreviewPort(Guid channelId) =>
        LoopbackChannelPorts.Preview(channelId);

    private static int GetHealthMonitorPort(Guid channelId) =>
        LoopbackChannelPorts.Health(channelId);

    private static bool IsNetworkOutput(string output) =>
        !string.IsNullOrWhiteSpace(output)
        && (output.StartsWith("udp://", StringComparison.OrdinalIgnoreCase)
            || output.StartsWith("srt://", StringComparison.OrdinalIgnoreCase)
            || output.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase)
            || output.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// RTMP and RTMPS branches use FLV; every other network output uses MPEG-TS.
    /// </summary>
    private static string NetworkBranchFormat(string output) =>
        output.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase)
        || output.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase)
            ? "flv"
            : "mpegts";

    /// <summary>
    /// Builds the tee target with '|' between branches. The local preview branch uses onfail=abort,
    /// so its failure stops the whole output, while the network and health branches use
    /// onfail=ignore. An SRT output with the confidence monitor on gives three branches. Each
    /// packet of 1316 bytes holds seven 188-byte TS packets.
    /// </summary>
    private static string BuildUnifiedTeeTarget(Channel channel)
    {
        var localMonitor = $"udp://127.0.0.1:{GetPreviewPort(channel.Id)}"
            + "?pkt_size=1316&buffer_size=1048576&fifo_size=1000000&overrun_nonfatal=1&reuse=1";
        var branches = new List<string>
        {
            "[f=mpegts:onfail=abort:use_fifo=1:fifo_options=queue_size=120:mpegts_flags=+resend_headers+pat_pmt_at_frames+initial_discontinuity]" + localMonitor
        };
        if (IsNetworkOutput(channel.OutputUrl))
        {
            var outputTarget = NormalizeOutputTarget(channel.OutputUrl);
            var branchFormat = NetworkBranchFormat(channel.OutputUrl);
            branches.Add("[f=" + branchFormat + ":onfail=ignore:use_fifo=1:fifo_options=queue_size=120]" + outputTarget);
        }

        if (channel.ConfidenceMonitorEnabled)
        {
            var health = $"udp://127.0.0.1:{GetHealthMonitorPort(channel.Id)}"
                + "?pkt_size=1316&buffer_size=524288&fifo_size=500000&overrun_nonfatal=1";
            branches.Add("[f=mpegts:onfail=ignore:use_fifo=1:fifo_options=queue_size=30]" + health);
        }

        return string.Join("|", branches);
    }

    /// <summary>
    /// A URL without '?' gets '?pkt_size=…' appended, and one that already has a query gets
    /// '&amp;pkt_size=…'.
    /// </summary>
    private static string NormalizeOutputTarget(string output)
    {
        // UDP outputs get socket and FIFO buffering so short encoder bursts do not drop packets.
        if (!output.StartsWith("udp://", StringComparison.OrdinalIgnoreCase))
        {
            return output;
        }

        var separator = output.Contains('?') ? '&' : '?';
        return output + separator +
            "pkt_size=1316&buffer_size=1048576&fifo_size=1000000&overrun_nonfatal=1&reuse=1&connect=1";
    }

    /// <summary>
    /// Non-UDP outputs get no extra options. UDP repeats PAT every 0.1 s and SDT every 0.5 s, puts
    /// the PMT at PID 4096 and starts streams at PID 256.
    /// </summary>
    private static string TransportOptions(string output)
    {
        if (!output.StartsWith("udp://", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return "-mpegts_flags +resend_headers+pat_pmt_at_frames+initial_discontinuity "
            + "-mpegts_service_type digital_tv -mpegts_pmt_start_pid 4096"
            + " -mpegts_start_pid 256"
            + " -pat_period 0.1 -sdt_period 0.5";
    }

    /// <summary>
    /// Maps a font family to its Windows font file, defaulting to arial.ttf. Returns an empty
    /// string when the fonts folder or file is missing, so callers leave out fontfile.
    /// </summary>
    private static string ResolveTickerFontFile(string? value)
    {
        var fileName = value?.Trim().ToLowerInvariant() switch
        {
            "segoe ui" => "segoeui.ttf",
            "verdana" => "verdana.ttf",
            "georgia" => "georgia.ttf",
            "times new roman" => "times.ttf",
            "consolas" => "consola.ttf",
            "trebuchet ms" => "trebuc.ttf",
            _ => "arial.ttf"
        };
        var fontsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (string.IsNullOrWhiteSpace(fontsDirectory))
        {
            return string.Empty;
        }
        var fullPath = Path.Combine(fontsDirectory, fileName);
        if (!File.Exists(fullPath))
        {
            return string.Empty;
        }
        // FFmpeg filter parsing treats ':' and '\' as control syntax on Windows.
        return fullPath.Replace("\\", "/").Replace(":", "\\:");
    }

    private static string NormalizeFfmpegColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "white";
        }

        var color = value.Trim().ToLowerInvariant();
        return color switch
        {
            "white" => "white",
            "yellow" => "yellow",
            "cyan" => "cyan",
            "lime" => "lime",
            "orange" => "orange",
            "magenta" => "magenta",
            "red" => "red",
            _ => "white"
        };
    }

    /// <summary>
    /// Backslashes become slashes, and colons and quotes are escaped: C:\x\it's.txt becomes
    /// C\:/x/it\'s.txt.
    /// </summary>
    private static string EscapeFilterPath(string value)
    {
        return value
            .Replace("\\", "/")
            .Replace(":", "\\:")
            .Replace("'", "\\'");
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for ':', quote and '%' are not
    /// doubled again.
    /// </summary>
    private static string EscapeDrawText(string value)
    {
        return value
            .Replace("\\", "\\\\")
            .Replace(":", "\\:")
            .Replace("'", "\\'")
            .Replace("%", "\\%");
    }

    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        return duration <= TimeSpan.Zero
            ? "00:00:00"
            : duration.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Locks the same builder that the stderr handler appends to, so a read never sees a
    /// half-written line.
    /// </summary>
    private static string ReadBuffer(StringBuilder buffer)
    {
        lock (buffer)
        {
            return buffer.ToString();
        }
    }

    private static int SafeExitCode(Process process)
    {
        try
        {
            return process.ExitCode;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Returns the last line containing error, failed or invalid, or 'Unknown FFmpeg error.' when
    /// none does.
    /// </summary>
    private static string LastUsefulLine(string text)
    {
        return text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault(line =>
                line.Contains("error", StringComparison.OrdinalIgnoreCase)
                || line.Contains("failed", StringComparison.OrdinalIgnoreCase)
                || line.Contains("invalid", StringComparison.OrdinalIgnoreCase))
            ?? "Unknown FFmpeg error.";
    }
}
