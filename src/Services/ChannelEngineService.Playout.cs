/*
 * Starts the encoder for one playlist item by going through the ordered hardware encoder attempts.
 * For each attempt it builds FFmpeg arguments and keeps the first process that reaches a video
 * frame. When a buffered transport is given, each attempt writes into its own transport segment;
 * the winner's segment is returned and a failed attempt's segment is discarded. It also stamps the
 * start of a new playlist cycle.
 */
using System.Text;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    /// <summary>
    /// Takes a single timestamp and uses it for both the channel property and the
    /// PlaylistCycleStarted event. The property is set on the UI thread first, so listeners see the
    /// same value the UI shows.
    /// </summary>
    private async Task AnnouncePlaylistCycleAsync(Channel channel)
    {
        var cycleStartedAt = DateTime.Now;
        await RunOnUiAsync(() => channel.PlaylistStartDateTime = cycleStartedAt);
        PlaylistCycleStarted?.Invoke(channel, cycleStartedAt);
    }

    private async Task<ItemStartResult> StartItemWithFallbackAsync(
        Channel channel,
        PlaylistItem item,
        AppSettings settings,
        bool hasAudio,
        CancellationToken cancellationToken,
        MediaProbeInfo? media = null,
        BufferedTransport? transport = null,
        TimeSpan offset = default)
    {
        var attemptedMode = NormalizeMode(channel.Encoder.EncoderMode);
        var errors = new StringBuilder();
        var capabilities = await GetEncoderCapabilitiesAsync(channel, settings.FfmpegPath, cancellationToken);
        // Audio-only is decided from probe data alone, so with media null the item counts as
        // video. When audio-only, CreateEncoderAttempts keeps just the attempts that have no
        // hardware input options.
        var audioOnly = media is not null && !media.HasVideo && media.HasAudio;
        var attempts = CreateEncoderAttempts(channel, attemptedMode, capabilities,
            keepFramesOnGpu: CanKeepFramesOnGpu(channel, media), audioOnly: audioOnly);
        if (attempts.Count == 0)
        {
            return new ItemStartResult(null, attemptedMode,
                GpuUnavailableMessage(attemptedMode, capabilities));
        }

        foreach (var attempt in attempts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var args = BuildItemArguments(
                channel,
                item,
                attempt.Options,
                hasAudio,
                _timelineOffsets.GetValueOrDefault(channel.Id),
                attempt.InputOptions,
                attempt.UseCudaFrames,
                attempt.UseCudaDecodeOnly,
                offset.TotalSeconds,
                useQsvFrames: attempt.UseQsvFrames,
                keepFramesOnGpu: attempt.KeepFramesOnGpu,
                outputPixelFormat: attempt.OutputPixelFormat,
                audioOnly: audioOnly,
                bufferedOutput: transport is not null);
            await _logs.WriteAsync(channel.Name,
                $"ENCODER TRY: {item.FileName} | {attempt.DisplayMode} | {attempt.Name}");

            // Each attempt gets a fresh segment. It is discarded when the attempt fails or throws,
            // including on cancellation, before the loop moves on or the exception is rethrown.
            var segment = transport?.CreateSegment();
            StartAttemptResult start;
            try
            {
                start = await TryStartProcessAsync(channel, settings, args, attempt.Name, cancellationToken, segment);
            }
            catch
            {
                if (segment is not null)
                {
                    await segment.DiscardAsync();
                }
                throw;
            }

            if (start.Process is not null)
            {
                await _logs.WriteAsync(channel.Name,
                    $"ENCODER ACTIVE: {item.FileName} | mode={attempt.DisplayMode} | attempt={attempt.Name}");
                return new ItemStartResult(start.Process, attempt.DisplayMode, start.ErrorText, segment);
            }
            if (segment is not null)
            {
                await segment.DiscardAsync();
            }

            // Only the last line mentioning error, failed or invalid goes to the log. The full
            // stderr text is kept for the combined error report returned when every attempt fails.
            var failure = LastUsefulLine(start.ErrorText);
            await _logs.WriteAsync(channel.Name,
                $"ENCODER FALLBACK: {item.FileName} | failed={attempt.DisplayMode} | reason={failure}");
            errors.AppendLine($"--- {attempt.DisplayMode}: {attempt.Name} ---");
            errors.AppendLine(start.ErrorText);
        }
        return new ItemStartResult(null, attemptedMode, errors.ToString());
    }
}
