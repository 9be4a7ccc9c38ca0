/*
 * Models a gym's weekly opening schedule in minutes from midnight, where each day is either closed
 * or open for one or more periods. BusinessHours looks up a day, treating a missing day as closed,
 * and Validate rejects schedules with bad bounds, periods that are too short, overlapping periods
 * or no open day. WeekDayNames turns days and WeekDays flag sets into Portuguese labels, listed in
 * Monday-first order. The catalog records only carry data.
 */
using System.Text.Json.Serialization;

namespace CalleVia.Core;

/// <summary>A time block inside the day, in minutes from midnight (0..1440).</summary>
public sealed record MinuteRange(int Start, int End)
{
    public int Length => End - Start;

    /// <summary>
    /// End is exclusive: the range 540..600 contains minute 540 but not 600.
    /// </summary>
    public bool Contains(int minute) => minute >= Start && minute < End;
}

/// <summary>What hours a single day of the week has.</summary>
public sealed record DayHours(
    DayOfWeek Day,
    bool IsOpen,
    int OpenMinutes,
    int CloseMinutes,
    IReadOnlyList<MinuteRange>? Periods = null)
{
    public const int MinimumOpenMinutes = 60;
    public const int MinimumPeriodMinutes = 30;

    public static DayHours Closed(DayOfWeek day)
        => new(day, false, 0, 0);

    /// <summary>
    /// Periods are sorted by start, and the day's open and close come from the first start and the
    /// last end. For example, 840..1080 and 480..720 give OpenMinutes 480 and CloseMinutes 1080. An
    /// empty call returns a closed day.
    /// </summary>
    public static DayHours Open(DayOfWeek day, params MinuteRange[] periods)
    {
        var ordered = periods.OrderBy(period => period.Start).ToList();
        return ordered.Count == 0
            ? Closed(day)
            : new DayHours(day, true, ordered[0].Start, ordered[^1].End, ordered);
    }

    [JsonIgnore]
    public IReadOnlyList<MinuteRange> OpenPeriods
    {
        get
        {
            if (!IsOpen) return new List<MinuteRange>();
            // The constructor can be called directly with an unsorted list, so the periods are
            // sorted again here. With no periods, the day falls back to a single range from
            // OpenMinutes to CloseMinutes.
            return Periods is { Count: > 0 }
                ? Periods.OrderBy(period => period.Start).ToList()
                : new List<MinuteRange> { new(OpenMinutes, CloseMinutes) };
        }
    }

    [JsonIgnore]
    public bool IsAllDay => OpenPeriods is [{ Start: 0, End: 1440 }];
}

/// <summary>The open/close hours for every day of the week.</summary>
public sealed record BusinessHours(IReadOnlyList<DayHours> Days)
{
    public static IReadOnlyList<DayOfWeek> WeekOrder { get; } =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    ];

    /// <summary>
    /// If a day appears more than once, the first entry wins. Validate rejects such lists.
    /// </summary>
    public DayHours For(DayOfWeek day)
        => Days.FirstOrDefault(item => item.Day == day) ?? DayHours.Closed(day);

    public void Validate()
    {
        // Any day listed more than once makes the distinct count smaller than the list count.
        if (Days.Select(item => item.Day).Distinct().Count() != Days.Count)
            throw new ArgumentException("Cada dia da semana deve aparecer uma vez só.");

        foreach (var day in Days.Where(item => item.IsOpen))
        {
            var name = WeekDayNames.Long(day.Day);
            var periods = day.OpenPeriods;
            foreach (var period in periods)
            {
                // Start must be in 0..1439 and End in 1..1440. End 1440 stands for 24:00.
                if (period.Start < 0 || period.Start >= 1440 || period.End < 1 || period.End > 1440)
                    throw new ArgumentException($"{name}: informe horários entre 00:00 e 24:00.");
                if (period.Length < DayHours.MinimumPeriodMinutes)
                    throw new ArgumentException($"{name}: cada horário precisa ficar aberto pelo menos {DayHours.MinimumPeriodMinutes} minutos.");
            }
            for (var i = 1; i < periods.Count; i++)
            {
                // The comparison is <=, so periods that touch, such as 480..720 and 720..900, are
                // rejected too. Each period must begin strictly after the previous one ends.
                if (periods[i].Start <= periods[i - 1].End)
                    throw new ArgumentException($"{name}: um horário começa antes de o anterior fechar. Ajuste ou junte os dois.");
            }
            // The minimum applies to the total across the day's periods, so two 30-minute periods
            // add up to 60 and pass.
            if (periods.Sum(period => period.Length) < DayHours.MinimumOpenMinutes)
                throw new ArgumentException($"{name}: a academia precisa ficar aberta pelo menos {DayHours.MinimumOpenMinutes / 60} hora no dia.");
        }

        if (!Days.Any(item => item.IsOpen))
            throw new ArgumentException("Marque pelo menos um dia aberto.");

    }

    public static WeekDays ToFlag(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => WeekDays.Monday,
        DayOfWeek.Tuesday => WeekDays.Tuesday,
        DayOfWeek.Wednesday => WeekDays.Wednesday,
        DayOfWeek.Thursday => WeekDays.Thursday,
        DayOfWeek.Friday => WeekDays.Friday,
        DayOfWeek.Saturday => WeekDays.Saturday,
        DayOfWeek.Sunday => WeekDays.Sunday,
        _ => WeekDays.None
    };
}

public static class WeekDayNames
{
    /// <summary>
    /// Any value other than Monday to Saturday falls through to "Domingo".
    /// </summary>
    public static string Long(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Segunda",
        DayOfWeek.Tuesday => "Terça",
        DayOfWeek.Wednesday => "Quarta",
        DayOfWeek.Thursday => "Quinta",
        DayOfWeek.Friday => "Sexta",
        DayOfWeek.Saturday => "Sábado",
        _ => "Domingo"
    };

    static string Short(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "seg",
        DayOfWeek.Tuesday => "ter",
        DayOfWeek.Wednesday => "qua",
        DayOfWeek.Thursday => "qui",
        DayOfWeek.Friday => "sex",
        DayOfWeek.Saturday => "sáb",
        _ => "dom"
    };

    /// <summary>“seg, ter e qua”, “dias úteis”, “todos os dias” — the way a person would have said it.</summary>
    public static string Group(WeekDays days)
    {
        // Exact matches on common sets get a fixed phrase before any list is built.
        if (days == WeekDays.EveryDay) return "todos os dias";
        if (days == WeekDays.Weekdays) return "dias úteis";
        if (days == (WeekDays.Saturday | WeekDays.Sunday)) return "fim de semana";
        if (days == WeekDays.Saturday) return "sábado";
        if (days == WeekDays.Sunday) return "domingo";

        // A set with a single day gets its long lowercase name, such as "segunda". Days in larger
        // sets get short names.
        var names = BusinessHours.WeekOrder
            .Where(day => days.HasFlag(BusinessHours.ToFlag(day)))
            .Select(day => days == BusinessHours.ToFlag(day) ? Long(day).ToLowerInvariant() : Short(day))
            .ToList();
        // The last two names are joined with "e", so Monday, Wednesday and Friday give "seg, qua e
        // sex".
        return names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " e " + names[^1];
    }
}

/// <summary>One catalog recording: spoken words plus a short title and a category.</summary>
public sealed record CatalogAudio(
    string ItemId,
    string Title,
    string Text,
    string Category,
    string? Sha256);

/// <summary>How many catalog recordings a sync added, updated and removed.</summary>
public sealed record CatalogSyncResult(int Added, int Updated, int Removed);
