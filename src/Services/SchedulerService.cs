/*
 * Works out for a channel which schedule item comes next, which occurrences are due now, how items
 * fill a time window, and whether a proposed item overlaps others. GetDue reserves each due
 * occurrence under a key made of channel, item and start minute. The caller must then report it
 * through MarkCompleted or MarkFailed, so it is either remembered as done or released for another
 * try. Both key sets live as long as the service and are trimmed of keys older than a week.
 */
using System.Collections.Concurrent;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class SchedulerService
{
    /// <summary>
    /// Keys of finished occurrences, so they are never yielded again; only the keys matter, the
    /// byte values are unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _executed = new();
    /// <summary>
    /// Keys yielded by GetDue and not yet completed or failed; TryAdd on this set stops two callers
    /// from getting the same occurrence.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inProgress = new();

    /// <summary>
    /// Picks the enabled item with the earliest occurrence at or after now; past one-off items have
    /// none and are ignored, and ties keep schedule order because OrderBy is stable.
    /// </summary>
    public ScheduleItem? GetNext(Channel channel, DateTime now) => channel.Schedule
        .Where(x => x.Enabled)
        .Select(x => new { Item = x, Occurrence = NextOccurrence(x, now) })
        .Where(x => x.Occurrence.HasValue)
        .OrderBy(x => x.Occurrence)
        .Select(x => x.Item)
        .FirstOrDefault();

    /// <summary>
    /// This is a lazy iterator: Cleanup runs only once enumeration starts, and each yielded key is
    /// reserved as it is produced.
    /// </summary>
    public IEnumerable<ScheduledOccurrence> GetDue(Channel channel, DateTime now)
    {
        Cleanup(now);
        foreach (var candidate in channel.Schedule.Where(item => item.Enabled)
                     .Select(item => (Item: item, Occurrence: CurrentOccurrence(item, now)))
                     .Where(candidate => candidate.Occurrence.HasValue)
                     .OrderBy(candidate => candidate.Occurrence))
        {
            var (item, occurrence) = (candidate.Item, candidate.Occurrence!.Value);
            var age = now - occurrence;
            // Lets an interrupted occurrence that is set to resume pass the LastHandledOccurrence
            // check below.
            var resuming = item.WhenMissed == MissedScheduleAction.Resume
                && item.ActiveOccurrence == occurrence;
            // Drops repeats computed from before the item's first start, e.g. a daily item
            // starting tomorrow at 09:00, checked today at 10:00, gets today's 09:00, which is
            // earlier than StartTime.
            if (occurrence < item.StartTime || age < TimeSpan.Zero) continue;
            if (!resuming && item.LastHandledOccurrence == occurrence) continue;

            // Skip occurrences that fall into a daylight-saving gap.
            var localOccurrence = DateTime.SpecifyKind(occurrence, DateTimeKind.Unspecified);
            if (TimeZoneInfo.Local.IsInvalidTime(localOccurrence)) continue;

            // How late an occurrence may still start. Example: a Resume item lasting 45 minutes,
            // due at 20:00 and checked at 20:30, has age 30 minutes, under 45, so it is still
            // yielded.
            var allowance = item.WhenMissed switch
            {
                MissedScheduleAction.PlayLate => TimeSpan.FromMinutes(30),
                MissedScheduleAction.Resume when item.Duration > TimeSpan.Zero => item.Duration,
                _ => TimeSpan.FromMinutes(1)
            };
            if (age >= allowance) continue;
            // A resumed occurrence stops once its full duration has passed since the scheduled
            // start.
            if (resuming && age >= item.Duration) continue;

            var key = BuildKey(channel, item, occurrence);
            if (_executed.ContainsKey(key) || !_inProgress.TryAdd(key, 0)) continue;
            // Checked again after the reservation, so a completion that landed in between is seen.
            if (_executed.ContainsKey(key)) { _inProgress.TryRemove(key, out _); continue; }
            yield return new ScheduledOccurrence(item, occurrence, key);
        }
    }

    public void MarkCompleted(ScheduledOccurrence occurrence)
    {
        // The key is recorded as executed before it leaves the in-progress set, so it is never
        // briefly in neither set, where GetDue could yield it again.
        _executed[occurrence.Key] = 0;
        _inProgress.TryRemove(occurrence.Key, out _);
    }

    /// <summary>
    /// Only the reservation is released, so a later GetDue call can yield the occurrence again
    /// while it is still inside its allowance.
    /// </summary>
    public void MarkFailed(ScheduledOccurrence occurrence) =>
        _inProgress.TryRemove(occurrence.Key, out _);

    private void Cleanup(DateTime now)
    {
        // Scheduler keys end with yyyyMMddHHmm, so an ordinal comparison of that suffix orders them by time.
        var cutoff = now.AddDays(-7).ToString("yyyyMMddHHmm");
        // At most 250 keys are removed from each set per call; the rest go on later calls.
        foreach (var key in _executed.Keys.Where(k => string.CompareOrdinal(k[^12..], cutoff) < 0).Take(250).ToList()) _executed.TryRemove(key, out _);
        foreach (var key in _inProgress.Keys.Where(k => string.CompareOrdinal(k[^12..], cutoff) < 0).Take(250).ToList()) _inProgress.TryRemove(key, out _);
    }

    /// <summary>
    /// The key ends in the start time to the minute, which Cleanup depends on.
    /// </summary>
    private static string BuildKey(Channel channel, ScheduleItem item, DateTime occurrence) =>
        $"{channel.Id:N}:{item.Id:N}:{occurrence:yyyyMMddHHmm}";

    /// <summary>
    /// Returns the latest occurrence at or before now. Weekly example: start Monday 18:00, now
    /// Wednesday 10:00 gives distance (3-1+7)%7 = 2, so Monday 18:00 of this week. A one-off item
    /// returns StartTime even if it is in the future, and GetDue drops it on its negative age.
    /// </summary>
    private static DateTime? CurrentOccurrence(ScheduleItem item, DateTime now)
    {
        if (item.RepeatDaily)
        {
            var occurrence = now.Date + item.StartTime.TimeOfDay;
            return occurrence <= now ? occurrence : occurrence.AddDays(-1);
        }
        if (item.RepeatWeekly)
        {
            var distance = ((int)now.DayOfWeek - (int)item.StartTime.DayOfWeek + 7) % 7;
            var occurrence = now.Date.AddDays(-distance) + item.StartTime.TimeOfDay;
            return occurrence <= now ? occurrence : occurrence.AddDays(-7);
        }
        return item.StartTime;
    }

    /// <summary>
    /// Returns every slot overlapping the window from "from" to "until", sorted by start; a zero or
    /// negative duration counts as one minute.
    /// </summary>
    public static IReadOnlyList<ScheduleSlot> GetTimeline(IEnumerable<ScheduleItem> items, DateTime from, DateTime until)
    {
        var slots = new List<ScheduleSlot>();
        foreach (var item in items.Where(item => item.Enabled))
        {
            var duration = item.Duration > TimeSpan.Zero ? item.Duration : TimeSpan.FromMinutes(1);
            // A repeated item may have started earlier and still occupy this window. Count one interval back.
            var occurrence = NextOccurrence(item, from - duration);
            while (occurrence.HasValue)
            {
                var start = occurrence.Value;
                if (start >= until) break;
                var end = start + duration;
                // A slot ending exactly at "from" is left out, because end must be strictly later.
                if (end > from) slots.Add(new ScheduleSlot(item, start, end));
                if (!item.RepeatDaily && !item.RepeatWeekly) break;
                occurrence = start.AddDays(item.RepeatDaily ? 1 : 7);
            }
        }
        return slots.OrderBy(slot => slot.Start).ToList();
    }

    /// <summary>
    /// Each anchor date is scanned over eight days: today, the proposed start, and every future
    /// one-off start. The first overlapping slot of another enabled item is returned, or null if
    /// none.
    /// </summary>
    public static ScheduleSlot? FindConflict(ScheduleItem proposed, IEnumerable<ScheduleItem> existing, DateTime now)
    {
        if (!proposed.Enabled) return null;
        var others = existing.Where(item => item.Id != proposed.Id && item.Enabled).ToArray();
        var alignedStarts = others.Where(item => !item.RepeatDaily && !item.RepeatWeekly)
            .Select(item => item.StartTime)
            .Append(proposed.StartTime)
            .Append(now)
            .Where(time => time >= now)
            .Select(time => time.Date)
            .Distinct();
        foreach (var anchor in alignedStarts)
        {
            // Eight days guarantees at least one anchored recurrence from every competing family.
            var slots = GetTimeline(others, anchor, anchor.AddDays(8));
            foreach (var occurrence in GetTimeline([proposed], anchor, anchor.AddDays(8)))
            {
                // Overlap is half-open, so back-to-back slots, one ending at 10:00 and the next
                // starting at 10:00, don't conflict.
                var conflict = slots.FirstOrDefault(other => other.Start < occurrence.End && occurrence.Start < other.End);
                if (conflict != null) return conflict;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first occurrence at or after now, or null for a past one-off item. Daily
    /// example: start 08:00 some earlier day, now 09:30 gives today 08:00, which is before now, so
    /// tomorrow 08:00.
    /// </summary>
    private static DateTime? NextOccurrence(ScheduleItem item, DateTime now)
    {
        if (item.StartTime >= now) return item.StartTime;
        if (item.RepeatDaily)
        {
            var candidate = now.Date + item.StartTime.TimeOfDay;
            return candidate >= now ? candidate : candidate.AddDays(1);
        }
        if (item.RepeatWeekly)
        {
            var days = ((int)item.StartTime.DayOfWeek - (int)now.DayOfWeek + 7) % 7;
            var candidate = now.Date.AddDays(days) + item.StartTime.TimeOfDay;
            return candidate >= now ? candidate : candidate.AddDays(7);
        }
        return null;
    }
}

/// <summary>
/// Carries the reservation key, so MarkCompleted and MarkFailed act on the exact entry GetDue
/// added.
/// </summary>
public sealed record ScheduledOccurrence(ScheduleItem Item, DateTime Occurrence, string Key);
