namespace TVChannelStudio.App.Models;

public sealed record ScheduleSlot(ScheduleItem Item, DateTime Start, DateTime End);
