/*
 * Tests the plain rules behind the schedule, movie loop and output windows with fixed reference
 * times, so results do not depend on the clock. Schedule items are placed relative to Day, and the
 * movie loop is traced as a 90-minute movie in a 120-minute cycle from Anchor. Output URLs are
 * round-tripped through Build, Parse and Validate. The text file test writes into its own
 * temporary folder.
 */
using System.Text;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.Tests;

/// <summary>
/// The rules the schedule, movie loop and output windows rest on: due and next program items,
/// timeline and conflicts, the movie cycle, output URLs and ffmpeg's text files.
/// </summary>
public class SchedulerRuleTests
{
    private static readonly DateTime Day = new(2025, 6, 10);

    private static ScheduleItem Item(DateTime start, int minutes, bool daily = false, bool weekly = false, MissedScheduleAction missed = MissedScheduleAction.Skip) =>
        new() { Title = "Item", StartTime = start, Duration = TimeSpan.FromMinutes(minutes), RepeatDaily = daily, RepeatWeekly = weekly, WhenMissed = missed };

    private static bool Due(ScheduleItem item, DateTime now) =>
        new SchedulerService().GetDue(new Channel { Schedule = [item] }, now).Any();

    [Fact]
    public void DueOccurrenceIsReservedUntilMarked()
    {
        var scheduler = new SchedulerService();
        var channel = new Channel { Schedule = [Item(Day.AddDays(-3).AddHours(20), 30, daily: true)] };
        var now = Day.AddHours(20).AddSeconds(30);
        var due = Assert.Single(scheduler.GetDue(channel, now));
        // The item started three days earlier and repeats daily, so the due occurrence is today's
        // 20:00, not its first start.
        Assert.Equal(Day.AddHours(20), due.Occurrence);
        // GetDue reserves what it returns: a second call finds nothing until MarkFailed releases
        // the occurrence, while MarkCompleted keeps it off.
        Assert.Empty(scheduler.GetDue(channel, now));
        scheduler.MarkFailed(due);
        due = Assert.Single(scheduler.GetDue(channel, now));
        scheduler.MarkCompleted(due);
        Assert.Empty(scheduler.GetDue(channel, now));
    }

    [Fact]
    public void LateStartAllowanceFollowsWhenMissed()
    {
        var start = Day.AddHours(20);
        // Each case looks at a 45-minute item started late. Skip is not due 10 minutes in.
        // PlayLate is due at 10 minutes but not at 40. Resume stays due at 40 and stops at the
        // 45-minute end.
        Assert.False(Due(Item(start, 45), start.AddMinutes(10)));
        Assert.True(Due(Item(start, 45, missed: MissedScheduleAction.PlayLate), start.AddMinutes(10)));
        Assert.False(Due(Item(start, 45, missed: MissedScheduleAction.PlayLate), start.AddMinutes(40)));
        Assert.True(Due(Item(start, 45, missed: MissedScheduleAction.Resume), start.AddMinutes(40)));
        Assert.False(Due(Item(start, 45, missed: MissedScheduleAction.Resume), start.AddMinutes(45)));
    }

    [Fact]
    public void HandledOccurrenceComesBackOnlyToResume()
    {
        var start = Day.AddHours(20);
        var handled = Item(start, 45, missed: MissedScheduleAction.Resume);
        handled.LastHandledOccurrence = start;
        Assert.False(Due(handled, start.AddMinutes(5)));
        // With only LastHandledOccurrence set the item is not due; setting ActiveOccurrence to the
        // same start makes this Resume item due again.
        handled.ActiveOccurrence = start;
        Assert.True(Due(handled, start.AddMinutes(5)));
        // A daily item first starting tomorrow is not due for today's time.
        Assert.False(Due(Item(Day.AddDays(1).AddHours(9), 30, daily: true), Day.AddHours(9).AddSeconds(10)));
    }

