namespace TVChannelStudio.App.Models;

public sealed class AppSettings
{
    public string FfmpegPath { get; set; } = string.Empty;
    public string FfprobePath { get; set; } = string.Empty;
    public bool AutoStartChannels { get; set; }
    public bool StartWithWindows { get; set; }
    public string Language { get; set; } = "English";
    public int GpuWarningPercent { get; set; } = 75;
    public int GpuCriticalPercent { get; set; } = 90;
    public int VramWarningPercent { get; set; } = 85;
    public string? IptvPublicHost { get; set; }
    public string? IptvPullToken { get; set; }
    public string LicenseServerUrl { get; set; } = "http://127.0.0.1:8790/";
}
