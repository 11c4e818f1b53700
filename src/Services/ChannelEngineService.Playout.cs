/*
 * Starts the encoder for one playlist item by going through the ordered hardware encoder attempts.
 * For each attempt it builds FFmpeg arguments and keeps the first process that reaches a video
 * frame. When a buffered transport is given, each attempt writes into its own transport segment;
 * the winner's segment is returned and a failed attempt's segment is discarded. It also stamps the
 * start of a new playlist cycle. The playlist loop plays a scheduled item first when one is
 * given, then the playlist in Order from the saved checkpoint, cycling while LoopPlaylist is on.
 * A channel without a network output URL is played through a BufferedTransport to its loopback
 * ports, so the next item is encoded while the current one is still going out; a network output
 * gets each item straight from FFmpeg's tee.
 */
using System.IO;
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
                bufferedOutput: transport is not null,
                sourceSeconds: (media?.Duration - offset)?.TotalSeconds ?? 0);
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

    /// <summary>
    /// Loops until cancellation or, with LoopPlaylist off, the end of the playlist. Cancellation
    /// ends quietly; any other error faults the first-item signal so StartAsync rethrows it, and is
    /// logged. Cleanup is shared with the movie automation loop.
    /// </summary>
    private async Task RunPlayoutLoopAsync(
        Channel channel,
        AppSettings settings,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool> firstItemStarted,
        PlaylistItem? scheduledItem,
        bool quickStart)
    {
        Exception? terminalError = null;
        BufferedTransport? transport = null;
        try
        {
            if (string.IsNullOrWhiteSpace(channel.OutputUrl))
            {
                transport = new BufferedTransport(channel.Encoder.VideoBitrateKbps, channel.Encoder.AudioBitrateKbps,
                    GetPreviewPort(channel.Id), channel.ConfidenceMonitorEnabled ? GetHealthMonitorPort(channel.Id) : null,
                    cancellationToken, quickStart);
                _bufferedOutputs[channel.Id] = transport;
            }

            await _logs.WriteAsync(channel.Name, $"PLAYOUT STARTED: {channel.Playlist.Count} item(s), loop={channel.LoopPlaylist}.");
            if (scheduledItem is not null)
            {
                await PlayItemAsync(channel, scheduledItem, settings, TimeSpan.Zero, transport, cancellationToken, firstItemStarted);
                ScheduledItemFinished?.Invoke(channel, scheduledItem);
            }

            // The checkpoint resumes the item that was on air, at its saved position.
            var checkpoint = ReadCheckpoint(channel.Id);
            var items = channel.Playlist.OrderBy(item => item.Order).ToList();
            var index = checkpoint is null ? -1 : items.FindIndex(item => item.Id == checkpoint.ItemId && item.FilePath == checkpoint.FilePath);
            var offset = index >= 0 ? checkpoint!.Position : TimeSpan.Zero;
            index = Math.Max(0, index);
            while (!cancellationToken.IsCancellationRequested)
            {
                if (index == 0)
                {
                    await AnnouncePlaylistCycleAsync(channel);
                }

                if (!items.Any(item => File.Exists(item.FilePath)))
                {
                    if (!HasEmergencyFallback(channel))
                    {
                        throw new FileNotFoundException("None of the playlist files currently exist.");
                    }
                    await PlayItemAsync(channel, CreateEmergencyFallbackItem(channel), settings, TimeSpan.Zero, transport, cancellationToken, firstItemStarted);
                }

                for (; index < items.Count; index++, offset = TimeSpan.Zero)
                {
                    var item = items[index];
                    if (!File.Exists(item.FilePath))
                    {
                        await _logs.WriteAsync(channel.Name, $"SKIPPED MISSING FILE: {item.FilePath}");
                        continue;
                    }
                    await PlayItemAsync(channel, item, settings, offset, transport, cancellationToken, firstItemStarted);
                }

                if (!channel.LoopPlaylist)
                {
                    break;
                }
                index = 0;
                items = channel.Playlist.OrderBy(item => item.Order).ToList();
            }

            if (transport is not null)
            {
                transport.Complete();
                await transport.Completion;
            }
            await _logs.WriteAsync(channel.Name, "PLAYLIST FINISHED.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            terminalError = ex;
            firstItemStarted.TrySetException(ex);
            await _logs.WriteAsync(channel.Name, $"PLAYOUT ERROR: {ex}");
        }
        finally
        {
            await EndLoopAsync(channel, terminalError, () =>
            {
                ResetPlaylistStates(channel);
                channel.CurrentVideo = terminalError is null ? "Playlist finished" : "Playout error";
            });
        }
    }

    /// <summary>
    /// Plays one item from the offset, falling back to the emergency file when no encoder attempt
    /// starts. With a transport the item's segment is queued and this returns once FFmpeg has
    /// encoded the whole item, while its tail may still be going out.
    /// </summary>
    private async Task PlayItemAsync(
        Channel channel,
        PlaylistItem item,
        AppSettings settings,
        TimeSpan offset,
        BufferedTransport? transport,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool> firstItemStarted)
    {
        var media = await _mediaProbe.GetMediaInfoAsync(settings.FfprobePath, item.FilePath, cancellationToken);
        var hasAudio = media.HasAudio || await FileHasAudioAsync(item.FilePath, settings);
        var result = await StartItemWithFallbackAsync(channel, item, settings, hasAudio, cancellationToken, media, transport, offset);
        if (result.Process is null)
        {
            if (HasEmergencyFallback(channel) && item.FilePath != channel.EmergencyFallbackPath)
            {
                await _logs.WriteAsync(channel.Name, $"EMERGENCY FALLBACK: {item.FileName} could not start.");
                await PlayItemAsync(channel, CreateEmergencyFallbackItem(channel), settings, TimeSpan.Zero, transport, cancellationToken, firstItemStarted);
                return;
            }
            throw new InvalidOperationException($"Unable to start '{item.FileName}'." + Environment.NewLine + Environment.NewLine + LastUsefulLine(result.ErrorText));
        }

        var process = result.Process;
        _processes[channel.Id] = process;
        async Task OnAirAsync()
        {
            _onAirItems[channel.Id] = item.Id;
            _onAirSequence.AddOrUpdate(channel.Id, 1, (_, sequence) => sequence + 1);
            await RunOnUiAsync(() =>
            {
                ResetPlaylistStates(channel);
                item.ProgressText = "ON AIR";
                channel.CurrentVideo = item.FileName;
                channel.Status = "Running (" + result.DisplayMode + ")";
            });
            firstItemStarted.TrySetResult(true);
            CurrentItemChanged?.Invoke(channel);
        }
        async Task ProgressAsync(TimeSpan elapsed)
        {
            SaveCheckpoint(channel.Id, new PlayoutCheckpoint(item.Id, item.FilePath, offset + elapsed));
            await RunOnUiAsync(() => channel.RemainingTime = FormatDuration(item.Duration - offset - elapsed));
        }

        if (result.Segment is { } segment)
        {
            segment.OnAir = OnAirAsync;
            segment.Progress = ProgressAsync;
            segment.Played = () => RunOnUiAsync(() => item.ProgressText = "Played");
            await transport!.EnqueueAsync(segment);
            await WaitForItemAsync(channel, item, process, cancellationToken, null);
            await segment.Capture;
        }
        else
        {
            await OnAirAsync();
            await WaitForItemAsync(channel, item, process, cancellationToken, ProgressAsync);
            await RunOnUiAsync(() => item.ProgressText = "Played");
        }

        _processes.TryRemove(channel.Id, out _);
        process.Dispose();
    }
}
