namespace TVChannelStudio.App.Models;

/// <summary>
/// One segment of the movie loop: the movie itself or the waiting screen before its next start.
/// </summary>
public sealed class MovieLoopScheduleRow
{
    public DateTime StartTime { get; init; }
    public string Type { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public TimeSpan DurationValue { get; init; }
    public string Status { get; init; } = string.Empty;
}
