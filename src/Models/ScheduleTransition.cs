namespace TVChannelStudio.App.Models;

public enum ScheduleTransition
{
    Interrupt,
    AfterCurrent
}
