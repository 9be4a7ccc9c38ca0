namespace CalleVia.Core;

/// <summary>
/// FixedTime is the default value, so an uninitialised kind reads as FixedTime.
/// </summary>
public enum ScheduleKind
{
    FixedTime,
    Interval,
    Distributed
}

public enum PlaybackResult
{
    Success,
    Skipped,
    Error
}

public enum PlaybackOrigin
{
    Manual,
    Schedule
}

/// <summary>Dias da semana de uma agenda; o banco guarda o valor como inteiro.</summary>
[Flags]
public enum WeekDays
{
    None = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 4,
    Thursday = 8,
    Friday = 16,
    Saturday = 32,
    Sunday = 64,
    Weekdays = Monday | Tuesday | Wednesday | Thursday | Friday,
    EveryDay = Weekdays | Saturday | Sunday
}
