namespace TVChannelStudio.App.Models;

public sealed class EncoderSettings
{
    public string EncoderMode { get; set; } = "Auto";
    public string VideoCodec { get; set; } = "h264_nvenc";
    public string VideoProfile { get; set; } = "high";
    public string Preset { get; set; } = "p4";
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int FramesPerSecond { get; set; } = 25;
    public int VideoBitrateKbps { get; set; } = 6000;
    public int GopSize { get; set; } = 50;
    public string PixelFormat { get; set; } = "yuv420p";
    public int GpuIndex { get; set; }
    public string ExtraVideoParameters { get; set; } = string.Empty;
    public string AudioCodec { get; set; } = "aac";
    public int AudioBitrateKbps { get; set; } = 192;
    public int AudioSampleRate { get; set; } = 48000;
    public int AudioChannels { get; set; } = 2;
}
