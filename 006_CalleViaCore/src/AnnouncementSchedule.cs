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
