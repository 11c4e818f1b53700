using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.Tests;

public class EngineTests
{
    private static Channel SmallChannel(params string[] files)
    {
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
        var engine = new ChannelEngineService(logs, id => Path.Combine(TestMedia.Root, $"live-{id:N}.txt"));
        var channel = SmallChannel(TestMedia.Clip("first.mp4", 2), TestMedia.Clip("second.mp4", 2));
        var played = new List<string>();
        engine.CurrentItemChanged += c => { lock (played) played.Add(c.CurrentVideo); };
        await engine.StartAsync(channel, new AppSettings());
        Assert.True(engine.IsRunning(channel.Id));
        while (engine.IsRunning(channel.Id)) await Task.Delay(100);
        Assert.Equal(["first.mp4", "second.mp4"], played);
        Assert.Equal("Stopped", channel.Status);
        Assert.Contains("PLAYLIST FINISHED", logs.ReadChannelRecent(channel.Name));
    }
}
