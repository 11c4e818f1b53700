/*
 * Runs ChannelEngineService end to end on short generated clips and checks what goes on air, in
 * what order, and how the channel ends. Tests observe the engine through CurrentItemChanged,
 * ScheduledItemFinished, the channel status and the channel log, and they wait either by polling
 * IsRunning or on the task that Watch completes. The port server, confidence monitor and ticker
 * file are checked against a running channel. Each test that starts a channel either stops it or
 * waits until its playlist ends by itself.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.Tests;

public class EngineTests
{
    /// <summary>
    /// Builds a non-looping channel with a 320x180 encoder, one profile copied from that encoder,
    /// and one 2-second playlist item per file in the given order, so the playlist ends on its own
    /// unless a test sets LoopPlaylist.
    /// </summary>
    private static Channel SmallChannel(params string[] files)
    {
        // Six hex characters of a new Guid keep channel names apart, since the logs are read back
        // by channel name.
        var channel = new Channel { Name = "Engine " + Guid.NewGuid().ToString("N")[..6], LoopPlaylist = false };
        channel.Encoder.Width = 320;
        channel.Encoder.Height = 180;
        channel.Encoder.VideoBitrateKbps = 800;
        channel.Encoder.AudioBitrateKbps = 96;
        channel.TranscodingProfiles.Add(TranscodingProfile.FromEncoder(channel.Encoder, "Test"));
        for (var index = 0; index < files.Length; index++)
            channel.Playlist.Add(new PlaylistItem { FilePath = files[index], Order = index, Duration = TimeSpan.FromSeconds(2) });
        channel.NormalizeLegacyData();
        return channel;
    }

    [Fact(Timeout = 60000)]
    public async Task PlaysThePlaylistInOrderAndStops()
    {
        var logs = new LoggingService();
        // The second argument maps a channel id to a per-channel text file path under the test
        // media folder.
        var engine = new ChannelEngineService(logs, id => Path.Combine(TestMedia.Root, $"live-{id:N}.txt"));
        var channel = SmallChannel(TestMedia.Clip("first.mp4", 2), TestMedia.Clip("second.mp4", 2));
        var played = new List<string>();
        engine.CurrentItemChanged += c => { lock (played) played.Add(c.CurrentVideo); };
        await engine.StartAsync(channel, new AppSettings());
        Assert.True(engine.IsRunning(channel.Id));
        while (engine.IsRunning(channel.Id)) await Task.Delay(100);
        // CurrentVideo holds the file name, not the full path, as the asserted names show.
        Assert.Equal(["first.mp4", "second.mp4"], played);
        Assert.Equal("Stopped", channel.Status);
        Assert.Contains("PLAYLIST FINISHED", logs.ReadChannelRecent(channel.Name));
    }

    /// <summary>
    /// There are two cases: a 2-second clip with video but no audio, and one with audio but no
    /// video; each is followed by a 1-second clip that must still play.
    /// </summary>
    [Theory(Timeout = 60000)]
    [InlineData("silent.mp4", false, true)]
    [InlineData("tone.m4a", true, false)]
    public async Task AnItemWithoutAudioOrWithoutVideoEndsAndThePlaylistGoesOn(string name, bool audio, bool video)
    {
        var logs = new LoggingService();
        var engine = Engine(logs);
        var channel = SmallChannel(TestMedia.Clip(name, 2, audio, video), TestMedia.Clip("after-" + name + ".mp4", 1));
        // The reached task is discarded; the test waits for the engine to stop instead.
        var (played, _) = Watch(engine, 2);
        await engine.StartAsync(channel, new AppSettings());
        while (engine.IsRunning(channel.Id)) await Task.Delay(100);
        Assert.Equal([name, "after-" + name + ".mp4"], played);
        Assert.Contains("PLAYLIST FINISHED", logs.ReadChannelRecent(channel.Name));
    }

    private static ChannelEngineService Engine(LoggingService logs) =>
        new(logs, id => Path.Combine(TestMedia.Root, $"live-{id:N}.txt"));

    /// <summary>
    /// Collects the names of the items that go on air and completes once count of them have.
    /// </summary>
    private static (List<string> Played, Task Reached) Watch(ChannelEngineService engine, int count)
    {
        var played = new List<string>();
        // Continuations run asynchronously so the awaiting test does not resume inside the handler
        // while the lock is held; later items are still appended, which is why tests compare only
        // the first ones with Take.
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.CurrentItemChanged += c => { lock (played) { played.Add(c.CurrentVideo); if (played.Count == count) reached.TrySetResult(); } };
        return (played, reached.Task);
    }

    [Fact(Timeout = 60000)]
    public async Task LoopsThePlaylistBackToTheFirstItemUntilStopped()
    {
        var logs = new LoggingService();
        var engine = Engine(logs);
        var channel = SmallChannel(TestMedia.Clip("loop-a.mp4", 1), TestMedia.Clip("loop-b.mp4", 1));
        // With looping on, the third item on air can only be loop-a again, after loop-b.
        channel.LoopPlaylist = true;
        var (played, wrapped) = Watch(engine, 3);
        await engine.StartAsync(channel, new AppSettings());
        await wrapped;
        await engine.StopAsync(channel);
        Assert.False(engine.IsRunning(channel.Id));
        Assert.Equal(["loop-a.mp4", "loop-b.mp4", "loop-a.mp4"], played.Take(3));
        Assert.Equal("Stopped", channel.Status);
        Assert.Contains("Channel stopped.", logs.ReadChannelRecent(channel.Name));
    }

    [Fact(Timeout = 60000)]
    public async Task ADueScheduledItemInterruptsThePlaylistWhichThenResumes()
    {
        var engine = Engine(new LoggingService());
        var settings = new AppSettings();
        var channel = SmallChannel(TestMedia.Clip("regular.mp4", 2));
        channel.LoopPlaylist = true;
        // StartTime is now, so the item is already due when GetDue runs below.
        channel.Schedule.Add(new ScheduleItem { Title = "News", FilePath = TestMedia.Clip("news.mp4", 1), StartTime = DateTime.Now, Duration = TimeSpan.FromSeconds(1) });
        var (played, resumed) = Watch(engine, 3);
        var finished = new TaskCompletionSource<PlaylistItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        engine.ScheduledItemFinished += (_, item) => finished.TrySetResult(item);
        await engine.StartAsync(channel, settings);

        // As MainWindow dispatches a due program: TryStart(channel, scheduledItem, restartRunning)
        // stops the running playlist and starts the engine with the scheduled item.
        var scheduler = new SchedulerService();
        var due = Assert.Single(scheduler.GetDue(channel, DateTime.Now));
        // A new PlaylistItem carries the scheduled file, and the engine must hand this same object
        // back through ScheduledItemFinished.
        var scheduled = new PlaylistItem { FilePath = due.Item.FilePath, Duration = due.Item.Duration };
        await engine.StopAsync(channel);
        await engine.StartAsync(channel, settings, scheduled);
        Assert.Same(scheduled, await finished.Task);
        // Marking the occurrence completed keeps GetDue from returning it again at the final
        // assert.
        scheduler.MarkCompleted(due);
        // The test never restarts the playlist, so a third item means the engine went back to
        // regular.mp4 by itself after the news.
        await resumed;
        await engine.StopAsync(channel);
        Assert.Equal(["regular.mp4", "news.mp4", "regular.mp4"], played.Take(3));
        Assert.Empty(scheduler.GetDue(channel, DateTime.Now));
    }

    [Fact(Timeout = 60000)]
    public async Task ThePortServerServesTheRunningChannelToAPullingClient()
    {
        var engine = Engine(new LoggingService());
        var settings = new AppSettings();
        var channel = SmallChannel(TestMedia.Clip("served.mp4", 2));
        channel.LoopPlaylist = true;
        // Picks an available port for the port server, starting from 9000.
        channel.NetworkPort = ChannelPortServerService.GetNextAvailablePort(9000, null);
        // The port server is started before the engine, and the finally block stops both even when
        // an assert fails.
        Assert.True(ChannelPortServerService.TryStart(channel.Id, channel.NetworkPort, settings.IptvPullToken, channel.Name));
        try
        {
            await engine.StartAsync(channel, settings);
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, channel.NetworkPort);
            var stream = client.GetStream();
            // A minimal HTTP/1.1 GET, as a pulling client would send it.
            await stream.WriteAsync("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8.ToArray());
            var received = new List<byte>();
            var buffer = new byte[4096];
            int end;
            // Reads until the header terminator has arrived and at least 376 bytes follow it,
            // which is two 188-byte transport stream packets.
            while ((end = Encoding.ASCII.GetString(received.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0 || received.Count < end + 4 + 376)
                received.AddRange(buffer.AsSpan(0, await stream.ReadAsync(buffer)).ToArray());
            Assert.StartsWith("HTTP/1.1 200 OK", Encoding.ASCII.GetString(received.ToArray()));
            // 0x47 is the MPEG transport stream sync byte that opens each 188-byte packet, so the
            // body starts on a packet boundary.
            Assert.Equal(0x47, received[end + 4]);
            Assert.Equal(0x47, received[end + 4 + 188]);
        }
        finally
        {
            await engine.StopAsync(channel);
            ChannelPortServerService.Stop(channel.Id);
        }
    }

    [Fact(Timeout = 60000)]
    public async Task TheConfidenceMonitorMeasuresARunningChannel()
    {
        var engine = Engine(new LoggingService());
        var settings = new AppSettings();
        var channel = SmallChannel(TestMedia.Clip("measured.mp4", 2));
        channel.LoopPlaylist = true;
        channel.ConfidenceMonitorEnabled = true;
        await engine.StartAsync(channel, settings);
        using var monitor = new ConfidenceMonitorService();
        // The monitor reads the engine's health URL for this channel, not the clip file.
        monitor.Start(settings.FfmpegPath, engine.GetHealthMonitorUrl(channel.Id));
        ConfidenceMetrics metrics;
        while (!(metrics = monitor.Snapshot()).VideoActive || !metrics.AudioActive || metrics.LeftDb <= -60) await Task.Delay(200);
        await engine.StopAsync(channel);
        // 320x180 comes from SmallChannel's encoder; the loop above only ended once video, audio
        // and a left level above -60 dB were all seen.
        Assert.Equal("320x180", metrics.Resolution);
        Assert.Equal(25, metrics.Fps);
        Assert.Equal("Video and audio present", metrics.Warning);
    }

    [Fact(Timeout = 60000)]
    public async Task TheConfidenceMonitorReadsTheBitrateOfItsInput()
    {
        using var monitor = new ConfidenceMonitorService();
        // Here the monitor reads a clip file directly; the test passes once any nonzero bitrate is
        // reported and fails only by its timeout.
        monitor.Start(BundledFfmpegPaths.FfmpegPath, TestMedia.Clip("bitrate.mp4", 2));
        while (monitor.Snapshot().BitrateKbps == 0) await Task.Delay(100);
    }

    [Fact(Timeout = 60000)]
    public async Task LiveTextAppliedWhileRunningReachesTheTickerFile()
    {
        var engine = new ChannelEngineService(new LoggingService());
        var channel = SmallChannel(TestMedia.Clip("ticker.mp4", 2));
        channel.LoopPlaylist = true;
        channel.Overlay.TickerEnabled = true;
        channel.Overlay.TickerText = "First headline";
        await engine.StartAsync(channel, new AppSettings());
        var path = ChannelEngineService.GetLiveTextFilePath(channel.Id);
        Assert.Equal("First headline", File.ReadAllText(path));
        channel.Overlay.TickerText = "Second headline";
        // Rewriting the file while the channel runs must not stop it, which the next assert
        // checks.
        ChannelEngineService.UpdateLiveTextFile(channel);
        Assert.Equal("Second headline", File.ReadAllText(path));
        Assert.True(engine.IsRunning(channel.Id));
        await engine.StopAsync(channel);
    }

    [Fact(Timeout = 60000)]
    public async Task AnItemThatCannotStartIsReplacedByTheEmergencyFallback()
    {
        var logs = new LoggingService();
        var engine = Engine(logs);
        var broken = Path.Combine(TestMedia.Root, "broken.mp4");
        File.WriteAllText(broken, "not a video");
        var channel = SmallChannel(broken);
        channel.EmergencyFallbackEnabled = true;
        channel.EmergencyFallbackPath = TestMedia.Clip("fallback.mp4", 1);
        var (played, _) = Watch(engine, 1);
        await engine.StartAsync(channel, new AppSettings());
        while (engine.IsRunning(channel.Id)) await Task.Delay(100);
        // Only the fallback's name goes on air; the broken item is never reported.
        Assert.Equal(["fallback.mp4"], played);
        Assert.Contains("EMERGENCY FALLBACK: broken.mp4 could not start.", logs.ReadChannelRecent(channel.Name));
        Assert.Equal("Stopped", channel.Status);
    }

    [Fact(Timeout = 30000)]
    public async Task ReportsNoGpuWithoutNvidiaSmi()
    {
        // Passes on a machine without nvidia-smi, where detection yields no GPUs.
        Assert.Empty(await new NvidiaGpuService().DetectAsync());
    }
}
