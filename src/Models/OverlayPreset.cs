namespace TVChannelStudio.App.Models;

/// <summary>
/// Logo and ticker settings: the channel's live overlay, and the named presets saved beside it.
/// </summary>
public sealed class OverlayPreset
{
    public string Name { get; set; } = string.Empty;
    public bool LogoEnabled { get; set; }
    public string LogoPath { get; set; } = string.Empty;
    public int LogoWidth { get; set; } = 220;
    public double LogoOpacity { get; set; } = 1;
    public string LogoPosition { get; set; } = "TopRight";
    public bool TickerEnabled { get; set; }
    public string TickerText { get; set; } = string.Empty;
    public int TickerSpeed { get; set; } = 120;
    public int TickerFontSize { get; set; } = 36;
    public string TickerFontFamily { get; set; } = "Arial";
    public string TickerFontColor { get; set; } = "White";
}
