namespace TVChannelStudio.App.Models;

/// <summary>
/// A named set of encoder settings; the channel's active profile is copied into its Encoder.
/// </summary>
public sealed class TranscodingProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string EncoderMode { get; set; } = "Auto";
    public string VideoCodec { get; set; } = "h264_nvenc";
    public string Preset { get; set; } = "p4";
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public int FramesPerSecond { get; set; } = 25;
    public int VideoBitrateKbps { get; set; } = 6000;
    public int GopSize { get; set; } = 50;
    public string PixelFormat { get; set; } = "yuv420p";
    public string AudioCodec { get; set; } = "aac";
    public int AudioSampleRate { get; set; } = 48000;
    public int AudioChannels { get; set; } = 2;
    public int AudioBitrateKbps { get; set; } = 192;
    public bool HardwareAccelerationEnabled { get; set; } = true;
    public string HardwareAcceleration { get; set; } = "auto";
    public int GpuIndex { get; set; }
    public string ExtraVideoParameters { get; set; } = string.Empty;

    public static TranscodingProfile FromEncoder(EncoderSettings encoder, string name) => new()
    {
        Name = name,
        EncoderMode = encoder.EncoderMode,
        VideoCodec = encoder.VideoCodec,
        Preset = encoder.Preset,
        Width = encoder.Width,
        Height = encoder.Height,
        FramesPerSecond = encoder.FramesPerSecond,
        VideoBitrateKbps = encoder.VideoBitrateKbps,
        GopSize = encoder.GopSize,
        PixelFormat = encoder.PixelFormat,
        AudioCodec = encoder.AudioCodec,
        AudioSampleRate = encoder.AudioSampleRate,
        AudioChannels = encoder.AudioChannels,
        AudioBitrateKbps = encoder.AudioBitrateKbps,
        HardwareAccelerationEnabled = !string.Equals(encoder.EncoderMode, "CPU", StringComparison.OrdinalIgnoreCase),
        GpuIndex = encoder.GpuIndex,
        ExtraVideoParameters = encoder.ExtraVideoParameters
    };

    /// <summary>
    /// A copy under a new id and name.
    /// </summary>
    public TranscodingProfile Clone(string name)
    {
        var copy = (TranscodingProfile)MemberwiseClone();
        copy.Id = Guid.NewGuid();
        copy.Name = name;
        return copy;
    }
}
