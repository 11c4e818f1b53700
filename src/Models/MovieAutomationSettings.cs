/*
 * Holds mutable settings for movie automation: the source file, descriptive metadata, a local
 * start anchor with a repeat interval, and on/off switches for automatic metadata, poster, EPG,
 * waiting screen and countdown.
 */
namespace TVChannelStudio.App.Models;

public sealed class MovieAutomationSettings
{
    public bool Enabled { get; set; }
    public string MovieFilePath { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Genre { get; set; } = "Movie";
    /// <summary>
    /// Null means no year is known, which is distinct from zero.
    /// </summary>
    public int? Year { get; set; }
    public double DurationSeconds { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime? AnchorStartLocal { get; set; }
    /// <summary>
    /// Defaults to 180 minutes; no range is enforced here, so zero or negative values are accepted.
    /// </summary>
    public int RepeatIntervalMinutes { get; set; } = 180;
    public bool AutoMetadata { get; set; } = true;
    public bool AutoPoster { get; set; } = true;
    public bool AutoEpg { get; set; } = true;
    public bool WaitingScreenEnabled { get; set; } = true;
    public bool CountdownEnabled { get; set; } = true;
    public string PreviewImagePath { get; set; } = string.Empty;
}
