/*
 * Groups four display strings for a waiting screen; they can only be set at initialization, and
 * each is empty unless given.
 */
namespace TVChannelStudio.App.Models;

public sealed class MovieWaitingScreenContent
{
    public string Information { get; init; } = string.Empty;
    public string Timing { get; init; } = string.Empty;
    public string NextStart { get; init; } = string.Empty;
    public string Countdown { get; init; } = string.Empty;
}
