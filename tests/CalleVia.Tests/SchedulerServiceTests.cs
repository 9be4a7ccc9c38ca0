using CalleVia.Core;

namespace CalleVia.Tests;

public sealed class SchedulerServiceTests
{
    /// <summary>
    /// Fake gate. A test sets BlockReason between ticks to switch the licence block on.
    /// </summary>
    sealed class Gate : IScheduleLicenseGate
    {
        public string? BlockReason { get; set; }
    }

    /// <summary>
    /// With gate left null the scheduler is built with no licence gate. The rig supplies the
    /// stores, clock and settings.
    /// </summary>
    static SchedulerService Scheduler(Rig rig, Gate? gate = null) => new(
        rig.Schedules, rig.Phrases, rig.History, rig.Queue, new SchedulePlanner(), new PhraseRotation(), rig.Log,
        licenseGate: gate, settings: rig.Settings, timeProvider: rig.Clock);

    [Fact]
    public async Task DueFixedTimeSchedulePlaysOnceAndNotAgainThatDay()
    {
        await using var rig = new Rig();
        var phrase = await rig.PhraseAsync("Boas-vindas", "Institucional");
        // fixedTime counts minutes after midnight. 600 is 10:00, which is why the stored LastRunAt
        // is 10:00.
        var schedule = Rig.Schedule("Boas-vindas · todos os dias", ScheduleKind.FixedTime, "Institucional", fixedTime: 600);
        await rig.Schedules.UpsertAsync(schedule);
        var scheduler = Scheduler(rig);

        rig.At(10, 0);
        await scheduler.TickAsync();
        // A second tick a minute later must not replay the fixed-time schedule. The single play
        // and the single history row prove it.
        rig.At(10, 1);
        await scheduler.TickAsync();

        Assert.Equal([phrase.AudioFilePath!], rig.Player.Played);
        var history = Assert.Single(await rig.History.ListRecentAsync());
        Assert.Equal((phrase.Id, PlaybackResult.Success), (history.PhraseId!.Value, history.Result));
        var stored = Assert.Single(await rig.Schedules.ListAsync());
        Assert.Equal(Rig.Local(2026, 12, 14, 10, 0), stored.LastRunAt);
    }

    [Fact]
    public async Task IntervalSchedulePlaysAgainOnlyAfterItsInterval()
    {
        await using var rig = new Rig();
        await rig.PhraseAsync("Água", "Hidratação");
        await rig.Schedules.UpsertAsync(Rig.Schedule("Hidratação", ScheduleKind.Interval, "Hidratação", interval: 30));
        var scheduler = Scheduler(rig);

        rig.At(9, 0);
        await scheduler.TickAsync();
        // 29 minutes after the first play is still inside the 30-minute interval, so nothing
        // plays.
        rig.At(9, 29);
        await scheduler.TickAsync();
        Assert.Single(rig.Player.Played);

        // Exactly 30 minutes after the last play counts as due.
        rig.At(9, 30);
        await scheduler.TickAsync();
        Assert.Equal(2, rig.Player.Played.Count);
    }

    [Fact]
    public async Task PausedAndLicenceBlockedPassesPlayNothingAndSaySo()
    {
        await using var rig = new Rig();
        await rig.PhraseAsync("Água", "Hidratação");
        await rig.Schedules.UpsertAsync(Rig.Schedule("Hidratação", ScheduleKind.Interval, "Hidratação", interval: 30));
        var gate = new Gate();
        var scheduler = Scheduler(rig, gate);
        var snapshots = new List<SchedulerSnapshot>();
        scheduler.StatusChanged += (_, snapshot) => snapshots.Add(snapshot);
        rig.At(9, 0);

        // Pause is lifted before the block is set, so the second tick checks the licence block on
        // its own.
        scheduler.SetPaused(true);
        await scheduler.TickAsync();
        Assert.True(snapshots[^1].IsPaused);

        scheduler.SetPaused(false);
        gate.BlockReason = "Sua licença terminou.";
        await scheduler.TickAsync();
        Assert.Equal("Sua licença terminou.", snapshots[^1].LicenseBlock);
        // A blocked pass reports not running. Neither pass may play anything or write history.
        Assert.False(snapshots[^1].IsRunning);

        Assert.Empty(rig.Player.Played);
        Assert.Empty(await rig.History.ListRecentAsync());
    }

