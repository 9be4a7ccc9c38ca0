/*
 * Builds the default announcement schedules from business hours. Open days with identical period
 * lists form one group. Each group gets welcome and closing fixed-time schedules unless it is
 * all-day, plus hydration, guidance and ad schedules over each period trimmed by margins. Every
 * schedule's id derives from a key of template name and day flags, either through a fixed legacy
 * table or the first 16 bytes of a SHA-256 hash. Rebuilding with the same hours therefore yields
 * the same ids, which ScheduleTemplateService uses to match stored rows.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalleVia.Core;

public static class ScheduleTemplates
{
    public const string Welcome = "boas-vindas";
    public const string Hydration = "hidratacao";
    public const string Guidance = "orientacoes";
    public const string Closing = "encerramento";
    public const string Ads = "anuncios";
    public const int HydrationIntervalMinutes = 90;
    public const int GuidanceIntervalMinutes = 75;
    public const int AdsFallbackIntervalMinutes = 60;

    /// <summary>
    /// The key pairs the template name with the integer value of the WeekDays flags. The same
    /// template for a different day set gets a different key and id.
    /// </summary>
    public static string Key(string template, WeekDays days) => $"{template}:{(int)days}";

    /// <summary>
    /// Keys listed in LegacyIds keep their listed GUIDs. Every other key is hashed with a fixed
    /// prefix, so the same key always gives the same id.
    /// </summary>
    public static Guid IdFor(string key) =>
        LegacyIds.TryGetValue(key, out var id)
            ? id
            : new Guid(
                SHA256.HashData(Encoding.UTF8.GetBytes("callevia-template:" + key)).AsSpan(0, 16)
            );

    /// <summary>
    /// Covers hydration, welcome and closing for Weekdays and Saturday, and guidance for Weekdays
    /// only. Every other combination, including all ad templates, goes through the hash.
    /// </summary>
    public static IReadOnlyDictionary<string, Guid> LegacyIds { get; } =
        new Dictionary<string, Guid>
        {
            [Key(Hydration, WeekDays.Weekdays)] = Guid.Parse("a2a6b948-b41c-49d7-82f1-a34242466a01"),
            [Key(Hydration, WeekDays.Saturday)] = Guid.Parse("a2a6b948-b41c-49d7-82f1-a34242466a02"),
            [Key(Guidance, WeekDays.Weekdays)] = Guid.Parse("a2a6b948-b41c-49d7-82f1-a34242466a03"),
            [Key(Welcome, WeekDays.Weekdays)] = Guid.Parse("a2a6b948-b41c-49d7-82f1-a34242466a04"),
            [Key(Welcome, WeekDays.Saturday)] = Guid.Parse("a2a6b948-b41c-49d7-82f1-a34242466a05"),
            [Key(Closing, WeekDays.Weekdays)] = Guid.Parse("a2a6b948-b41c-49d7-82f1-a34242466a06"),
            [Key(Closing, WeekDays.Saturday)] = Guid.Parse("a2a6b948-b41c-49d7-82f1-a34242466a07"),
        };

    public static IReadOnlyList<AnnouncementSchedule> Build(BusinessHours hours, DateTimeOffset createdAt)
    {
        hours.Validate();
        // Open days are grouped by a string of their periods, such as "480-720;780-1080", in
        // WeekOrder. Their day flags are ORed into one WeekDays value. Periods and AllDay are read
        // from the first day of each group.
        var groups = BusinessHours.WeekOrder
            .Select(hours.For)
            .Where(day => day.IsOpen)
            .GroupBy(day => string.Join(";", day.OpenPeriods.Select(period => $"{period.Start}-{period.End}")))
            .Select(group => (
                Periods: group.First().OpenPeriods,
                AllDay: group.First().IsAllDay,
                Days: group.Aggregate(WeekDays.None, (days, day) => days | BusinessHours.ToFlag(day.Day))
            ));
        var result = new List<AnnouncementSchedule>();
        foreach (var group in groups)
        {
            var label = WeekDayNames.Group(group.Days);
            // Opening is the start of the first period and closing the end of the last, so breaks
            // between periods are not part of this span.
            var opening = group.Periods[0].Start;
            var closing = group.Periods[^1].End;
            if (!group.AllDay)
            {
                // Welcome plays five minutes after opening, for example 485 for an opening at 480.
                result.Add(Add(Welcome, "Boas-vindas", ScheduleKind.FixedTime, DefaultContentSeeder.WelcomePhraseId, null, opening + 5, null, [new(opening, closing)]));
            }
            // Hydration runs every 90 minutes with 15-minute margins and guidance every 75 minutes
            // with 30-minute margins. Ads are distributed by category with a 60-minute fallback
            // interval and margins from AdDistribution.
            Interval(Hydration, "Hidratação", ScheduleKind.Interval, "Hidratação", HydrationIntervalMinutes, 15, 15);
            Interval(Guidance, "Orientações", ScheduleKind.Interval, "Avisos", GuidanceIntervalMinutes, 30, 30);
            Interval(Ads, "Anúncios", ScheduleKind.Distributed, PhraseCategories.Ads, AdsFallbackIntervalMinutes, AdDistribution.OpeningMarginMinutes, AdDistribution.ClosingMarginMinutes);
            if (!group.AllDay)
            {
                // Closing plays 20 minutes before the end, for example 1060 for a close at 1080.
                result.Add(Add(Closing, "Encerramento", ScheduleKind.FixedTime, DefaultContentSeeder.ClosingPhraseId, null, closing - 20, null, [new(opening, closing)]));
            }

            // Each period is shrunk by the opening and closing margins, and periods left without
            // positive Length are dropped. If none remain, that template is skipped for the group.
            void Interval(
                string template,
                string name,
                ScheduleKind kind,
                string category,
                int interval,
                int afterOpening,
                int beforeClosing
            )
            {
                var ranges = group
                    .Periods.Select(period => new MinuteRange(
                        period.Start + afterOpening,
                        period.End - beforeClosing
                    ))
                    .Where(range => range.Length > 0)
                    .ToList();
                if (ranges.Count <= 0)
                {
                    return;
                }

                result.Add(Add(template, name, kind, null, category, null, interval, ranges));
            }

            // The schedule's start and end span from the first range's start to the last range's
            // end. The gaps between ranges are passed as breaks, and the id comes from the
            // template and day-set key.
            AnnouncementSchedule Add(
                string template,
                string name,
                ScheduleKind kind,
                Guid? phraseId,
                string? category,
                int? fixedTime,
                int? interval,
                IReadOnlyList<MinuteRange> ranges
            )
            {
                var key = Key(template, group.Days);
                return new AnnouncementSchedule(
                    IdFor(key),
                    $"{name} · {label}",
                    kind,
                    phraseId,
                    category,
                    fixedTime,
                    interval,
                    ranges[0].Start,
                    ranges[^1].End,
                    group.Days,
                    false,
                    null,
                    createdAt,
                    key,
                    BreaksBetween(ranges)
                );
            }
        }
        return result;
    }

    /// <summary>
    /// A single range has no breaks. Otherwise each consecutive pair yields the gap between them,
    /// for example 495-705 and 795-1065 give one break, 705-795.
    /// </summary>
    private static IReadOnlyList<MinuteRange>? BreaksBetween(IReadOnlyList<MinuteRange> ranges)
    {
        return ranges.Count < 2
            ? null
            : ranges.Zip(ranges.Skip(1), (before, after) => new MinuteRange(before.End, after.Start)).ToList();
    }
}
