namespace TVChannelStudio.App.Models;

public enum MissedScheduleAction
{
    Skip,
    PlayLate,
    Resume
}
