namespace TVChannelStudio.App.Models;

public sealed class ConfidenceMetrics
{
    public string Resolution { get; set; } = "--";
    public double Fps { get; set; }
    public int BitrateKbps { get; set; }
    public double LeftDb { get; set; } = -60;
    public double RightDb { get; set; } = -60;
    public double LeftPeakDb { get; set; } = -60;
    public double RightPeakDb { get; set; } = -60;
    public bool VideoActive { get; set; }
    public bool AudioActive { get; set; }
    public bool VideoFrozen { get; set; }
    public bool AudioSilenceDetected { get; set; }
    public string Warning { get; set; } = string.Empty;
    public DateTime LastVideoActivityUtc { get; set; }
    public DateTime LastAudioActivityUtc { get; set; }
}
