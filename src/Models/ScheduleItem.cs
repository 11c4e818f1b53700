namespace TVChannelStudio.App.Models;

public sealed class ScheduleItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public TimeSpan Duration { get; set; }
    public bool Enabled { get; set; } = true;
    public bool RepeatDaily { get; set; }
    public bool RepeatWeekly { get; set; }
    public ScheduleTransition Transition { get; set; }
    public MissedScheduleAction WhenMissed { get; set; }
    public DateTime? ActiveOccurrence { get; set; }
    public DateTime? LastHandledOccurrence { get; set; }
}
