namespace TVChannelStudio.App.Models;

public sealed class AudioControlSettings
{
    public bool Muted { get; set; }
    public double GainDb { get; set; }
    public bool NormalizeLoudness { get; set; }
    public string ChannelMode { get; set; } = "Stereo";
}