    [Fact]
    public void NextIsTheEarliestComingEnabledItem()
    {
        var now = Day.AddHours(12);
        var daily = Item(Day.AddDays(-5).AddHours(13), 10, daily: true);
        var disabled = Item(now.AddMinutes(5), 10);
        disabled.Enabled = false;
        // At 12:00 the candidates are a past one-off, a disabled item, a weekly item next due in
        // just under seven days, a one-off at 15:00, and the daily item at 13:00, which wins.
        var channel = new Channel { Schedule = [Item(now.AddHours(-1), 10), disabled, Item(now.AddDays(-7).AddMinutes(-1), 10, weekly: true), Item(now.AddHours(3), 10), daily] };
        Assert.Same(daily, new SchedulerService().GetNext(channel, now));
    }

    [Fact]
    public void TimelineHoldsEveryOverlappingSlotInOrder()
    {
        var daily = Item(Day.AddDays(-5).AddHours(9.5), 60, daily: true);
        var endsAtFrom = Item(Day.AddHours(9), 60);
        var zero = Item(Day.AddHours(12), 0);
        var slots = SchedulerService.GetTimeline([daily, endsAtFrom, zero], Day.AddHours(10), Day.AddDays(2).AddHours(10));
        // The window runs from Day 10:00 to two days later at 10:00. The 9:30 daily slot overlaps
        // the window start and is kept, the 9:00 to 10:00 item ends exactly at the start and is
        // left out, and the slots come in start order.
        Assert.Equal(
            [(daily, Day.AddHours(9.5)), (zero, Day.AddHours(12)), (daily, Day.AddDays(1).AddHours(9.5)), (daily, Day.AddDays(2).AddHours(9.5))],
            slots.Select(slot => (slot.Item, slot.Start)));
        // A zero-length item is given one minute, so its slot ends at 12:01.
        Assert.Equal(Day.AddHours(12).AddMinutes(1), slots[1].End);
    }

    [Fact]
    public void ConflictIsFoundDaysAhead()
    {
        var weekly = Item(Day.AddDays(-4).AddHours(20), 60, weekly: true);
        var proposed = Item(Day.AddDays(-1).AddHours(20.5), 30, daily: true);
        // The weekly item next runs from 20:00 to 21:00 three days after Day, and the proposed
        // daily 20:30 slot overlaps it then; the proposed item's own entry in the list is not
        // counted against it.
        var conflict = SchedulerService.FindConflict(proposed, [weekly, proposed], Day.AddHours(8));
        Assert.Equal((weekly, Day.AddDays(3).AddHours(20)), (conflict?.Item, conflict?.Start));
    }

    [Fact]
    public void BackToBackAndOwnSlotsAreNoConflict()
    {
        var weekly = Item(Day.AddDays(-4).AddHours(20), 60, weekly: true);
        // On that day one proposal ends at 20:00 as the weekly slot starts, and the other starts
        // at 21:00 as it ends; touching slots are no conflict.
        foreach (var proposed in new[] { Item(Day.AddDays(3).AddHours(19.5), 30), Item(Day.AddDays(3).AddHours(21), 30) })
        {
            var sameItem = Item(proposed.StartTime, 30);
            sameItem.Id = proposed.Id;
            // sameItem fully overlaps the proposal but shares its Id, so it counts as the
            // proposal's own slot.
            Assert.Null(SchedulerService.FindConflict(proposed, [weekly, sameItem], Day.AddHours(8)));
        }
    }
}

public class MovieAutomationRuleTests
{
    private static readonly DateTime Anchor = new(2025, 6, 10, 18, 0, 0);

    /// <summary>
    /// 5400 seconds is 90 minutes, so each 120-minute cycle from 18:00 is a 90-minute movie
    /// followed by 30 minutes of waiting screen.
    /// </summary>
    private static MovieAutomationSettings Loop() => new()
    {
        MovieFilePath = "/media/The.Long.Night.1999.1080p.mkv", DurationSeconds = 5400, AnchorStartLocal = Anchor, RepeatIntervalMinutes = 120
    };