    [Fact]
    public async Task AdsScheduleAlternatesItsPlannedAdsAndCountsThem()
    {
        await using var rig = new Rig();
        var first = await rig.PhraseAsync("Açaí do Zé", PhraseCategories.Ads, dailyPlays: 2);
        var second = await rig.PhraseAsync("Loja de suplementos", PhraseCategories.Ads, dailyPlays: 2);
        // 08:00–22:00 is 840 open minutes for 4 plays: a gap of 210, so the slots are 09:45,
        // 13:15, 16:45 and 20:15.
        await rig.Schedules.UpsertAsync(Rig.Schedule("Anúncios", ScheduleKind.Distributed, PhraseCategories.Ads, interval: 60));
        var scheduler = Scheduler(rig);
        SchedulerSnapshot? last = null;
        scheduler.StatusChanged += (_, snapshot) => last = snapshot;

        // One minute before the first slot nothing plays, but the snapshot already names 09:45 as
        // next due.
        rig.At(9, 44);
        await scheduler.TickAsync();
        Assert.Empty(rig.Player.Played);
        Assert.Equal(Rig.Local(2026, 12, 14, 9, 45), last!.NextDueAt);

        rig.At(9, 45);
        await scheduler.TickAsync();
        // The 09:50 tick falls between slots and must not play.
        rig.At(9, 50);
        await scheduler.TickAsync();
        rig.At(13, 15);
        await scheduler.TickAsync();

        // Two ads with two daily plays each make four planned plays. The two played so far must be
        // different ads.
        Assert.Equal(2, rig.Player.Played.Count);
        Assert.NotEqual(rig.Player.Played[0], rig.Player.Played[1]);
        Assert.Contains(rig.Player.Played[0], new[] { first.AudioFilePath, second.AudioFilePath });
        Assert.Equal((2, 4), (last.AdsPlayedToday, last.AdsPlannedToday));
        Assert.Equal(Rig.Local(2026, 12, 14, 16, 45), last.NextDueAt);
    }

    [Fact]
    public async Task SnapshotNamesTheEarliestScheduleAheadOrNothing()
    {
        await using var rig = new Rig();
        var scheduler = Scheduler(rig);
        SchedulerSnapshot? last = null;
        scheduler.StatusChanged += (_, snapshot) => last = snapshot;

        // With no schedules stored, the snapshot has no due time and a fixed description.
        await scheduler.TickAsync();
        Assert.Equal((null, "Nenhuma agenda ativa"), (last!.NextDueAt, last.NextDescription));

        // The later 1300 (21:40) schedule is stored first. The earliest due time must still win
        // regardless of insertion order, which needs the rig's starting clock to be before 10:00.
        await rig.Schedules.UpsertAsync(Rig.Schedule("Encerramento", ScheduleKind.FixedTime, "Horários", fixedTime: 1300));
        await rig.Schedules.UpsertAsync(Rig.Schedule("Boas-vindas", ScheduleKind.FixedTime, "Institucional", fixedTime: 600));
        await scheduler.TickAsync();
        Assert.Equal((Rig.Local(2026, 12, 14, 10, 0), "Boas-vindas"), (last.NextDueAt, last.NextDescription));
    }

    [Fact]
    public async Task DueScheduleWithoutAnActivePhraseIsLoggedAndPlaysNothing()
    {
        await using var rig = new Rig();
        // No phrase exists in category "Desafio", so the due schedule has nothing to play.
        await rig.Schedules.UpsertAsync(Rig.Schedule("Desafio da semana", ScheduleKind.Interval, "Desafio", interval: 30));
        var scheduler = Scheduler(rig);

        rig.At(9, 0);
        await scheduler.TickAsync();

        Assert.Empty(rig.Player.Played);
        Assert.Contains("agenda.sem-frase", rig.LogText());
    }

    [Fact]
    public async Task ScheduleWhosePhraseWasDeletedIsPassedOverAndTheOthersStillPlay()
    {
        await using var rig = new Rig();
        var spinning = await rig.PhraseAsync("Aula de spinning", "Aulas");
        var water = await rig.PhraseAsync("Água", "Hidratação");
        // This schedule is pinned to one phrase by id with an empty category. The phrase is
        // deleted afterwards, leaving an id that points nowhere.
        await rig.Schedules.UpsertAsync(Rig.Schedule("Frase — Aula de spinning", ScheduleKind.Interval, "", interval: 20) with { PhraseId = spinning.Id });
        await rig.Schedules.UpsertAsync(Rig.Schedule("Hidratação", ScheduleKind.Interval, "Hidratação", interval: 30));
        await rig.Library.DeleteAsync(spinning.Id);
        var scheduler = Scheduler(rig);
        SchedulerSnapshot? last = null;
        scheduler.StatusChanged += (_, snapshot) => last = snapshot;

        rig.At(9, 0);
        await scheduler.TickAsync();

        Assert.Equal([water.AudioFilePath!], rig.Player.Played);
        Assert.NotNull(last);
        // The orphaned schedule is passed over without the failure log entry, and the hydration
        // schedule still plays in the same tick.
        Assert.DoesNotContain("agenda.falhou", rig.LogText());
    }
}
