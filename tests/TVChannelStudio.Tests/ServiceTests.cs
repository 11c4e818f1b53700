/*
 * Checks that the app's services round-trip data through the program's data folder. Channels,
 * settings and logs are written by one service instance and read back by a new one, so only what
 * reached disk can pass. The probe tests run ffprobe at the bundled path against a generated clip
 * and against a text file. TestMedia's module initializer sets the data folder and links the
 * ffmpeg binaries before any test runs, so these tests depend on it.
 */
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.Tests;

/// <summary>
/// The storage, logging, device id, settings and probe services, each as the program uses it; the
/// data folder is TestMedia's temporary one.
/// </summary>
public class ServiceTests
{
    [Fact(Timeout = 20000)]
    public async Task ChannelsComeBackFromChannelsJson()
    {
        var channel = new Channel { Name = "Stored", OutputUrl = "udp://127.0.0.1:5000" };
        channel.Playlist.Add(new PlaylistItem { FilePath = "/media/a.mp4", Duration = TimeSpan.FromSeconds(42), Order = 0 });
        channel.TranscodingProfiles.Add(new TranscodingProfile { Name = "Small", Width = 640, Height = 360 });
        // The ActiveProfile assertion below checks that this id survives saving and still resolves
        // to the 640-wide profile.
        channel.ActiveTranscodingProfileId = channel.TranscodingProfiles[0].Id;
        await new ChannelStorageService().SaveAsync([channel]);
        var loaded = Assert.Single(await new ChannelStorageService().LoadAsync());
        Assert.Equal(channel.Id, loaded.Id);
        Assert.Equal("udp://127.0.0.1:5000", loaded.OutputUrl);
        Assert.Equal(("/media/a.mp4", TimeSpan.FromSeconds(42)), (loaded.Playlist[0].FilePath, loaded.Playlist[0].Duration));
        Assert.Equal(640, loaded.ActiveProfile?.Width);
    }

    [Fact(Timeout = 20000)]
    public async Task ChannelLogIsReadBackWithoutOtherChannels()
    {
        var logs = new LoggingService();
        // Six hex characters from a new GUID make the name unique per run, so log lines left by
        // earlier runs cannot match it.
        var name = "Log " + Guid.NewGuid().ToString("N")[..6];
        await logs.WriteAsync(name, "own line");
        // This second channel's name begins with the first one's, so reading by name must not
        // match on a mere prefix.
        await logs.WriteAsync(name + "-Extra", "other channel's line");
        var text = new LoggingService().ReadChannelRecent(name);
        Assert.Contains("own line", text);
        Assert.DoesNotContain("other channel's line", text);
    }

    [Fact]
    public void DeviceIdIsStable()
    {
        var id = new DeviceIdService().GetDeviceId();
        // The id must be TVCS- followed by four groups of eight uppercase hex digits, and a second
        // instance must return the same id.
        Assert.Matches("^TVCS-[0-9A-F]{8}(-[0-9A-F]{8}){3}$", id);
        Assert.Equal(id, new DeviceIdService().GetDeviceId());
    }

    [Fact(Timeout = 20000)]
    public async Task SettingsComeBackWithTheBundledFfmpeg()
    {
        // The saved paths point elsewhere; loading must keep the language but report the bundled
        // ffmpeg and ffprobe paths.
        await new AppSettingsService().SaveAsync(new AppSettings { Language = "Deutsch", FfmpegPath = "/old/ffmpeg.exe", FfprobePath = "/old/ffprobe.exe" });
        var settings = await new AppSettingsService().LoadAsync();
        Assert.Equal("Deutsch", settings.Language);
        Assert.Equal((BundledFfmpegPaths.FfmpegPath, BundledFfmpegPaths.FfprobePath), (settings.FfmpegPath, settings.FfprobePath));
    }

    [Fact(Timeout = 30000)]
    public async Task ProbeReadsTheClip()
    {
        // The clip is one second of 320x180 H.264 video with AAC audio, made by TestMedia.
        var info = await new FfprobeService().GetMediaInfoAsync(BundledFfmpegPaths.FfprobePath, TestMedia.Clip("probe.mp4", 1));
        Assert.True(info.IsValid, info.Error);
        Assert.Equal((true, true, "h264", "aac", 320, 180), (info.HasVideo, info.HasAudio, info.VideoCodec, info.AudioCodec, info.Width, info.Height));
        // The range of 0.9 to 1.2 seconds leaves slack around the requested one second.
        Assert.InRange(info.Duration.TotalSeconds, 0.9, 1.2);
    }

    [Fact(Timeout = 20000)]
    public async Task ProbeRefusesAFileWithoutMedia()
    {
        var path = Path.Combine(TestMedia.Root, "not-media.mp4");
        // This is plain text under an .mp4 name, so the probe must reject it by its content and
        // return an error message.
        await File.WriteAllTextAsync(path, "not a video");
        var info = await new FfprobeService().GetMediaInfoAsync(BundledFfmpegPaths.FfprobePath, path);
        Assert.False(info.IsValid);
        Assert.False(string.IsNullOrWhiteSpace(info.Error));
    }
}