    [Fact]
    public void ValidateNamesTheFirstMissingSetting()
    {
        var settings = new MovieAutomationSettings();
        Assert.Equal("Choose a movie file.", MovieAutomationService.Validate(settings));
        settings.MovieFilePath = Path.Combine(TestMedia.Root, "movie-" + Guid.NewGuid().ToString("N") + ".mkv");
        Assert.StartsWith("The movie file was not found", MovieAutomationService.Validate(settings));
        File.WriteAllText(settings.MovieFilePath, "movie");
        Assert.Equal("The movie duration is not known yet.", MovieAutomationService.Validate(settings));
        settings.DurationSeconds = 7300;
        Assert.Equal("Choose the first start time.", MovieAutomationService.Validate(settings));
        settings.AnchorStartLocal = Anchor;
        settings.RepeatIntervalMinutes = 29;
        Assert.Equal("The repeat interval must be at least 30 minutes.", MovieAutomationService.Validate(settings));
        settings.RepeatIntervalMinutes = 120;
        // 7300 seconds is 121 minutes 40 seconds, which is over the 120-minute interval; 7200
        // seconds fits exactly and passes.
        Assert.StartsWith("The movie is longer than the repeat interval", MovieAutomationService.Validate(settings));
        settings.DurationSeconds = 7200;
        Assert.Null(MovieAutomationService.Validate(settings));
    }

    [Fact]
    public void NextStartIsTheAnchorOrTheComingCycle()
    {
        var settings = Loop();
        Assert.Equal(Anchor, MovieAutomationService.GetNextMovieStart(settings, Anchor.AddDays(-1)));
        // A time exactly on a cycle start returns that start; one second later gives the next
        // cycle, two hours on.
        Assert.Equal(Anchor.AddHours(4), MovieAutomationService.GetNextMovieStart(settings, Anchor.AddHours(4)));
        Assert.Equal(Anchor.AddHours(6), MovieAutomationService.GetNextMovieStart(settings, Anchor.AddHours(4).AddSeconds(1)));
    }

    [Fact]
    public void RuntimePlanAlternatesMovieAndWaiting()
    {
        var settings = Loop();
        var before = MovieAutomationService.GetRuntimePlan(settings, Anchor.AddMinutes(-10));
        Assert.Equal((MovieLoopPhase.Waiting, Anchor, Anchor), (before.Phase, before.SegmentEndLocal, before.NextMovieStartLocal));
        var playing = MovieAutomationService.GetRuntimePlan(settings, Anchor.AddHours(2).AddMinutes(20));
        // At 20:20 the cycle began at 20:00, the movie runs to 21:30, and playback is 20 minutes
        // in.
        Assert.Equal((MovieLoopPhase.MoviePlayback, Anchor.AddHours(2), Anchor.AddHours(3.5), TimeSpan.FromMinutes(20)),
            (playing.Phase, playing.CycleStartLocal, playing.SegmentEndLocal, playing.MovieOffset));
        var waiting = MovieAutomationService.GetRuntimePlan(settings, Anchor.AddHours(3.5));
        // At exactly 21:30 the movie has ended, so the waiting segment runs to the 22:00 cycle
        // with no movie offset.
        Assert.Equal((MovieLoopPhase.Waiting, Anchor.AddHours(4), TimeSpan.Zero), (waiting.Phase, waiting.SegmentEndLocal, waiting.MovieOffset));
    }

    [Fact]
    public void ScheduleStartsWithTheCycleOnAir()
    {
        // At 21:45 the schedule begins with the cycle already on air from 20:00, then the next
        // one; only the waiting row covering that time is On air.
        var rows = MovieAutomationService.BuildSchedule(Loop(), Anchor.AddHours(3.75), 2);
        Assert.Equal(
            [(Anchor.AddHours(2), "Movie", "The Long Night", 90, "Scheduled"), (Anchor.AddHours(3.5), "Waiting Screen", "Waiting screen", 30, "On air"),
             (Anchor.AddHours(4), "Movie", "The Long Night", 90, "Scheduled"), (Anchor.AddHours(5.5), "Waiting Screen", "Waiting screen", 30, "Scheduled")],
            rows.Select(row => (row.StartTime, row.Type, row.Title, (int)row.DurationValue.TotalMinutes, row.Status)));
        var noGap = Loop();
        noGap.RepeatIntervalMinutes = 90;
        // With the interval equal to the movie length there are no waiting rows, and a movie on
        // air reads Playing.
        Assert.Equal(["Playing", "Scheduled"], MovieAutomationService.BuildSchedule(noGap, Anchor.AddMinutes(1), 2).Select(row => row.Status));
    }

