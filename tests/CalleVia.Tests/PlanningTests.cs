using CalleVia.Core;

namespace CalleVia.Tests;

public sealed class PlanningTests
{
    // A Monday.
    static DateTimeOffset At(int hour, int minute, int day = 14) => new(2026, 12, day, hour, minute, 0, TimeSpan.Zero);

    static AnnouncementSchedule Fixed(int minute) =>
        Rig.Schedule("Fixa", ScheduleKind.FixedTime, "Avisos", fixedTime: minute) with { Days = WeekDays.Weekdays };

    static AnnouncementSchedule Interval(int minutes, DateTimeOffset? lastRun = null) =>
        Rig.Schedule("Intervalo", ScheduleKind.Interval, "Avisos", interval: minutes) with { LastRunAt = lastRun, Breaks = [new MinuteRange(720, 840)] };

    [Fact]
    public void FixedTimeIsDueOnceInItsGraceOnItsDaysOutsideBreaks()
    {
        var planner = new SchedulePlanner();
        Assert.True(planner.IsDue(At(10, 1), Fixed(600)));
        Assert.False(planner.IsDue(At(10, 2), Fixed(600)));
        Assert.False(planner.IsDue(At(9, 59), Fixed(600)));
        Assert.False(planner.IsDue(At(10, 0), Fixed(600) with { LastRunAt = At(10, 0) }));
        Assert.False(planner.IsDue(At(10, 0, day: 19), Fixed(600)));
        Assert.False(planner.IsDue(At(12, 30), Fixed(750) with { Breaks = [new MinuteRange(720, 840)] }));
        Assert.False(planner.IsDue(At(10, 0), Fixed(600) with { IsActive = false }));
    }

    [Fact]
    public void IntervalIsDueOnTheFirstCheckOfTheDayThenAfterItsInterval()
    {
        var planner = new SchedulePlanner();
        Assert.True(planner.IsDue(At(9, 0), Interval(30)));
        Assert.True(planner.IsDue(At(9, 0), Interval(30, At(21, 0, day: 13))));
        Assert.False(planner.IsDue(At(9, 29), Interval(30, At(9, 0))));
        Assert.True(planner.IsDue(At(9, 30), Interval(30, At(9, 0))));
        Assert.False(planner.IsDue(At(13, 0), Interval(30, At(9, 0))));
        Assert.False(planner.IsDue(At(22, 0), Interval(30, At(9, 0))));
    }

    [Fact]
    public void NextOccurrenceSkipsBreaksAndMovesToTheNextIncludedDay()
    {
        var planner = new SchedulePlanner();
        Assert.Equal(At(10, 0), planner.GetNextDue(At(8, 0), Fixed(600)));
        // Friday after the time: the next weekday is Monday.
        Assert.Equal(At(10, 0, day: 21), planner.GetNextDue(At(11, 0, day: 18), Fixed(600)));
        Assert.Equal(At(14, 0), planner.GetNextDue(At(11, 50), Interval(30, At(11, 45))));
        Assert.Equal(At(8, 0, day: 15), planner.GetNextDue(At(21, 50), Interval(30, At(21, 45))));
        Assert.Equal(At(10, 0), planner.GetNextDue(At(8, 0), [Fixed(900), Fixed(600), Fixed(700) with { IsActive = false }]));
        Assert.Null(planner.GetNextDue(At(8, 0), Rig.Schedule("Anúncios", ScheduleKind.Distributed, PhraseCategories.Ads, interval: 60)));
    }

    [Fact]
    public void AdPlanSpreadsPlaysOverOpenTimeWithoutRepeatingAnAdInARow()
    {
        var (big, small) = (Guid.NewGuid(), Guid.NewGuid());
        var plan = AdDistribution.PlanDay(At(0, 0), [new MinuteRange(480, 720), new MinuteRange(840, 1080)], [new AdEntry(big, 4), new AdEntry(small, 3)]);

        // 480 open minutes for 7 plays: one every 68.6 open minutes, the break left out.
        Assert.Equal([514, 582, 651, 840, 908, 977, 1045], plan.Select(slot => (int)(slot.At - At(0, 0)).TotalMinutes));
        Assert.All(plan.Zip(plan.Skip(1)), pair => Assert.NotEqual(pair.First.PhraseId, pair.Second.PhraseId));
        Assert.Equal(4, plan.Count(slot => slot.PhraseId == big));
        Assert.Equal(80, AdDistribution.Gap(480, 6));
        Assert.Empty(AdDistribution.PlanDay(At(0, 0), 480, 480, [new AdEntry(big, 4)]));
        Assert.Equal(8, AdDistribution.Capacity(480, 30));
        Assert.Null(AdDistribution.CapacityWarning(8, 8));
        Assert.StartsWith("Hoje cabem 8 anúncios; os ativos pedem 9.", AdDistribution.CapacityWarning(8, 9));
    }

    [Fact]
    public void NextPendingAdIsTheOldestMissedSlotOutsideHalfAGap()
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        AdSlot[] plan = [new(At(9, 0), a), new(At(10, 0), b), new(At(11, 0), a), new(At(12, 0), b)];

        Assert.Equal(plan[0], AdDistribution.NextPending(At(10, 5), plan, new Dictionary<Guid, int>(), null, 60));
        Assert.Equal(plan[1], AdDistribution.NextPending(At(10, 5), plan, new Dictionary<Guid, int> { [a] = 1 }, At(9, 30), 60));
        Assert.Null(AdDistribution.NextPending(At(10, 5), plan, new Dictionary<Guid, int> { [a] = 1 }, At(9, 40), 60));
        Assert.Null(AdDistribution.NextPending(At(10, 5), plan, new Dictionary<Guid, int> { [a] = 1, [b] = 1 }, null, 60));
        Assert.Null(AdDistribution.NextPending(At(13, 0), plan, new Dictionary<Guid, int> { [a] = 2, [b] = 2 }, null, 60));
    }

    [Fact]
    public void RotationAvoidsRecentPhrasesAndHonoursAFixedPhrase()
    {
        var now = At(9, 0);
        Phrase Phrase(string category, bool active = true) => new(Guid.NewGuid(), "Frase", "Texto", category, "a.mp3", active, now, now);
        PlaybackHistoryItem Played(Phrase phrase) => new(1, now, phrase.Id, phrase.Title, phrase.Category, PlaybackResult.Success, null!);
        var (recent, fresh, inactive, other) = (Phrase("Avisos"), Phrase("avisos"), Phrase("Avisos", active: false), Phrase("Motivação"));
        var schedule = Rig.Schedule("Avisos", ScheduleKind.Interval, "Avisos", interval: 30);
        var rotation = new PhraseRotation(new Random(7));

        for (var attempt = 0; attempt < 20; attempt++)
            Assert.Same(fresh, rotation.Select(schedule, [recent, fresh, inactive, other], [Played(recent)]));
        Assert.Same(recent, rotation.Select(schedule, [recent], [Played(recent)]));
        Assert.Same(fresh, rotation.Select(schedule, [recent, fresh], [Played(recent) with { PhraseId = null }, Played(recent)]));
        Assert.Same(other, rotation.Select(schedule with { PhraseId = other.Id }, [recent, fresh, other], []));
        Assert.Null(rotation.Select(schedule with { Category = "Desafio" }, [recent, fresh, other], []));
    }
}
