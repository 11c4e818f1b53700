/*
 * Public control surface of the channel engine: it validates a channel, starts a movie-automation
 * or playlist loop as a background task, and stops, skips or restarts it. Per-channel state lives
 * in concurrent dictionaries keyed by channel id and is shared with the loop, argument and process
 * code in the other parts of this class. StartAsync returns once the loop signals that the first
 * item is on air, or it rethrows why the loop ended first. TestAsync encodes a short local sample
 * with the same argument builder to check an encoder setup.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    private readonly LoggingService _logs;
    private readonly Func<Guid, string> _liveTextPath;
    /// <summary>
    /// The movie automation loop raises this from its cleanup when it ends with an error that did
    /// not follow a manual stop.
    /// </summary>
    public event Action<Channel, Exception>? ChannelExited;
    public event Action<Channel>? CurrentItemChanged;
    public event Action<Channel, PlaylistItem>? ScheduledItemFinished;
    public event Action<Channel, DateTime>? PlaylistCycleStarted;
    public ChannelEngineService(LoggingService logs)
        : this(logs, GetLiveTextFilePath)
    {
    }

    /// <summary>
    /// Checkpoint files are placed in the directory of the path this function returns. The public
    /// constructor uses GetLiveTextFilePath.
    /// </summary>
    internal ChannelEngineService(LoggingService logs, Func<Guid, string> liveTextPath)
    {
        _logs = logs;
        _liveTextPath = liveTextPath;
    }

    /// <summary>
    /// Encoder process registered for each channel. StopCurrentProcessAsync removes and stops it,
    /// and SkipCurrentItemAsync writes to it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Process> _processes = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _cancellations = new();
    private readonly ConcurrentDictionary<Guid, Task> _playoutTasks = new();
    /// <summary>
    /// UTC time of the last FFmpeg progress line per channel, read by the 30-second watchdogs. A
    /// missing entry disables the watchdog check.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTime> _lastEncoderActivity = new();
    private readonly ConcurrentDictionary<Guid, BufferedTransport> _bufferedOutputs = new();
    private readonly ConcurrentDictionary<Guid, Guid> _onAirItems = new();
    private readonly ConcurrentDictionary<Guid, long> _onAirSequence = new();
    /// <summary>
    /// Seconds of automation segments played since the start. StartAsync resets it to 0 and
    /// StopAsync removes it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, double> _timelineOffsets = new();
    /// <summary>
    /// Channels stopped by the user. The set is guarded by _stopLock because HashSet is not
    /// thread-safe, and loop cleanup checks it to decide whether to update the status itself.
    /// </summary>
    private readonly HashSet<Guid> _manualStops = new();
    private readonly object _stopLock = new();
    private readonly FfmpegService _ffmpeg = new();
    private readonly FfprobeService _mediaProbe = new();

    public bool IsRunning(Guid id) =>
        _playoutTasks.TryGetValue(id, out var task) && !task.IsCompleted;

    public Guid? GetOnAirItemId(Guid channelId) =>
        _onAirItems.TryGetValue(channelId, out var id) ? id : null;

    public long GetOnAirSequence(Guid channelId) =>
        _onAirSequence.GetValueOrDefault(channelId);
    /// <summary>
    /// Runs each encoder attempt as a two-second encode into a temporary MPEG-TS file. It returns a
    /// summary for the first sample that probes with video, audio and a positive duration, and
    /// otherwise throws with the last failure. It uses fresh settings, whose FFmpeg paths are
    /// filled in by Validate.
    /// </summary>
    public async Task<string> TestAsync(Channel channel, string? selectedPath)
    {
        var settings = new AppSettings();
        Validate(channel, settings);
        channel.ApplyActiveProfile();
        // Playlist mode prefers the given path, then the lowest-ordered playlist file that exists,
        // then the emergency fallback path. Movie automation always tests the movie file.
        var source = !channel.MovieAutomation.Enabled
            ? selectedPath ?? channel.Playlist
                .OrderBy(item => item.Order)
                .FirstOrDefault(item => File.Exists(item.FilePath))?.FilePath ?? channel.EmergencyFallbackPath
            : channel.MovieAutomation.MovieFilePath;
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The selected test video was not found.", source);
        }

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var input = await _mediaProbe.GetMediaInfoAsync(settings.FfprobePath, source, timeout.Token);
        if (!input.HasVideo && !input.HasAudio)
        {
            throw new InvalidOperationException(input.Error ?? "The selected file has no usable video or audio stream.");
        }
        var mode = NormalizeMode(channel.Encoder.EncoderMode);
        var capabilities = await GetEncoderCapabilitiesAsync(channel, settings.FfmpegPath, timeout.Token);
        var attempts = CreateEncoderAttempts(channel, mode, capabilities,
            keepFramesOnGpu: CanKeepFramesOnGpu(channel, input), audioOnly: !input.HasVideo);
        if (attempts.Count == 0)
        {
            throw new InvalidOperationException(GpuUnavailableMessage(mode, capabilities));
        }
        // The test ticker text goes to its own temp file, so the live text file of a running
        // channel is not written.
        var directory = Directory.CreateTempSubdirectory("tvcs-channel-test-");
        var ticker = Path.Combine(directory.FullName, "ticker.txt");
        var sample = Path.Combine(directory.FullName, "sample.ts");
        try
        {
            await File.WriteAllTextAsync(ticker,
                    channel.Overlay.TickerEnabled ? channel.Overlay.TickerText ?? string.Empty : string.Empty,
                    timeout.Token);
            var item = new PlaylistItem { FilePath = source };
            var failure = string.Empty;
            foreach (var attempt in attempts)
            {
                File.Delete(sample);
                var arguments = BuildItemArguments(
                    channel,
                    item,
                    attempt.Options,
                    input.HasAudio,
                    0,
                    attempt.InputOptions,
                    attempt.UseCudaFrames,
                    attempt.UseCudaDecodeOnly,
                    0,
                    2,
                    testOutputPath: sample,
                    testTickerPath: ticker,
                    useQsvFrames: attempt.UseQsvFrames,
                    keepFramesOnGpu: attempt.KeepFramesOnGpu,
                    outputPixelFormat: attempt.OutputPixelFormat,
                    audioOnly: !input.HasVideo);
                using var process = _ffmpeg.Start(settings.FfmpegPath, arguments);
                var error = process.StandardError.ReadToEndAsync(timeout.Token);
                var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
                try
                {
                    await Task.WhenAll(error, output, process.WaitForExitAsync(timeout.Token));
                }
                catch (OperationCanceledException)
                {
                    // On timeout the encoder and its child processes are killed and awaited before
                    // the cancellation reaches the finally block that deletes the temp directory.
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    await process.WaitForExitAsync(CancellationToken.None);
                    throw;
                }
                failure = LastUsefulLine(await error);
                if (process.ExitCode != 0)
                {
                    continue;
                }
                var sampleInfo = await _mediaProbe.GetMediaInfoAsync(settings.FfprobePath, sample, timeout.Token);
                // The audio requirement holds even for silent sources, because BuildItemArguments
                // adds generated silence. Audio-only sources pass the video check because they get
                // a color background.
                if (sampleInfo.HasVideo && sampleInfo.HasAudio && sampleInfo.Duration > TimeSpan.Zero)
                {
                    return $"{Path.GetFileName(source)}\n{attempt.DisplayMode} · {sampleInfo.Width} × {sampleInfo.Height} · {sampleInfo.VideoCodec} / {sampleInfo.AudioCodec}\nLocal MPEG-TS sample verified.";
                }
                failure = sampleInfo.Error ?? "The encoded sample did not contain usable video and audio.";
            }
            throw new InvalidOperationException(failure);
        }
        finally
        {
            try { directory.Delete(recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public string GetLocalPreviewUrl(Guid channelId) =>
        $"udp://@127.0.0.1:{GetPreviewPort(channelId)}?fifo_size=1000000&overrun_nonfatal=1&reuse=1";

    /// <summary>
    /// Returns null when the channel has no buffered transport or when opening the transport
    /// preview throws a SocketException.
    /// </summary>
    internal string? OpenBufferedPreview(Guid channelId)
    {
        try { return _bufferedOutputs.TryGetValue(channelId, out var transport) ? transport.OpenPreview() : null; }
        catch (SocketException) { return null; }
    }

    public string GetHealthMonitorUrl(Guid channelId) =>
        $"udp://@127.0.0.1:{GetHealthMonitorPort(channelId)}?fifo_size=1000000&overrun_nonfatal=1&reuse=1";

    public static string GetLiveTextFilePath(Guid channelId)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TVChannelStudio",
            "runtime");
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, $"live-text-{channelId:N}.txt");
    }

    public static void UpdateLiveTextFile(Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        WriteLiveText(channel, GetLiveTextFilePath(channel.Id));
    }

    /// <summary>
    /// Writes the ticker text to the given path, or an empty string when the ticker is disabled.
    /// Drawtext reads this file with reload=1, so new text appears without restarting FFmpeg.
    /// </summary>
    private static void WriteLiveText(Channel channel, string path)
    {
        channel.NormalizeLegacyData();
        var text = channel.Overlay.TickerEnabled
            ? channel.Overlay.TickerText ?? string.Empty
            : string.Empty;
        FfmpegTextFile.Write(path, text);
    }

    /// <summary>
    /// quickStart and scheduledItem are passed only to the playlist loop; the movie automation loop
    /// does not receive them.
    /// </summary>
    public async Task StartAsync(
        Channel channel,
        AppSettings settings,
        PlaylistItem? scheduledItem = null,
        bool quickStart = false)
    {
        if (IsRunning(channel.Id))
        {
            return;
        }

        channel.EnsureMovieAutomation();
        Validate(channel, settings, scheduledItem);
        channel.ApplyActiveProfile();
        PrepareOutput(channel.OutputUrl);
        WriteLiveText(channel, _liveTextPath(channel.Id));
        // The timeline offset is reset and any earlier manual-stop mark is cleared before the loop
        // starts. Otherwise a stale mark would make the loop's cleanup skip status reporting.
        _timelineOffsets[channel.Id] = 0;
        lock (_stopLock)
        {
            _manualStops.Remove(channel.Id);
        }
        var cancellationSource = new CancellationTokenSource();
        _cancellations[channel.Id] = cancellationSource;

        await RunOnUiAsync(() =>
        {
            channel.Status = "Starting";
            channel.CurrentVideo = "Preparing unified playout";
            channel.RemainingTime = "00:00:00";
        });

        // RunContinuationsAsynchronously keeps StartAsync's continuation from running inline
        // inside the loop that completes this source.
        var firstItemStarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var playoutTask = channel.MovieAutomation.Enabled
            ? RunMovieAutomationLoopAsync(channel, settings, cancellationSource.Token, firstItemStarted)
            : RunPlayoutLoopAsync(channel, settings, cancellationSource.Token, firstItemStarted, scheduledItem, quickStart);
        _playoutTasks[channel.Id] = playoutTask;
        // If the loop finishes before signalling, awaiting it surfaces any exception it threw. A
        // loop that caught its own error and faulted the source rethrows that error here. A clean
        // early end becomes a generic error.
        if (ReferenceEquals(await Task.WhenAny(firstItemStarted.Task, playoutTask), playoutTask))
        {
            await playoutTask;
            if (firstItemStarted.Task.IsFaulted)
            {
                await firstItemStarted.Task;
            }
            throw new InvalidOperationException("The playout engine stopped before the first video could start. Open Channel Logs for details.");
        }
        await firstItemStarted.Task;
    }

    /// <summary>
    /// With a buffered transport, the skip is handed to the transport. Otherwise FFmpeg is asked to
    /// quit by writing 'q' to its standard input. A channel with no registered process is left
    /// alone.
    /// </summary>
    public async Task SkipCurrentItemAsync(Channel channel)
    {
        if (_bufferedOutputs.TryGetValue(channel.Id, out var buffered))
        {
            await buffered.SkipAsync();
            return;
        }
        if (!_processes.TryGetValue(channel.Id, out var process))
        {
            return;
        }

        // Errors from a standard input stream that is not redirected or is already closed are
        // ignored.
        try
        {
            await process.StandardInput.WriteLineAsync("q");
            await process.StandardInput.FlushAsync();
        }
        catch (InvalidOperationException)
        {
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The manual-stop mark goes first, so the loop's cleanup leaves the status to this method.
    /// Then the token is cancelled, the process is stopped, and the loop is awaited with all
    /// exceptions swallowed before the UI is reset.
    /// </summary>
    public async Task StopAsync(Channel channel)
    {
        lock (_stopLock)
        {
            _manualStops.Add(channel.Id);
        }

        // Both this method and the loop's cleanup use TryRemove, so only one of them disposes the
        // source.
        if (_cancellations.TryRemove(channel.Id, out var cancellation))
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }

        await StopCurrentProcessAsync(channel.Id);

        if (_playoutTasks.TryRemove(channel.Id, out var playoutTask))
        {
            try
            {
                await playoutTask;
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }
        _timelineOffsets.TryRemove(channel.Id, out _);

        await RunOnUiAsync(() =>
        {
            ResetPlaylistStates(channel);
            channel.Status = "Stopped";
            channel.CurrentVideo = "No active video";
            channel.RemainingTime = "00:00:00";
        });

        await _logs.WriteAsync(channel.Name, "Channel stopped.");
    }

    /// <summary>
    /// Clears the manual-stop mark that StopAsync left. A restart without a scheduled item uses
    /// quick start.
    /// </summary>
    public async Task RestartAsync(
        Channel channel,
        AppSettings settings,
        PlaylistItem? scheduledItem = null)
    {
        await StopAsync(channel);
        lock (_stopLock)
        {
            _manualStops.Remove(channel.Id);
        }
        await StartAsync(channel, settings, scheduledItem, quickStart: scheduledItem is null);
    }

    /// <summary>
    /// The channel list is copied first, then channels are stopped one after another.
    /// </summary>
    public async Task StopAllAsync(IEnumerable<Channel> channels)
    {
        foreach (var channel in channels.ToList())
        {
            await StopAsync(channel);
        }
    }

}
