/*
 * Runs the movie automation schedule and the low-level encoder process lifecycle shared with
 * playlist playout. The automation loop asks MovieAutomationService for the current segment and
 * plays the movie or a waiting screen until that segment ends, then repeats. Each segment is
 * started through an ordered list of encoder attempts. TryStartProcessAsync launches FFmpeg,
 * records progress lines as encoder activity and accepts a process only once it reports a frame
 * above 0. The watchdogs in RunAutomationProcessAsync and WaitForItemAsync stop playback after 30
 * seconds without such activity.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    /// <summary>
    /// Loops until cancellation, one schedule segment per pass. Cancellation ends quietly; any
    /// other error faults the first-item signal so StartAsync rethrows it, and is logged.
    /// </summary>
    private async Task RunMovieAutomationLoopAsync(
        Channel channel,
        AppSettings settings,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool> firstItemStarted)
    {
        Exception? terminalError = null;

        try
        {
            var automation = channel.MovieAutomation;
            await _logs.WriteAsync(channel.Name, $"MOVIE AUTOMATION: '{MovieAutomationService.DisplayTitle(automation)}' every {automation.RepeatIntervalMinutes} minutes.");
            while (!cancellationToken.IsCancellationRequested)
            {
                var now = DateTime.Now;
                var plan = MovieAutomationService.GetRuntimePlan(automation, now);
                // A plan whose segment has already ended is polled again every 250 ms until the
                // schedule moves on.
                if (plan.SegmentEndLocal <= now)
                {
                    await Task.Delay(250, cancellationToken);
                    continue;
                }

                if (plan.Phase == MovieLoopPhase.MoviePlayback)
                {
                    await PlayMovieAutomationMovieAsync(channel, settings, automation, plan, cancellationToken, firstItemStarted);
                }
                else
                {
                    await PlayMovieAutomationWaitingAsync(channel, settings, automation, plan, cancellationToken, firstItemStarted);
                }

                // A segment can return before its end time, for example after an FFmpeg exit
                // within the last three seconds. The wait keeps the next plan from being computed
                // for the same segment.
                var remainingSegment = plan.SegmentEndLocal - DateTime.Now;
                if (remainingSegment > TimeSpan.Zero)
                {
                    await Task.Delay(remainingSegment, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            terminalError = ex;
            firstItemStarted.TrySetException(ex);
            await _logs.WriteAsync(channel.Name, $"MOVIE AUTOMATION ERROR: {ex}");
        }
        finally
        {
            await EndLoopAsync(channel, terminalError,
                () => channel.CurrentVideo = terminalError is null ? "Movie automation stopped" : "Movie automation error");
        }
    }

    /// <summary>
    /// Cleanup shared by the playlist and movie automation loops: it always stops the process and
    /// removes the loop's entries. Status, showEnded and the ChannelExited event are left to
    /// StopAsync when the stop was manual.
    /// </summary>
    private async Task EndLoopAsync(Channel channel, Exception? terminalError, Action showEnded)
    {
        await StopCurrentProcessAsync(channel.Id);
        _bufferedOutputs.TryRemove(channel.Id, out _);
        _onAirItems.TryRemove(channel.Id, out _);
        if (_cancellations.TryRemove(channel.Id, out var cancellation))
        {
            cancellation.Dispose();
        }

        _playoutTasks.TryRemove(channel.Id, out _);
        var manuallyStopped = false;
        lock (_stopLock)
        {
            manuallyStopped = _manualStops.Contains(channel.Id);
        }
        if (!manuallyStopped)
        {
            await RunOnUiAsync(() =>
            {
                showEnded();
                channel.Status = terminalError is null ? "Stopped" : "Playout Error";
                channel.RemainingTime = "00:00:00";
            });

            if (terminalError is not null)
            {
                ChannelExited?.Invoke(channel, terminalError);
            }
        }
    }

    private async Task PlayMovieAutomationMovieAsync(
        Channel channel,
        AppSettings settings,
        MovieAutomationSettings automation,
        MovieLoopRuntimePlan plan,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool> firstItemStarted)
    {
        if (!File.Exists(automation.MovieFilePath))
        {
            throw new FileNotFoundException("The Movie Automation file is missing.", automation.MovieFilePath);
        }

        // The movie is seeked to the plan's offset, clamped to at least 0, and limited to the time
        // left in the segment, at least 0.1 s.
        var remaining = plan.SegmentEndLocal - DateTime.Now;
        if (remaining <= TimeSpan.Zero)
        {
            return;
        }

        var item = new PlaylistItem
        {
            FilePath = automation.MovieFilePath,
            Duration = remaining,
            Order = 0,
            ProgressText = "ON AIR",
            MediaInfo = "MOVIE AUTOMATION"
        };
        // A movie without audio gets generated silence from BuildItemArguments.
        var hasAudio = await FileHasAudioAsync(item.FilePath, settings);
        var result = await StartAutomationSegmentWithFallbackAsync(
            channel,
            item,
            settings,
            hasAudio,
            Math.Max(0, plan.MovieOffset.TotalSeconds),
            Math.Max(0.1, remaining.TotalSeconds),
            loopStillImage: false,
            informationTextPath: string.Empty,
            timingTextPath: string.Empty,
            cancellationToken);
        if (result.Process is null)
        {
            throw new InvalidOperationException("Unable to start Movie Automation film." + Environment.NewLine + Environment.NewLine + LastUsefulLine(result.ErrorText));
        }

        await RunAutomationProcessAsync(
            channel,
            result,
            MovieAutomationService.DisplayTitle(automation),
            plan.SegmentEndLocal,
            null,
            cancellationToken,
            firstItemStarted);
    }

    private async Task PlayMovieAutomationWaitingAsync(
        Channel channel,
        AppSettings settings,
        MovieAutomationSettings automation,
        MovieLoopRuntimePlan plan,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool> firstItemStarted)
    {
        var remaining = plan.SegmentEndLocal - DateTime.Now;
        if (remaining <= TimeSpan.Zero)
        {
            return;
        }

        // The waiting screen texts are written before the encoder starts, then rewritten every 500
        // ms through the refresh callback, so the countdown advances.
        var (informationPath, timingPath) = MovieAutomationService.UpdateWaitingScreenFiles(
            channel.Id,
            automation,
            plan.NextMovieStartLocal,
            DateTime.Now);
        // Without a preview image the item's path is empty, and BuildItemArguments then draws a
        // plain color background.
        var stillImagePath = File.Exists(automation.PreviewImagePath) ? automation.PreviewImagePath : string.Empty;
        var item = new PlaylistItem
        {
            FilePath = stillImagePath,
            Duration = remaining,
            Order = 0,
            ProgressText = "ON AIR",
            MediaInfo = "WAITING SCREEN"
        };
        var result = await StartAutomationSegmentWithFallbackAsync(
            channel,
            item,
            settings,
            hasAudio: false,
            startOffsetSeconds: 0,
            Math.Max(0.1, remaining.TotalSeconds),
            loopStillImage: true,
            automation.WaitingScreenEnabled ? informationPath : string.Empty,
            automation.WaitingScreenEnabled ? timingPath : string.Empty,
            cancellationToken);
        if (result.Process is null)
        {
            throw new InvalidOperationException("Unable to start Movie Automation waiting screen." + Environment.NewLine + Environment.NewLine + LastUsefulLine(result.ErrorText));
        }
        await RunAutomationProcessAsync(
            channel,
            result,
            automation.WaitingScreenEnabled ? "Waiting screen" : "Intermission",
            plan.SegmentEndLocal,
            () => MovieAutomationService.UpdateWaitingScreenFiles(
                channel.Id,
                automation,
                plan.NextMovieStartLocal,
                DateTime.Now),
            cancellationToken,
            firstItemStarted);
    }

    /// <summary>
    /// Like the playlist fallback, but frames never stay on the GPU and the order of attempts
    /// depends on the window length. Attempts with hardware input options get a 1.5-second startup
    /// limit so a failing decoder does not eat into the segment.
    /// </summary>
    private async Task<ItemStartResult> StartAutomationSegmentWithFallbackAsync(
        Channel channel,
        PlaylistItem item,
        AppSettings settings,
        bool hasAudio,
        double startOffsetSeconds,
        double stopAfterSeconds,
        bool loopStillImage,
        string informationTextPath,
        string timingTextPath,
        CancellationToken cancellationToken)
    {
        var attemptedMode = NormalizeMode(channel.Encoder.EncoderMode);
        var errors = new StringBuilder();
        var capabilities = await GetEncoderCapabilitiesAsync(channel, settings.FfmpegPath, cancellationToken);
        var attempts = CreateEncoderAttempts(channel, attemptedMode, capabilities, keepFramesOnGpu: false, audioOnly: false);
        if (attempts.Count == 0)
        {
            return new ItemStartResult(null, attemptedMode,
                GpuUnavailableMessage(attemptedMode, capabilities));
        }
        if (!loopStillImage && stopAfterSeconds < 10)
        {
            // Very short windows try encoders without hardware input options first.
            attempts = attempts.OrderBy(attempt => !string.IsNullOrEmpty(attempt.InputOptions)).ToArray();
        }
        else if (!loopStillImage && attempts[0].InputOptions.Length > 0)
        {
            // Long windows keep the first attempt and move plain ones ahead of the other hardware
            // ones. The NVIDIA list [CUDA frames, CUDA decode, NVENC preset, NVENC p4] becomes
            // [CUDA frames, NVENC preset, NVENC p4, CUDA decode]; under 10 s it becomes [NVENC
            // preset, NVENC p4, CUDA frames, CUDA decode].
            attempts = attempts.Take(1).Concat(attempts.Skip(1).OrderBy(attempt => !string.IsNullOrEmpty(attempt.InputOptions))).ToArray();
        }

        foreach (var attempt in attempts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Still images drop the attempt's input options and hardware frame flags, since they
            // are decoded on the CPU. Other segments add '-threads 2' ahead of the input options.
            var arguments = BuildItemArguments(
                channel,
                item,
                attempt.Options,
                hasAudio,
                _timelineOffsets.GetValueOrDefault(channel.Id),
                loopStillImage ? string.Empty : "-threads 2 " + attempt.InputOptions,
                !loopStillImage && attempt.UseCudaFrames,
                !loopStillImage && attempt.UseCudaDecodeOnly,
                startOffsetSeconds,
                stopAfterSeconds,
                loopStillImage,
                informationTextPath,
                timingTextPath,
                useQsvFrames: !loopStillImage && attempt.UseQsvFrames,
                keepFramesOnGpu: false,
                outputPixelFormat: attempt.OutputPixelFormat);
            var start = await TryStartProcessAsync(
                channel,
                settings,
                arguments,
                attempt.Name,
                cancellationToken,
                startupTimeout: loopStillImage || attempt.InputOptions.Length == 0
                    ? null
                    : TimeSpan.FromSeconds(1.5));
            if (start.Process is not null)
            {
                return new ItemStartResult(start.Process, attempt.DisplayMode, start.ErrorText);
            }

            errors.AppendLine($"--- {attempt.DisplayMode}: {attempt.Name} ---");
            errors.AppendLine(start.ErrorText);
        }
        return new ItemStartResult(null, attemptedMode, errors.ToString());
    }

    /// <summary>
    /// Registers the process so StopAsync can stop it, then checks every 500 ms until the segment
    /// end. An exit more than three seconds early or 30 seconds without encoder activity throws.
    /// The process is always stopped on the way out.
    /// </summary>
    private async Task RunAutomationProcessAsync(
        Channel channel,
        ItemStartResult result,
        string displayName,
        DateTime segmentEndLocal,
        Action? refreshWaitingText,
        CancellationToken cancellationToken,
        TaskCompletionSource<bool> firstItemStarted)
    {
        var process = result.Process!;
        var started = DateTime.UtcNow;
        _processes[channel.Id] = process;
        await RunOnUiAsync(() =>
        {
            channel.CurrentVideo = displayName;
            channel.Status = "Running (" + result.DisplayMode + ")";
        });
        // This lets StartAsync return; later segments call it again without effect.
        firstItemStarted.TrySetResult(true);
        CurrentItemChanged?.Invoke(channel);

        try
        {
            while (DateTime.Now < segmentEndLocal)
            {
                cancellationToken.ThrowIfCancellationRequested();
                bool exited;
                try
                {
                    // StopAsync may stop and dispose this process from another thread after
                    // cancelling, so an InvalidOperationException here is turned into a
                    // cancellation.
                    exited = process.HasExited;
                }
                catch (InvalidOperationException) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                if (exited)
                {
                    // An exit within the last three seconds of the segment is an expected end of file.
                    if (DateTime.Now < segmentEndLocal - TimeSpan.FromSeconds(3))
                    {
                        throw new InvalidOperationException($"FFmpeg stopped early while playing '{displayName}' with exit code {SafeExitCode(process)}.");
                    }
                    break;
                }

                refreshWaitingText?.Invoke();
                var remaining = segmentEndLocal - DateTime.Now;
                await RunOnUiAsync(() => channel.RemainingTime = FormatDuration(remaining));
                if (_lastEncoderActivity.TryGetValue(channel.Id, out var lastActivity)
                    && DateTime.UtcNow - lastActivity > TimeSpan.FromSeconds(30))
                {
                    throw new TimeoutException($"FFmpeg watchdog detected no activity during '{displayName}'.");
                }
                await Task.Delay(500, cancellationToken);
            }
        }
        finally
        {
            var elapsed = DateTime.UtcNow - started;
            // Adds this segment's wall-clock seconds to the channel's running offset, creating it
            // if absent. An offset of 120 plus a 30-second segment gives 150.
            _timelineOffsets.AddOrUpdate(channel.Id, Math.Max(0, elapsed.TotalSeconds),
                (_, current) => current + Math.Max(0, (DateTime.UtcNow - started).TotalSeconds));
            _processes.TryRemove(channel.Id, out _);
            await StopProcessAsync(process);
        }
    }

    /// <summary>
    /// Asks FFmpeg to quit with 'q', waits two seconds, then kills the process tree. Errors from a
    /// process that is already gone are ignored, and it is always disposed.
    /// </summary>
    private static async Task StopProcessAsync(Process process)
    {
        try
        {
        if (!process.HasExited)
        {
            try
            {
                await process.StandardInput.WriteLineAsync("q");
                await process.StandardInput.FlushAsync();
            }
            catch
            {
            }

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }
            }
        }
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            try { process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Starts FFmpeg and waits for the first progress line with a frame number above 0, or for an
    /// exit. Success returns the running process. Failure, including a startup timeout, returns
    /// null with the recent stderr, so callers move on to the next attempt. Cancellation kills the
    /// process and rethrows.
    /// </summary>
    private async Task<StartAttemptResult> TryStartProcessAsync(
        Channel channel,
        AppSettings settings,
        string arguments,
        string attemptName,
        CancellationToken cancellationToken,
        BufferedTransport.Segment? segment = null,
        TimeSpan? startupTimeout = null)
    {
        var recentErrors = new StringBuilder();
        var firstFrame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Process? process = null;
        try
        {
            process = _ffmpeg.Start(settings.FfmpegPath, arguments);
            // Capture is attached before stderr reading begins. The segment receives whatever the
            // process writes for the transport.
            segment?.StartCapture(process);
            process.ErrorDataReceived += (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                lock (recentErrors)
                {
                    recentErrors.AppendLine(e.Data);
                    // Past 20,000 characters the buffer is cut to its last 15,000, so the error
                    // text stays bounded.
                    if (recentErrors.Length > 20_000) recentErrors.Remove(0, recentErrors.Length - 15_000);
                }

                if (IsProgressLine(e.Data))
                {
                    _lastEncoderActivity[channel.Id] = DateTime.UtcNow;
                    var trimmedLine = e.Data.TrimStart();
                    // Only a 'frame=' line with a number above 0 completes startup; lines with
                    // just 'time=' count as activity but not as a frame.
                    if (trimmedLine.StartsWith("frame=", StringComparison.Ordinal) && int.TryParse(trimmedLine[6..].TrimStart().Split(' ', 2)[0], out var frame) && frame > 0) firstFrame.TrySetResult();
                    return;
                }
                _ = SafeLogAsync(channel.Name, e.Data);
            };
            // Activity is stamped at launch so the watchdogs measure from the start.
            _lastEncoderActivity[channel.Id] = DateTime.UtcNow;
            process.BeginErrorReadLine();
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var startupLimit = startupTimeout ?? TimeSpan.FromSeconds(12);
            startup.CancelAfter(startupLimit);
            var exit = process.WaitForExitAsync(startup.Token);
            // The outer await returns the first task to finish, and the inner one rethrows its
            // fault. A startup timeout cancels the exit wait; that is turned into a
            // TimeoutException, which the general catch below reports as a failed attempt.
            try { await await Task.WhenAny(firstFrame.Task, exit); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            { throw new TimeoutException($"FFmpeg did not produce a video frame within {startupLimit.TotalSeconds} seconds."); }
            finally { startup.Cancel(); }
            cancellationToken.ThrowIfCancellationRequested();
            // Fails when no frame was seen, which means FFmpeg exited first, or when the process
            // has already exited with a non-zero code.
            if (!firstFrame.Task.IsCompletedSuccessfully || (process.HasExited && process.ExitCode != 0))
            {
                var failureText = ReadBuffer(recentErrors);
                await _logs.WriteAsync(channel.Name, $"Encoder attempt '{attemptName}' failed with exit code {SafeExitCode(process)}.");
                segment?.Skip();
                process.Dispose();
                return new StartAttemptResult(null, failureText);
            }
            return new StartAttemptResult(process, ReadBuffer(recentErrors));
        }
        catch (OperationCanceledException)
        {
            try { if (process != null && !process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            process?.Dispose(); throw;
        }
        catch (Exception ex)
        {
            try { if (process != null && !process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            process?.Dispose();
            return new StartAttemptResult(null, ex.Message + Environment.NewLine + ReadBuffer(recentErrors));
        }
    }

    /// <summary>
    /// Polls every 250 ms until FFmpeg exits, reporting elapsed time to the progress callback. It
    /// kills the process after 30 seconds without activity and throws on a non-zero exit code;
    /// otherwise it returns the seconds played.
    /// </summary>
    private async Task<double> WaitForItemAsync(
        Channel channel,
        PlaylistItem item,
        Process process,
        CancellationToken cancellationToken,
        Func<TimeSpan, Task>? progress)
    {
        var elapsed = Stopwatch.StartNew();
        var exit = process.WaitForExitAsync(cancellationToken);
        while (!process.HasExited)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (progress is not null)
            {
                await progress(elapsed.Elapsed);
            }

            if (_lastEncoderActivity.TryGetValue(channel.Id, out var lastActivity)
                && DateTime.UtcNow - lastActivity > TimeSpan.FromSeconds(30))
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }
                throw new TimeoutException($"FFmpeg watchdog detected no encoder activity for 30 seconds while playing '{item.FileName}'.");
            }
            // A cancelled delay does not throw here; the next pass's check raises the
            // cancellation.
            await Task.WhenAny(exit, Task.Delay(250, cancellationToken));
        }
        await exit;
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"FFmpeg stopped while playing '{item.FileName}' with exit code {process.ExitCode}.");
        }
        return elapsed.Elapsed.TotalSeconds;
    }

    private Task<FfmpegCapabilities> GetEncoderCapabilitiesAsync(
        Channel channel,
        string ffmpegPath,
        CancellationToken cancellationToken)
    {
        // WaitAsync stops waiting on cancellation without cancelling the capability probe itself.
        return _ffmpeg.GetCapabilitiesAsync(ffmpegPath, IsHevc(channel.Encoder.VideoCodec))
            .WaitAsync(cancellationToken);
    }

    private static string GpuUnavailableMessage(string mode, FfmpegCapabilities capabilities)
    {
        return $"No usable GPU encoder for '{mode}'. NVIDIA: {capabilities.NvidiaDetails}; " +
            $"Intel: {capabilities.IntelDetails}; AMD: {capabilities.AmdDetails}.";
    }

}
