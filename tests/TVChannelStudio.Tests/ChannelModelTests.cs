/*
 * Checks how a Channel repairs itself: each test builds one from JSON or in memory, calls
 * NormalizeLegacyData, EnsureTranscodingProfiles or ApplyActiveProfile, and asserts the resulting
 * sections, profile list, active profile and encoder values.
 */
using System.Text.Json;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.Tests;

/// <summary>
/// The rules of the Channel model: legacy data, transcoding profiles and the active profile.
/// </summary>
public class ChannelModelTests
{
    [Fact]
    public void LegacyChannelGetsItsMissingSectionsAndAProfile()
    {
        // Every section is an explicit null, so the test shows that normalising replaces each one,
        // and with no profiles the encoder size becomes the new profile's size.
        var channel = JsonSerializer.Deserialize<Channel>("""{"Name":"Old","Encoder":{"Width":1280,"Height":720},"Overlay":null,"Playlist":null,"Schedule":null,"TranscodingProfiles":null,"MovieAutomation":null}""")!;
        channel.NormalizeLegacyData();
        Assert.NotNull(channel.Overlay);
        Assert.Empty(channel.Playlist);
        Assert.Empty(channel.Schedule);
        Assert.NotNull(channel.MovieAutomation);
        var profile = Assert.Single(channel.TranscodingProfiles);
        Assert.Equal(("Default NVENC", 1280, 720), (profile.Name, profile.Width, profile.Height));
        Assert.Same(profile, channel.ActiveProfile);
    }

    [Fact]
    public void UnknownActiveProfilePointsAtTheFirst()
    {
        // A fresh Guid matches neither profile, so the active one falls back to the first without
        // any profile being added or removed.
        var channel = new Channel { TranscodingProfiles = [new() { Name = "First" }, new() { Name = "Second" }], ActiveTranscodingProfileId = Guid.NewGuid() };
        channel.EnsureTranscodingProfiles();
        Assert.Equal(2, channel.TranscodingProfiles.Count);
        Assert.Equal("First", channel.ActiveProfile?.Name);
    }

    [Fact]
    public void ActiveProfileIsCopiedIntoTheEncoder()
    {
        var channel = new Channel { TranscodingProfiles = [new() { Name = "First" }, new() { Name = "Second", Width = 640, Height = 360, VideoBitrateKbps = 900, AudioCodec = "mp3" }] };
        channel.ActiveTranscodingProfileId = channel.TranscodingProfiles[1].Id;
        channel.ApplyActiveProfile();
        Assert.Equal((640, 360, 900, "mp3"), (channel.Encoder.Width, channel.Encoder.Height, channel.Encoder.VideoBitrateKbps, channel.Encoder.AudioCodec));
        // Only the size, video bitrate and audio codec are set here; the 25 fps in the text is not
        // set by this test.
        Assert.Equal("640x360 @ 25 fps", channel.ResolutionText);
    }
}
