/*
 * Describes where a repeating movie schedule stands at one moment: its phase, cycle and segment
 * boundaries, the next movie start and the offset into the movie.
 */
namespace TVChannelStudio.App.Models;

public enum MovieLoopPhase
{
    Movie,
    Waiting,
    /// <summary>
    /// Alias that shares Movie's underlying value, so the enum has only two distinct values.
    /// </summary>
    MoviePlayback = Movie
}

public sealed class MovieLoopRuntimePlan
{
    public MovieLoopPhase Phase { get; init; }
    public DateTime CycleStartLocal { get; init; }
    public DateTime SegmentEndLocal { get; init; }
    public DateTime NextMovieStartLocal { get; init; }
    public TimeSpan MovieOffset { get; init; }
}
