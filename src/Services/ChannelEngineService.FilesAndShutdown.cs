/*
 * Stops encoder processes and prepares channel state and output before a start. Validate checks
 * automation or playlist input and the output URL, and fills in the bundled FFmpeg paths that
 * later code reads from settings. PrepareOutput clears an old local HLS playlist and its segments.
 */
using System.IO;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    /// <summary>
    /// Removing the activity entry first keeps a watchdog from firing while the process is being
    /// stopped. FFmpeg gets 'q' and two seconds to exit before its tree is killed, and it is always
    /// disposed.
    /// </summary>
    private async Task StopCurrentProcessAsync(Guid channelId)
    {
        _lastEncoderActivity.TryRemove(channelId, out _);
        if (!_processes.TryRemove(channelId, out var process))
        {
            return;
        }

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
        finally
        {
            try { process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Kills the registered process tree at once, without asking FFmpeg to quit first.
    /// </summary>
    private void KillCurrentProcess(Guid channelId)
    {
        _lastEncoderActivity.TryRemove(channelId, out _);
        if (!_processes.TryRemove(channelId, out var process))
        {
            return;
        }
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
        finally
        {
            try { process.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Items marked ON AIR go back to Queued; other progress texts are kept.
    /// </summary>
    private static void ResetPlaylistStates(Channel channel)
    {
        foreach (var item in channel.Playlist)
        {
            if (item.ProgressText == "ON AIR")
            {
                item.ProgressText = "Queued";
            }
        }
    }

    /// <summary>
    /// Playlist checks apply only when no scheduled item is given. An empty playlist or one with no
    /// existing files passes when an emergency fallback file exists.
    /// </summary>
    private static void Validate(Channel channel, AppSettings settings, PlaylistItem? scheduledItem = null)
    {
        channel.EnsureMovieAutomation();
        if (channel.MovieAutomation.Enabled)
        {
            var error = MovieAutomationService.Validate(channel.MovieAutomation);
            if (!string.IsNullOrWhiteSpace(error))
            {
                throw new InvalidOperationException("Movie Loop Automation cannot start: " + error);
            }
        }
        else if (scheduledItem is null)
        {
            if (channel.Playlist.Count == 0 && !HasEmergencyFallback(channel))
            {
                throw new InvalidOperationException("The selected channel has no videos. Add at least one video before starting it or configure an emergency fallback.");
            }

            if (!channel.Playlist.Any(item => File.Exists(item.FilePath)) && !HasEmergencyFallback(channel))
            {
                throw new FileNotFoundException("None of the playlist files currently exist. Missing files will otherwise be skipped automatically.");
            }
        }

        // These assignments mutate the caller's settings, and later starts and probes read these
        // paths from them.
        settings.FfmpegPath = BundledFfmpegPaths.FfmpegPath;
        settings.FfprobePath = BundledFfmpegPaths.FfprobePath;
        if (!BundledFfmpegPaths.IsReady)
        {
            throw new FileNotFoundException("Bundled FFmpeg was not found in: " + BundledFfmpegPaths.DirectoryPath);
        }

        // A blank output URL is allowed and skips URL validation.
        if (!string.IsNullOrWhiteSpace(channel.OutputUrl))
        {
            var (isValid, error) = NetworkOutputService.Validate(channel.OutputUrl);
            if (!isValid)
            {
                throw new InvalidOperationException(error);
            }
        }
    }

    private static bool HasEmergencyFallback(Channel channel)
    {
        return channel.EmergencyFallbackEnabled
            && !string.IsNullOrWhiteSpace(channel.EmergencyFallbackPath)
            && File.Exists(channel.EmergencyFallbackPath);
    }

    /// <summary>
    /// The fallback item has no duration set, and uses order 0.
    /// </summary>
    private static PlaylistItem CreateEmergencyFallbackItem(Channel channel)
    {
        return new PlaylistItem
        {
            FilePath = channel.EmergencyFallbackPath,
            Order = 0,
            ProgressText = "Emergency fallback",
            MediaInfo = "FALLBACK"
        };
    }

    private static void PrepareOutput(string output)
    {
        // Only a local HLS playlist starts from a clean set of segments.
        var isSegmentedPublish = output.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)
            && (!Uri.TryCreate(output, UriKind.Absolute, out var uri) || uri.IsFile);
        if (!isSegmentedPublish)
        {
            return;
        }
        // A path such as C:\hls\live.m3u8 deletes live.m3u8 and every live*.ts in C:\hls. Errors
        // during deletion are ignored.
        var directory = Path.GetDirectoryName(output);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        try
        {
            if (File.Exists(output))
            {
                File.Delete(output);
            }
            var prefix = Path.GetFileNameWithoutExtension(output);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                foreach (var oldSegment in Directory.GetFiles(directory, prefix + "*.ts"))
                {
                    File.Delete(oldSegment);
                }
            }
        }
        catch
        {
        }
    }
}
