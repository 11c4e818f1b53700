/*
 * The movie loop: the movie starts at AnchorStartLocal and again every RepeatIntervalMinutes.
 * Between the end of one showing and the next start the channel shows a waiting screen. These
 * helpers work out the current segment, the coming cycles and the waiting screen texts, guess
 * metadata from a file name and grab a poster frame with FFmpeg.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public static class MovieAutomationService
{
    /// <summary>
    /// Null when the settings can run, else the reason they cannot.
    /// </summary>
    public static string? Validate(MovieAutomationSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.MovieFilePath)) return "Choose a movie file.";
        if (!File.Exists(settings.MovieFilePath)) return "The movie file was not found: " + settings.MovieFilePath;
        if (settings.DurationSeconds <= 0) return "The movie duration is not known yet.";
        if (settings.AnchorStartLocal is null) return "Choose the first start time.";
        if (settings.RepeatIntervalMinutes < 30) return "The repeat interval must be at least 30 minutes.";
        if (settings.DurationSeconds > settings.RepeatIntervalMinutes * 60d)
            return "The movie is longer than the repeat interval. Choose a longer interval.";
        return null;
    }

    public static string DisplayTitle(MovieAutomationSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.Title) ? settings.Title
        : !string.IsNullOrWhiteSpace(settings.MovieFilePath) ? GuessMetadata(settings.MovieFilePath).Title
        : "Movie";

    /// <summary>
    /// The first cycle start at or after now; before the anchor that is the anchor itself.
    /// </summary>
    public static DateTime GetNextMovieStart(MovieAutomationSettings settings, DateTime now)
    {
        var anchor = settings.AnchorStartLocal ?? now;
        if (anchor >= now) return anchor;
        var cycleStart = CycleStart(settings, now);
        return cycleStart == now ? now : cycleStart + Interval(settings);
    }

    /// <summary>
    /// The segment that is on air now: the movie, offset by the time since its cycle began, or
    /// the waiting screen up to the next start.
    /// </summary>
    public static MovieLoopRuntimePlan GetRuntimePlan(MovieAutomationSettings settings, DateTime now)
    {
        var anchor = settings.AnchorStartLocal ?? now;
        if (now < anchor)
        {
            return new MovieLoopRuntimePlan
            {
                Phase = MovieLoopPhase.Waiting,
                CycleStartLocal = anchor,
                SegmentEndLocal = anchor,
                NextMovieStartLocal = anchor
            };
        }

        var cycleStart = CycleStart(settings, now);
        var movieEnd = cycleStart + TimeSpan.FromSeconds(settings.DurationSeconds);
        var nextStart = cycleStart + Interval(settings);
        var playing = now < movieEnd;
        return new MovieLoopRuntimePlan
        {
            Phase = playing ? MovieLoopPhase.MoviePlayback : MovieLoopPhase.Waiting,
            CycleStartLocal = cycleStart,
            SegmentEndLocal = playing ? movieEnd : nextStart,
            NextMovieStartLocal = nextStart,
            MovieOffset = playing ? now - cycleStart : TimeSpan.Zero
        };
    }

    /// <summary>
    /// A movie row and a waiting screen row for each of the next cycles, beginning with the one on
    /// air now.
    /// </summary>
    public static IReadOnlyList<MovieLoopScheduleRow> BuildSchedule(MovieAutomationSettings settings, DateTime now, int cycles)
    {
        var rows = new List<MovieLoopScheduleRow>();
        if (settings.DurationSeconds <= 0 || settings.AnchorStartLocal is null) return rows;
        var duration = TimeSpan.FromSeconds(settings.DurationSeconds);
        var interval = Interval(settings);
        var start = now < settings.AnchorStartLocal.Value ? settings.AnchorStartLocal.Value : CycleStart(settings, now);
        for (var cycle = 0; cycle < cycles; cycle++, start += interval)
        {
            var movieEnd = start + duration;
            rows.Add(new MovieLoopScheduleRow
            {
                StartTime = start,
                Type = "Movie",
                Title = DisplayTitle(settings),
                DurationValue = duration,
                Status = now >= start && now < movieEnd ? "Playing" : "Scheduled"
            });
            if (interval > duration)
            {
                rows.Add(new MovieLoopScheduleRow
                {
                    StartTime = movieEnd,
                    Type = "Waiting Screen",
                    Title = settings.WaitingScreenEnabled ? "Waiting screen" : "Intermission",
                    DurationValue = interval - duration,
                    Status = now >= movieEnd && now < start + interval ? "On air" : "Scheduled"
                });
            }
        }

        return rows;
    }

    public static MovieWaitingScreenContent BuildWaitingScreenContent(MovieAutomationSettings settings, DateTime nextStart, DateTime now)
    {
        var meta = settings.Year is int year ? $"{year}  •  {settings.Genre}" : settings.Genre;
        var information = DisplayTitle(settings).ToUpperInvariant() + Environment.NewLine + meta;
        if (!string.IsNullOrWhiteSpace(settings.Description)) information += Environment.NewLine + settings.Description;
        var next = nextStart.ToString("HH:mm", CultureInfo.InvariantCulture);
        var countdown = settings.CountdownEnabled ? FormatDuration(nextStart - now) : string.Empty;
        return new MovieWaitingScreenContent
        {
            Information = information,
            NextStart = next,
            Countdown = countdown,
            Timing = settings.CountdownEnabled ? $"Next start {next}  •  {countdown}" : $"Next start {next}"
        };
    }

    /// <summary>
    /// Writes the waiting screen texts to the channel's runtime files, which the encoder's
    /// drawtext filters read.
    /// </summary>
    public static (string InformationPath, string TimingPath) UpdateWaitingScreenFiles(Guid channelId, MovieAutomationSettings settings, DateTime nextStart, DateTime now)
    {
        var directory = Path.GetDirectoryName(ChannelEngineService.GetLiveTextFilePath(channelId))!;
        var informationPath = Path.Combine(directory, $"waiting-info-{channelId:N}.txt");
        var timingPath = Path.Combine(directory, $"waiting-timing-{channelId:N}.txt");
        var content = BuildWaitingScreenContent(settings, nextStart, now);
        FfmpegTextFile.Write(informationPath, content.Information);
        FfmpegTextFile.Write(timingPath, content.Timing);
        return (informationPath, timingPath);
    }

    /// <summary>
    /// Hours are not wrapped at 24, and a negative span shows as zero.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
        return $"{(long)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    /// <summary>
    /// "The.Movie.2019.1080p.mkv" gives the title "The Movie" and the year 2019.
    /// </summary>
    public static (string Title, int? Year, string Genre, string Description) GuessMetadata(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path ?? string.Empty).Replace('.', ' ').Replace('_', ' ');
        var year = Regex.Match(name, @"\b(19|20)\d{2}\b");
        var title = year.Success ? name[..year.Index] : name;
        title = Regex.Replace(title, @"[\s\-\(\[]+$", string.Empty).Trim();
        return (title.Length == 0 ? "Movie" : title, year.Success ? int.Parse(year.Value) : null, "Movie", string.Empty);
    }

    /// <summary>
    /// Saves one frame from a tenth into the movie as a JPEG poster; null when FFmpeg fails.
    /// </summary>
    public static async Task<string?> CreatePreviewFrameAsync(string ffmpegPath, string moviePath, TimeSpan duration)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TVChannelStudio", "posters");
        Directory.CreateDirectory(directory);
        var output = Path.Combine(directory, Path.GetFileNameWithoutExtension(moviePath) + "-" + Guid.NewGuid().ToString("N")[..8] + ".jpg");
        var seek = (duration > TimeSpan.Zero ? duration.TotalSeconds / 10 : 0).ToString("0.###", CultureInfo.InvariantCulture);
        var start = new ProcessStartInfo(ffmpegPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-y", "-ss", seek, "-i", moviePath, "-frames:v", "1", "-q:v", "3", output })
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start)!;
            await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return process.ExitCode == 0 && File.Exists(output) ? output : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static TimeSpan Interval(MovieAutomationSettings settings) =>
        TimeSpan.FromMinutes(Math.Max(30, settings.RepeatIntervalMinutes));

    /// <summary>
    /// The start of the cycle that contains now, for a now at or after the anchor.
    /// </summary>
    private static DateTime CycleStart(MovieAutomationSettings settings, DateTime now)
    {
        var anchor = settings.AnchorStartLocal ?? now;
        var interval = Interval(settings);
        return anchor + TimeSpan.FromTicks((now - anchor).Ticks / interval.Ticks * interval.Ticks);
    }
}
