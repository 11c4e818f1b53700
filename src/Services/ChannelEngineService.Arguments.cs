/*
 * Turns a channel's encoder, overlay, audio and output settings into FFmpeg command lines.
 * CreateEncoderAttempts lists the hardware encoder variants to try, the most GPU-resident first.
 * Each attempt's flags then steer BuildItemArguments, which joins the input section, a scaling
 * chain, optional information, logo and ticker layers, the audio chain and the output muxer into
 * one filter_complex command. Only NVENC, Quick Sync and AMF encoders appear in the list, so a
 * machine without a matching GPU gets no attempts. FileHasAudioAsync checks a file for an audio
 * stream, first with ffprobe and then with FFmpeg.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    /// <summary>
    /// Frames can stay on the GPU only when the source can be scaled straight to the output size
    /// without padding. That needs square pixels, known dimensions and the same aspect ratio, plus
    /// a yuv420p or nv12 output format and no ticker.
    /// </summary>
    private static bool CanKeepFramesOnGpu(Channel channel, MediaProbeInfo? media)
    {
        // Aspect ratios are compared by cross-multiplying in long to avoid overflow. A 1920x1080
        // source for 1280x720 output gives 1920*720 = 1382400 = 1080*1280, a match. A 1440x1080
        // source gives 1036800, no match.
        var sourceMatchesOutput = media is not null
            && media.HasSquarePixels
            && media.Width > 0
            && media.Height > 0
            && (long)media.Width * channel.Encoder.Height == (long)media.Height * channel.Encoder.Width;

        if (sourceMatchesOutput)
        {
            sourceMatchesOutput = channel.Encoder.PixelFormat is "yuv420p" or "nv12";
        }
        // CUDA and Quick Sync frames cannot be altered by the CPU drawtext filter.
        return sourceMatchesOutput && !HasTickerLayer(channel);
    }

    /// <summary>
    /// True even when the ticker is disabled but text remains. In that case the layer is still
    /// built and reads the empty live text file.
    /// </summary>
    private static bool HasTickerLayer(Channel channel)
    {
        return channel.Overlay.TickerEnabled || !string.IsNullOrWhiteSpace(channel.Overlay.TickerText);
    }

    /// <summary>
    /// Builds the fallback order. For NVIDIA: optional GPU direct, CUDA frames, CUDA decode only,
    /// NVENC with the chosen preset, then NVENC p4. For Intel: optional direct, Quick Sync decode
    /// and encode, then plain Quick Sync. For AMD: D3D11 decode with AMF, then plain AMF. Auto mode
    /// includes every vendor the capabilities report, in that order. For example, Auto with NVENC
    /// and Quick Sync, keepFramesOnGpu set and the logo off gives 5 + 3 = 8 attempts.
    /// </summary>
    private static IReadOnlyList<EncoderAttempt> CreateEncoderAttempts(
        Channel channel,
        string mode,
        FfmpegCapabilities capabilities,
        bool keepFramesOnGpu = false,
        bool audioOnly = false)
    {
        var settings = channel.Encoder;
        var hevc = IsHevc(settings.VideoCodec);
        var nvenc = hevc ? "hevc_nvenc" : "h264_nvenc";
        var qsv = hevc ? "hevc_qsv" : "h264_qsv";
        var amf = hevc ? "hevc_amf" : "h264_amf";
        var attempts = new List<EncoderAttempt>();

        if ((mode is "Auto" or "NVIDIA GPU") && capabilities.NvidiaNvenc)
        {
            // A GPU index of 0 or less adds no -gpu flag; CUDA decoding clamps a negative index to
            // device 0.
            var options = settings.GpuIndex > 0
                ? $"-c:v {nvenc} -gpu {settings.GpuIndex}"
                : "-c:v " + nvenc;
            var cudaDevice = Math.Max(0, settings.GpuIndex);
            var cudaInput = $"-hwaccel cuda -hwaccel_device {cudaDevice} "
                + "-hwaccel_output_format cuda -extra_hw_frames 8";
            var directCudaName = "NVIDIA GPU OPTIMIZED";
            var decodeName = "NVIDIA GPU DECODE";
            var directCuda = new EncoderAttempt(
                "NVDEC/CUDA + NVENC optimized",
                options + $" -preset {NormalizeGpuPreset(settings.Preset)} -tune ll -zerolatency 1 -delay 0 -bf 0",
                directCudaName,
                cudaInput,
                UseCudaFrames: true);
            // The direct variant is tried first only when the source fits the output exactly. It
            // reuses the CUDA attempt with frames kept on the GPU, and its display mode says
            // whether a logo is overlaid on the GPU.
            if (keepFramesOnGpu)
            {
                attempts.Add(directCuda with
                {
                    KeepFramesOnGpu = true,
                    OutputPixelFormat = "cuda",
                    DisplayMode = channel.Overlay.LogoEnabled ? "NVIDIA GPU DIRECT + CUDA LOGO" : "NVIDIA GPU DIRECT"
                });
            }
            attempts.Add(directCuda);
            attempts.Add(new EncoderAttempt(
                "NVDEC decode + compatible filters + NVENC",
                options + $" -preset {NormalizeGpuPreset(settings.Preset)} -tune ll -zerolatency 1 -delay 0 -bf 0",
                decodeName,
                cudaInput,
                UseCudaDecodeOnly: true));
            attempts.Add(new EncoderAttempt(
                "NVENC selected preset",
                options + $" -preset {NormalizeGpuPreset(settings.Preset)}",
                "NVIDIA NVENC"));
            attempts.Add(new EncoderAttempt(
                "NVENC compatible",
                options + " -preset p4",
                "NVIDIA NVENC"));
        }

        if ((mode is "Auto" or "Intel GPU") && capabilities.IntelQsv)
        {
            var qsvDecodeAndEncode = new EncoderAttempt(
                "Quick Sync decode + scale + encode",
                "-c:v " + qsv,
                "INTEL QUICK SYNC OPTIMIZED",
                "-hwaccel qsv -hwaccel_output_format qsv",
                UseQsvFrames: true,
                OutputPixelFormat: "nv12");
            // The Quick Sync direct path is skipped when a logo is enabled, since only the CUDA
            // path has a GPU logo overlay in BuildItemArguments.
            if (keepFramesOnGpu && !channel.Overlay.LogoEnabled)
            {
                attempts.Add(qsvDecodeAndEncode with
                {
                    KeepFramesOnGpu = true,
                    OutputPixelFormat = "qsv",
                    DisplayMode = "INTEL QUICK SYNC DIRECT"
                });
            }
            attempts.Add(qsvDecodeAndEncode);
            attempts.Add(new EncoderAttempt(
                "Quick Sync compatible encode",
                "-c:v " + qsv,
                "INTEL QUICK SYNC",
                OutputPixelFormat: "nv12"));
        }

        if ((mode is "Auto" or "AMD GPU") && capabilities.AmdAmf)
        {
            attempts.Add(new EncoderAttempt(
                "D3D11 hardware decode + AMD AMF",
                "-c:v " + amf,
                "AMD AMF HARDWARE DECODE",
                "-hwaccel d3d11va",
                OutputPixelFormat: "nv12"));
            attempts.Add(new EncoderAttempt(
                "AMD AMF compatible encode",
                "-c:v " + amf,
                "AMD AMF",
                OutputPixelFormat: "nv12"));
        }

        // Audio-only sources keep only attempts without hardware input options, because there is
        // no video to decode on the GPU. The eight-attempt example above shrinks to 3.
        return audioOnly ? attempts.Where(attempt => string.IsNullOrEmpty(attempt.InputOptions)).ToArray() : attempts;
    }

    /// <summary>
    /// Assembles one FFmpeg command line. The input order matters because filter labels refer to
    /// input indexes: video or color source first, then the logo, then generated silence. For
    /// audio-only sources the order is color source, file, logo, silence. Output goes to a test
    /// file, to stdout for a buffered transport, to a tee of preview and network branches, or
    /// straight to a local file or HLS playlist.
    /// </summary>
    private string BuildItemArguments(
        Channel channel,
        PlaylistItem item,
        string encoderOptions,
        bool hasAudio,
        double timelineOffsetSeconds,
        string inputOptions = "",
        bool useCudaFrames = false,
        bool useCudaDecodeOnly = false,
        double startOffsetSeconds = 0,
        double? stopAfterSeconds = null,
        bool loopStillImage = false,
        string informationTextPath = "",
        string timingTextPath = "",
        string? testOutputPath = null,
        string? testTickerPath = null,
        bool useQsvFrames = false,
        bool keepFramesOnGpu = false,
        string? outputPixelFormat = null,
        bool audioOnly = false,
        bool bufferedOutput = false,
        double sourceSeconds = 0)
    {
        var settings = channel.Encoder;
        var logoPath = channel.Overlay.LogoPath ?? string.Empty;
        var hasLogo = channel.Overlay.LogoEnabled && File.Exists(logoPath);
        // A GPU logo overlay needs CUDA frames, a logo file that exists and real video. Quick Sync
        // frames fall back to the CPU overlay path further down.
        var keepLogoOnGpu = keepFramesOnGpu
            && !useQsvFrames
            && hasLogo
            && !audioOnly;
        var inputOption = string.IsNullOrWhiteSpace(inputOptions) ? string.Empty : inputOptions.Trim() + " ";
        var filterOption = string.Empty;
        if (keepLogoOnGpu)
        {
            var initDevice = Math.Max(0, settings.GpuIndex);
            // A named CUDA device is created and also used as the filter device, so hwupload and
            // overlay_cuda work on the same GPU that decodes. The attempt's own input options are
            // replaced.
            filterOption = $"-init_hw_device cuda=studio:{initDevice} -filter_hw_device studio ";
            inputOption = "-hwaccel cuda -hwaccel_device studio -hwaccel_output_format cuda "
                + "-extra_hw_frames 8 ";
        }
        // Offsets of 0.05 s or less are dropped. Larger ones are written with at most three
        // decimals in invariant culture, for example 12.3456 becomes '-ss 12.346', and placed
        // before -i so the input is seeked.
        var startOption = startOffsetSeconds > 0.05
            ? "-ss " + startOffsetSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " "
            : string.Empty;
        // Audio-only input has no video to keep on the GPU, so every hardware frame flag is
        // cleared and the channel's own pixel format is used.
        if (audioOnly)
        {
            (keepFramesOnGpu, useQsvFrames, useCudaDecodeOnly, useCudaFrames) = (false, false, false, false);
            outputPixelFormat = settings.PixelFormat;
        }
        // A buffered transport reads input at 1.45 times real time, while direct outputs read at
        // the native rate with -re.
        var realtimeInput = bufferedOutput ? "-readrate 1.45 " : "-re ";
        // Generated sources (color background, silence) last as long as the rest of the item, so
        // they end with it. An unknown length leaves them endless.
        var generatedLength = sourceSeconds > 0
            ? ":d=" + sourceSeconds.ToString("0.###", CultureInfo.InvariantCulture)
            : string.Empty;
        string arguments;
        if (audioOnly)
        {
            var color = $"color=c=0x101824:s={settings.Width}x{settings.Height}:r={settings.FramesPerSecond}{generatedLength}";
            // Input 0 is a generated color background at the output size and frame rate, and input
            // 1 is the audio file. Both are paced, and any start offset applies to the file.
            arguments = $"{realtimeInput}-f lavfi -i {Quote(color)} {startOption}{realtimeInput}-i {Quote(item.FilePath)}";
        }
        else if (loopStillImage && File.Exists(item.FilePath))
        {
            // A still image repeats at the output frame rate. Start offsets and input options are
            // not applied to it.
            arguments = $"-re -loop 1 -framerate {settings.FramesPerSecond} -i {Quote(item.FilePath)}";
        }
        else if (loopStillImage)
        {
            // With no image file, the waiting screen becomes a plain color background.
            const string input = "-re -f lavfi -i ";
            var color = $"color=c=0x101824:s={settings.Width}x{settings.Height}:r={settings.FramesPerSecond}";
            arguments = input + Quote(color);
        }
        else
        {
            arguments = $"{filterOption}{startOption}{realtimeInput}{inputOption}-i {Quote(item.FilePath)}";
        }
        StringBuilder scaleFilter;
        if (!keepFramesOnGpu)
        {
            if (!useQsvFrames)
            {
                if (!useCudaFrames)
                {
                    if (!useCudaDecodeOnly)
                    {
                        // CPU chain: fit inside the output size keeping the aspect ratio, then pad
                        // to center. For example, 1440x1080 into 1920x1080 stays 1440x1080 with
                        // 240-pixel bars on each side, then the chain forces the frame rate and
                        // yuv420p.
                        scaleFilter = new StringBuilder()
                            .Append("scale=").Append(settings.Width).Append(':').Append(settings.Height)
                            .Append(":force_original_aspect_ratio=decrease,")
                            .Append("pad=").Append(settings.Width).Append(':').Append(settings.Height)
                            .Append(":(ow-iw)/2:(oh-ih)/2,")
                            .Append("fps=").Append(settings.FramesPerSecond)
                            .Append(",format=yuv420p");
                    }
                    else
                    {
                        // Frames decoded by CUDA are downloaded as nv12 first, then run through
                        // the same CPU chain.
                        scaleFilter = new StringBuilder()
                            .Append("hwdownload,format=nv12,")
                            .Append("scale=").Append(settings.Width).Append(':').Append(settings.Height)
                            .Append(":force_original_aspect_ratio=decrease,")
                            .Append("pad=").Append(settings.Width).Append(':').Append(settings.Height)
                            .Append(":(ow-iw)/2:(oh-ih)/2,")
                            .Append("fps=").Append(settings.FramesPerSecond)
                            .Append(",format=yuv420p");
                    }
                }
                else
                {
                    // Scaling runs on CUDA and only the downloaded frames are padded and converted
                    // on the CPU.
                    scaleFilter = new StringBuilder()
                        .Append("scale_cuda=").Append(settings.Width).Append(':').Append(settings.Height)
                        .Append(":force_original_aspect_ratio=decrease,")
                        .Append("hwdownload,format=nv12,")
                        .Append("pad=").Append(settings.Width).Append(':').Append(settings.Height)
                        .Append(":(ow-iw)/2:(oh-ih)/2,")
                        .Append("fps=").Append(settings.FramesPerSecond)
                        .Append(",format=yuv420p");
                }
            }
            else
            {
                // vpp_qsv has no aspect-preserving option, so the fitted size is computed in the
                // expression and rounded down to an even number. For example, 1280x720 into
                // 1920x1080 gives min(1.5, 1.5) = 1.5, so 1920x1080.
                scaleFilter = new StringBuilder()
                    .Append("vpp_qsv=w='trunc(iw*min(").Append(settings.Width).Append('/').Append("iw,").Append(settings.Height).Append('/').Append("ih)/2)*2':")
                    .Append("h='trunc(ih*min(").Append(settings.Width).Append('/').Append("iw,").Append(settings.Height).Append('/').Append("ih)/2)*2':format=nv12,")
                    .Append("hwdownload,format=nv12,pad=").Append(settings.Width).Append(':').Append(settings.Height)
                    .Append(":(ow-iw)/2:(oh-ih)/2,")
                    .Append("fps=").Append(settings.FramesPerSecond)
                    .Append(",format=yuv420p");
            }
        }
        else if (!useQsvFrames)
        {
            // No padding is needed here because CanKeepFramesOnGpu already required a matching
            // aspect ratio. yuv420p is used when a GPU logo follows, nv12 otherwise.
            scaleFilter = new StringBuilder()
                .Append("scale_cuda=").Append(settings.Width).Append(':').Append(settings.Height)
                .Append(":format=").Append(keepLogoOnGpu ? "yuv420p" : "nv12")
                .Append(",fps=").Append(settings.FramesPerSecond);
        }
        else
        {
            scaleFilter = new StringBuilder()
                .Append("vpp_qsv=w=").Append(settings.Width)
                .Append(":h=").Append(settings.Height)
                .Append(":format=nv12,fps=")
                .Append(settings.FramesPerSecond);
        }
        var filter = scaleFilter.ToString();
        var informationFilter = string.Empty;
        // The information layer dims the whole frame to 48 percent black, draws a darker box in
        // the lower right, and writes the information text in the lower left.
        if (!string.IsNullOrWhiteSpace(informationTextPath) && File.Exists(informationTextPath))
        {
            var fontfile = ResolveTickerFontFile("Arial");
            var fontfilePart = string.IsNullOrWhiteSpace(fontfile) ? string.Empty : "fontfile='" + EscapeFilterPath(fontfile) + "':";
            // Font sizes scale with the output width: at 1920 wide the guide text is 1920/34 = 56
            // and the timing text 1920/42 = 45. At 1280 wide they are 37 and 30.
            var guideFontSize = Math.Clamp(settings.Width / 34, 28, 58);
            var timingFontSize = Math.Clamp(settings.Width / 42, 24, 48);
            informationFilter =
                ",drawbox=x=0:y=0:w=iw:h=ih:color=black@0.48:t=fill"
                + ",drawbox=x=iw*0.69:y=ih*0.60:w=iw*0.27:h=ih*0.30:color=black@0.55:t=fill"
                + $",drawtext={fontfilePart}textfile='{EscapeFilterPath(informationTextPath)}':"
                + $"fontcolor=white:fontsize={guideFontSize}:line_spacing=16:x=w*0.055:y=h-text_h-h*0.075";
            if (!string.IsNullOrWhiteSpace(timingTextPath) && File.Exists(timingTextPath))
            {
                // The timing text file is reloaded at half the frame rate with a minimum of 1, for
                // example 12 at 25 fps, and drawn in orange at the right.
                informationFilter +=
                    $",drawtext={fontfilePart}textfile='{EscapeFilterPath(timingTextPath)}':"
                    + $"reload={Math.Max(1, settings.FramesPerSecond / 2)}:"
                    + $"fontcolor=0xFF8B35:fontsize={timingFontSize}:line_spacing=18:"
                    + "x=w-tw-w*0.055:y=h-text_h-h*0.11";
            }
        }
        string video;
        if (keepLogoOnGpu)
        {
            arguments += " -i " + Quote(logoPath);
            var logoPosition = string.Equals(channel.Overlay.LogoPosition, "TopLeft", StringComparison.OrdinalIgnoreCase) ? "24" : "W-w-24";
            // Logo widths of 180 or less become 220, and others are clamped to 160–320. For
            // example, 150 gives 220, 250 stays 250, and 400 gives 320.
            var safeLogoWidth = Math.Clamp(channel.Overlay.LogoWidth <= 180 ? 220 : channel.Overlay.LogoWidth, 160, 320);
            // The logo is scaled with an even height, given its opacity as alpha, uploaded to the
            // GPU and overlaid 24 pixels from the top and from the chosen side.
            video = "[0:v]" + filter + "[base];"
                + "[1:v]scale=" + safeLogoWidth + ":-2,format=rgba,"
                + "colorchannelmixer=aa=" + channel.Overlay.LogoOpacity.ToString(CultureInfo.InvariantCulture)
                + ",format=yuva420p,hwupload[logo];"
                + "[base][logo]overlay_cuda=x=" + logoPosition + ":y=24"
                + ":repeatlast=1[v]";
        }
        else if (hasLogo)
        {
            // The logo image is looped at 1 fps so it lasts as long as the main input. overlay
            // shortest=1 ends the video when the main input ends.
            arguments += " -loop 1 -framerate 1 -i " + Quote(logoPath);
            var logoPosition = string.Equals(channel.Overlay.LogoPosition, "TopLeft", StringComparison.OrdinalIgnoreCase)
                ? "24:24"
                : "W-w-24:24";
            var safeLogoWidth = Math.Clamp(channel.Overlay.LogoWidth <= 180 ? 220 : channel.Overlay.LogoWidth, 160, 320);
            // The logo is input 2 for audio-only sources because the color background and the
            // audio file take inputs 0 and 1.
            video = "[0:v]" + filter + informationFilter + "[base];"
                + "[" + (audioOnly ? "2" : "1") + ":v]scale=" + safeLogoWidth + ":-1,format=rgba,"
                + "colorchannelmixer=aa=" + channel.Overlay.LogoOpacity.ToString(CultureInfo.InvariantCulture)
                + "[logo];"
                + "[base][logo]overlay=" + logoPosition + ":shortest=1[v]";
        }
        else
        {
            video = "[0:v]" + filter + informationFilter + "[v]";
        }
        if (HasTickerLayer(channel))
        {
            var tickerPath = testTickerPath ?? _liveTextPath(channel.Id);
            // The ticker is appended after the existing chain by renaming its final [v] label to
            // [pre] and ending the drawtext with a new [v] label.
            var outputLabelIndex = video.LastIndexOf("[v]", StringComparison.Ordinal);
            if (outputLabelIndex >= 0)
            {
                video = video.Remove(outputLabelIndex, 3) + "[pre]";
            }
            var color = NormalizeFfmpegColor(channel.Overlay.TickerFontColor);
            var fontSize = Math.Clamp(channel.Overlay.TickerFontSize, 20, 64);
            // The band height is the font size plus 36, clamped to 64–104. Size 32 gives 68, so y
            // = h-68+(68-text_h)/2, which centers the text in a 68-pixel band at the bottom.
            var bandHeight = Math.Clamp(fontSize + 36, 64, 104);
            var fontfile = ResolveTickerFontFile(channel.Overlay.TickerFontFamily);
            var fontfilePart = string.IsNullOrWhiteSpace(fontfile) ? string.Empty : "fontfile='" + EscapeFilterPath(fontfile) + "':";
            // x = w-mod(t*speed, w+tw) moves the text right to left by the speed in pixels per
            // second and restarts after it has crossed w+tw pixels. The comma inside mod is
            // escaped for the filtergraph.
            video += ";[pre]drawtext=" + fontfilePart + "textfile='" + EscapeFilterPath(tickerPath) + "':reload=1:"
                + "fontcolor=" + color + ":borderw=2:bordercolor=black@0.55:"
                + "box=1:boxcolor=black@0.62:boxborderw=14:fontsize=" + fontSize + ":"
                + "x=w-mod(t*" + channel.Overlay.TickerSpeed + "\\,w+tw"
                + "):y=h-" + bandHeight + "+("
                + bandHeight + "-text_h)/2[v]";
        }
        // Media without audio receives generated silence so the output always carries an audio track.
        var audioInputIndex = (audioOnly ? 1 : 0) + (hasAudio ? 0 : hasLogo ? 2 : 1);
        // The audio label index follows the input order. A video file's own audio is input 0 and
        // an audio-only file is input 1. Generated silence is added last, after the file, the
        // color background of an audio-only item and the logo.
        if (!hasAudio)
        {
            var layout = settings.AudioChannels == 1 ? "mono" : "stereo";
            arguments += $" -f lavfi -i anullsrc=channel_layout={layout}:sample_rate={settings.AudioSampleRate}{generatedLength}";
        }
        var audioChannelCount = settings.AudioChannels == 1 ? 1 : 2;
        var audioLayout = audioChannelCount == 1 ? "mono" : "stereo";
        // UDP outputs always carry 48 kHz audio, whatever the channel's sample rate setting.
        var publishAudioSampleRate = channel.OutputUrl.StartsWith("udp://", StringComparison.OrdinalIgnoreCase)
            ? 48000
            : settings.AudioSampleRate;
        // Audio is resampled with drift correction and a first timestamp of 0, then converted to
        // float planar at the publish rate and layout.
        var audioFilters = new List<string>
        {
            "aresample=" + publishAudioSampleRate + ":async=1000:min_hard_comp=0.100:first_pts=0",
            "aformat=sample_fmts=fltp:sample_rates=" + publishAudioSampleRate + ":channel_layouts=" + audioLayout
        };
        if (channel.AudioControl.Muted)
        {
            audioFilters.Add("volume=0");
        }
        else if (Math.Abs(channel.AudioControl.GainDb) > 0.01)
        {
            audioFilters.Add("volume=" + channel.AudioControl.GainDb.ToString(CultureInfo.InvariantCulture) + "dB");
        }
        if (channel.AudioControl.NormalizeLoudness)
        {
            audioFilters.Add("loudnorm=I=-16:TP=-1.5:LRA=11");
        }
        // Mono mode on a stereo output sends the average of both channels to each side.
        if (string.Equals(channel.AudioControl.ChannelMode, "Mono", StringComparison.OrdinalIgnoreCase) && audioChannelCount == 2)
        {
            audioFilters.Add("pan=stereo|c0=0.5*c0+0.5*c1|c1=0.5*c0+0.5*c1");
        }
        // Timestamps are rebuilt from the sample count so the audio runs without gaps after the
        // filters.
        audioFilters.Add("asetpts=N/SR/TB");
        video += ";[" + audioInputIndex + ":a:0]" + string.Join(",", audioFilters) + "[a]";
        // A blank output URL still uses the tee, which then carries only the local preview branch.
        var useTeeOutput = !bufferedOutput && testOutputPath is null
            && (string.IsNullOrWhiteSpace(channel.OutputUrl) || IsNetworkOutput(channel.OutputUrl));
        var format = bufferedOutput || testOutputPath is not null
            ? "-f mpegts"
            : useTeeOutput
            ? "-f tee"
            : OutputFormat(channel.OutputUrl);
        var output = bufferedOutput
            ? "pipe:1"
            : testOutputPath ?? (useTeeOutput ? BuildUnifiedTeeTarget(channel) : NormalizeOutputTarget(channel.OutputUrl));
        // The buffered MPEG-TS stream sends PCR every 20 ms and repeats PAT and PMT with key
        // frames. Tee and test outputs set these per branch or not at all.
        var transportOptions = bufferedOutput ? "-pcr_period 20 -mpegts_flags +resend_headers+pat_pmt_at_frames+initial_discontinuity" : (useTeeOutput || testOutputPath is not null
            ? string.Empty
            : TransportOptions(channel.OutputUrl));
        // A GOP of 0 means two seconds of frames with a minimum of 25: 50 at 25 fps, 25 at 10 fps.
        var gopSize = settings.GopSize > 0
            ? settings.GopSize
            : Math.Max(settings.FramesPerSecond * 2, 25);
        var audioCodec = NormalizeAudioCodec(settings.AudioCodec);
        var isHevc = IsHevc(settings.VideoCodec);
        // HEVC accepts only the main profile among these, so H.264-style baseline, main and high
        // map to main. Other values pass through unchanged.
        var profile = isHevc && settings.VideoProfile is "baseline" or "main" or "high"
            ? "main"
            : settings.VideoProfile;
        var aacProfile = string.Equals(audioCodec, "aac", StringComparison.Ordinal)
            ? "-profile:a aac_low "
            : string.Empty;
        var durationLimit = stopAfterSeconds is > 0
            ? "-t " + stopAfterSeconds.Value.ToString("0.###", CultureInfo.InvariantCulture) + " "
            : string.Empty;
        // The streams get PIDs 256 and 257 in a single program. -shortest stays for audio-only
        // encodes; the color background and generated silence end with the item's probed length.
        arguments = string.Concat(
            "-hide_banner -loglevel info -stats_period 0.25 ",
            stopAfterSeconds is > 0 ? "-filter_complex_threads 2 " : string.Empty,
            arguments, " ",
            "-filter_complex ", Quote(video), " -map [v] -map [a] ",
            "-pix_fmt ", outputPixelFormat ?? settings.PixelFormat, " ",
            "-profile:v ", profile, " ", settings.ExtraVideoParameters, " ", encoderOptions, " ",
            $"-b:v {settings.VideoBitrateKbps}k -maxrate {settings.VideoBitrateKbps}k ",
            $"-bufsize {settings.VideoBitrateKbps * 2}k -g {gopSize} ",
            "-c:a ", audioCodec, " ", aacProfile,
            $"-b:a {settings.AudioBitrateKbps}k ",
            $"-ar {publishAudioSampleRate} -ac {audioChannelCount} ",
            "-metadata:s:a:0 language=und -streamid 0:256 -streamid 1:257 ",
            "-program title=TVChannelStudio:program_num=1:st=0:st=1 ",
            "-fflags +genpts+discardcorrupt -avoid_negative_ts make_zero ",
            "-start_at_zero ", durationLimit,
            audioOnly ? "-shortest " : string.Empty,
            "-muxdelay 0 -muxpreload 0 -flush_packets 1 ", transportOptions, " ", format, " ", Quote(output));
        return arguments;
    }

    /// <summary>
    /// Returns true when the file has an audio stream. Any failure counts as no audio.
    /// </summary>
    private static async Task<bool> FileHasAudioAsync(string filePath, AppSettings settings)
    {
        var ffprobe = settings.FfprobePath;
        if (string.IsNullOrWhiteSpace(ffprobe) || !File.Exists(ffprobe))
        {
            // A missing ffprobe path falls back to ffprobe.exe in the FFmpeg folder.
            var bundledFfprobe = Path.Combine(Path.GetDirectoryName(settings.FfmpegPath) ?? string.Empty, "ffprobe.exe");
            if (File.Exists(bundledFfprobe))
            {
                ffprobe = bundledFfprobe;
            }
        }

        if (!string.IsNullOrWhiteSpace(ffprobe) && File.Exists(ffprobe))
        {
            try
            {
                using var probe = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = ffprobe,
                        Arguments = "-v error -select_streams a:0 -show_entries stream=codec_type -of csv=p=0 " + Quote(filePath),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                probe.Start();
                using var probeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                // A probe still running at the timeout is killed, so it does not outlive the check.
                using var killOnTimeout = probeTimeout.Token.Register(() => { try { probe.Kill(true); } catch { } });
                var outputTask = probe.StandardOutput.ReadToEndAsync(probeTimeout.Token);
                await probe.WaitForExitAsync(probeTimeout.Token);
                var output = await outputTask;
                // ffprobe prints the codec type of the first audio stream, so output containing
                // 'audio' means one exists. A non-zero exit, a timeout or any exception falls
                // through to the FFmpeg check.
                if (probe.ExitCode == 0)
                {
                    return output.Contains("audio", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
            }
        }

        if (string.IsNullOrWhiteSpace(settings.FfmpegPath) || !File.Exists(settings.FfmpegPath))
        {
            return false;
        }

        try
        {
            // FFmpeg tries to decode one audio frame to the null muxer. Its stderr lists input
            // streams as 'Audio:' lines and says 'matches no streams' when there is no audio.
            using var probe = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = settings.FfmpegPath,
                    Arguments = "-hide_banner -i " + Quote(filePath) + " -map 0:a:0 -frames:a 1 -f null NUL",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            probe.Start();
            using var probeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            using var killOnTimeout = probeTimeout.Token.Register(() => { try { probe.Kill(true); } catch { } });
            var outputTask = probe.StandardError.ReadToEndAsync(probeTimeout.Token);
            await probe.WaitForExitAsync(probeTimeout.Token);
            var output = await outputTask;
            return output.Contains("Audio:", StringComparison.OrdinalIgnoreCase)
                && !output.Contains("matches no streams", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
