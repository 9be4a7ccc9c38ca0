/*
 * Works out which announcement schedules are due at a given moment and when the next one falls,
 * using only the schedule fields and the time passed in, with no state of its own. FixedTime
 * schedules fire once per day in a two-minute slot. Every other non-distributed kind repeats by
 * IntervalMinutes from LastRunAt. Both kinds are limited to the chosen weekdays, a half-open daily
 * window and its breaks. Distributed schedules are never due and have no next occurrence.
 */
namespace CalleVia.Core;

public sealed class SchedulePlanner
{
    public IReadOnlyList<AnnouncementSchedule> GetDue(DateTimeOffset now, IReadOnlyList<AnnouncementSchedule> schedules)
        => schedules.Where(schedule => IsDue(now, schedule)).ToList();

    /// <summary>
    /// Returns the earliest next occurrence among active schedules, or null when none has one.
    /// </summary>
    public DateTimeOffset? GetNextDue(DateTimeOffset now, IReadOnlyList<AnnouncementSchedule> schedules)
        => schedules.Where(schedule => schedule.IsActive)
            .Select(schedule => NextOccurrence(now, schedule))
            .Where(candidate => candidate.HasValue)
            .Min();

    /// <summary>
    /// Próxima ocorrência de UMA agenda.
    /// </summary>
    public DateTimeOffset? GetNextDue(DateTimeOffset now, AnnouncementSchedule schedule)
        => schedule.IsActive ? NextOccurrence(now, schedule) : null;

    public bool IsDue(DateTimeOffset now, AnnouncementSchedule schedule)
    {
        // A distribuição criada em lote nunca é "due" isolada.
        if (!schedule.IsActive || schedule.Kind == ScheduleKind.Distributed || !IncludesDay(schedule.Days, now.DayOfWeek))
        {
            return false;
        }
        // Minutes since midnight, for example 14:05 gives 845. The window includes its start and
        // excludes its end.
        var minutes = now.Hour * 60 + now.Minute;
        if (minutes < schedule.WindowStartMinutes || minutes >= schedule.WindowEndMinutes || schedule.IsInBreak(minutes))
        {
            return false;
        }
        if (schedule.Kind == ScheduleKind.FixedTime)
        {
            var scheduled = schedule.FixedTimeMinutes!.Value;
            var ran = schedule.LastRunAt is { } last && last.ToLocalTime().Date == now.Date;
            // Example: FixedTimeMinutes 600 is due at 10:00 and 10:01 but not at 10:02, and not at
            // all once LastRunAt falls on the same local date.
            return !ran && minutes >= scheduled && minutes < scheduled + 2;
        }
        // Example: IntervalMinutes 30 and a last run at 09:10 today makes it due from 09:40. A
        // first run, or a last run on another day, is due at once inside the window.
        return schedule.LastRunAt is not { } lastRun || lastRun.ToLocalTime().Date != now.Date
            || now - lastRun.ToLocalTime() >= TimeSpan.FromMinutes(schedule.IntervalMinutes!.Value);
    }

    private static DateTimeOffset? NextOccurrence(DateTimeOffset now, AnnouncementSchedule schedule)
    {
        // Distribuída não tem próxima ocorrência própria.
        if (schedule.Kind == ScheduleKind.Distributed)
        {
            return null;
        }
        // Offsets 0 through 7 cover today and the same weekday a week later, so a schedule for a
        // single weekday still finds a date.
        for (var offset = 0; offset < 8; offset++)
        {
            var day = new DateTimeOffset(now.Date.AddDays(offset), now.Offset);
            if (!IncludesDay(schedule.Days, day.DayOfWeek))
            {
                continue;
            }
            DateTimeOffset candidate;
            if (schedule.Kind == ScheduleKind.FixedTime)
            {
                candidate = day.AddMinutes(schedule.FixedTimeMinutes!.Value);
            }
            else
            {
                // After a run today, an interval schedule follows on from the last run. Otherwise
                // it starts at the window opening.
                candidate = offset == 0 && schedule.LastRunAt.HasValue && schedule.LastRunAt.Value.ToLocalTime().Date == now.Date
                    ? schedule.LastRunAt.Value.ToLocalTime().AddMinutes(schedule.IntervalMinutes!.Value)
                    : day.AddMinutes(schedule.WindowStartMinutes);
            }
            if (candidate < day.AddMinutes(schedule.WindowStartMinutes))
            {
                candidate = day.AddMinutes(schedule.WindowStartMinutes);
            }
            // The first break containing the candidate minute moves the candidate to that break's
            // End.
            var breakRange = schedule.Breaks?.FirstOrDefault(item => item.Contains((int)(candidate - day).TotalMinutes));
            if (breakRange is not null)
            {
                candidate = day.AddMinutes(breakRange.End);
            }
            // A candidate in the past or at or after the window end is dropped and the next day is
            // tried. Example: a FixedTime of 08:00 at 09:00 now gives tomorrow's 08:00 if tomorrow
            // is an included day.
            if (candidate >= now && candidate < day.AddMinutes(schedule.WindowEndMinutes))
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Maps each DayOfWeek to its WeekDays flag and tests that single flag.
    /// </summary>
    public static bool IncludesDay(WeekDays days, DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => days.HasFlag(WeekDays.Monday),
        DayOfWeek.Tuesday => days.HasFlag(WeekDays.Tuesday),
        DayOfWeek.Wednesday => days.HasFlag(WeekDays.Wednesday),
        DayOfWeek.Thursday => days.HasFlag(WeekDays.Thursday),
        DayOfWeek.Friday => days.HasFlag(WeekDays.Friday),
        DayOfWeek.Saturday => days.HasFlag(WeekDays.Saturday),
        DayOfWeek.Sunday => days.HasFlag(WeekDays.Sunday),
        _ => false
    };
}

public sealed record SchedulerSnapshot(bool IsRunning, bool IsPaused, DateTimeOffset? NextDueAt, string NextDescription, string? LicenseBlock = null, int AdsPlayedToday = 0, int AdsPlannedToday = 0);