    [Fact]
    public void MetadataIsGuessedFromTheFileName()
    {
        // Underscores become spaces and the year in brackets is taken, with everything after it
        // dropped; without a year nothing is cut, so 720p stays in the title.
        var guessed = MovieAutomationService.GuessMetadata("/media/Some_Film (2012) [1080p].mp4");
        Assert.Equal(("Some Film", 2012), (guessed.Title, guessed.Year));
        guessed = MovieAutomationService.GuessMetadata("/media/Home.Video.720p.mkv");
        Assert.Equal(("Home Video 720p", null), (guessed.Title, guessed.Year));
    }
}

public class NetworkOutputRuleTests
{
    [Fact]
    public void ValidateAcceptsUsableOutputs()
    {
        foreach (var url in new[] { "", "srt://10.0.0.5:9000?mode=caller", "udp://239.0.0.1:5000", "rtmp://live.example.com/app/key", "file:///tmp/out.ts" })
            Assert.True(NetworkOutputService.Validate(url).IsValid, url);
    }

    [Fact]
    public void ValidateRefusesIncompleteOutputs()
    {
        // Refused: no scheme, an http URL, UDP without a port, and RTMPS with an empty path.
        foreach (var url in new[] { "host:9000 please", "http://example.com/stream", "udp://239.0.0.1", "rtmps://live.example.com/" })
            Assert.False(NetworkOutputService.Validate(url).IsValid, url);
    }

    [Fact]
    public void BuiltUrlsParseBackIntoTheirParts()
    {
        foreach (var (protocol, port, path, key, latency) in new[] { ("SRT", 9000, "", "", 250), ("UDP", 5000, "", "", 120), ("RTMPS", 443, "live", "abc/def", 120), ("RTMP", 0, "app", "", 120) })
        {
            var url = NetworkOutputService.Build(protocol, " media.example.com ", port, path, key, latency, "");
            // Build trims the host, and Parse gives 120 latency for protocols other than SRT, so
            // each built URL parses back to exactly its inputs.
            Assert.Equal(new NetworkOutputService.OutputParts(protocol, "media.example.com", port, path, key, latency, url), NetworkOutputService.Parse(url));
            Assert.True(NetworkOutputService.Validate(url).IsValid, url);
        }
        // ffmpeg takes the SRT latency in microseconds.
        Assert.EndsWith("latency=250000", NetworkOutputService.Build("SRT", "h", 9000, "", "", 250, ""));
        // The padded http URL is trimmed and, not being an output scheme, parses as CUSTOM.
        Assert.Equal("CUSTOM", NetworkOutputService.Parse(NetworkOutputService.Build("CUSTOM", "", 0, "", "", 0, " http://x/y ")).Protocol);
    }
}

public class FfmpegTextFileRuleTests
{
    [Fact]
    public void TextReplacesTheFileAsUtf8WithoutMarkAndNeverEmpty()
    {
        var directory = Directory.CreateTempSubdirectory("tvcs-text-").FullName;
        var path = Path.Combine(directory, "live.txt");
        File.WriteAllText(path, "old text that is longer");
        FfmpegTextFile.Write(path, "Čas");
        // The old, longer text is gone, and the bytes are UTF-8 with no byte order mark.
        Assert.Equal(new UTF8Encoding(false).GetBytes("Čas"), File.ReadAllBytes(path));
        FfmpegTextFile.Write(path, "");
        // Empty text is written as a single space.
        Assert.Equal(" ", File.ReadAllText(path));
        // A single file in the folder means no temporary file is left behind.
        Assert.Single(Directory.GetFiles(directory));
    }
}
