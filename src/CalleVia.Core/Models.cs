/*
 * Describes phrases and announcement schedules as immutable records; a schedule derives the
 * minutes it may play by cutting its breaks out of its window.
 */
namespace CalleVia.Core;

public sealed record Phrase(
    Guid Id,
    string Title,
    string Text,
    string Category,
    string? AudioFilePath,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int? DailyPlays = null);

public sealed record AnnouncementSchedule(
    Guid Id,
    string Name,
    ScheduleKind Kind,
    Guid? PhraseId,
    string Category,
    int? FixedTimeMinutes,
    int? IntervalMinutes,
    int WindowStartMinutes,
    int WindowEndMinutes,
    WeekDays Days,
    bool IsActive,
    DateTimeOffset? LastRunAt,
    DateTimeOffset CreatedAt,
    string? TemplateKey = null,
    IReadOnlyList<MinuteRange>? Breaks = null)
{
    /// <summary>
    /// <see cref="WindowStartMinutes"/>–<see cref="WindowEndMinutes"/> menos <see cref="Breaks"/> —
    /// o que o relógio realmente pode tocar.
    /// </summary>
    public IReadOnlyList<MinuteRange> OpenRanges()
    {
        var open = new List<MinuteRange>();
        var cursor = WindowStartMinutes;
        // Breaks with End not after Start are skipped and the rest are sorted, so the cursor only
        // moves forward.
        foreach (var pause in (Breaks ?? Array.Empty<MinuteRange>()).Where(item => item.End > item.Start).OrderBy(item => item.Start))
        {
            if (pause.Start > cursor)
            {
                open.Add(new MinuteRange(cursor, Math.Min(pause.Start, WindowEndMinutes)));
            }

            // Taking the larger end merges overlapping breaks: window 480–1200 with breaks 600–660
            // and 630–700 gives 480–600 and 700–1200.
            cursor = Math.Max(cursor, pause.End);
        }

        if (cursor < WindowEndMinutes)
        {
            open.Add(new MinuteRange(cursor, WindowEndMinutes));
        }

        // Drops ranges with no positive Length, such as one begun after a break pushed the cursor
        // past the window end.
        return open.Where(range => range.Length > 0).ToList();
    }

    /// <summary>
    /// A null Breaks list counts as no break, and the window itself is not checked here.
    /// </summary>
    public bool IsInBreak(int minute)
        => Breaks?.Any(pause => pause.Contains(minute)) == true;
}
