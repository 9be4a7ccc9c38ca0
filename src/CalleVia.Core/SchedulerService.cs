/*
 * Runs scheduled announcements in the background. Start launches a PeriodicTimer loop that fires
 * TickAsync every 30 seconds without waiting for it to finish. Unless the service is paused or the
 * license gate gives a reason, each tick takes a one-slot semaphore, stores LastRunAt for every
 * due schedule and starts its play through the announcement queue. When nothing else is due or in
 * flight, it adds the next pending slot of the day's ad plan. The tick then waits for its plays,
 * builds a snapshot of the next due item and the ad counts, and raises StatusChanged. _last keeps
 * that snapshot so SetPaused can republish it at once, and DisposeAsync cancels the loop and waits
 * for it.
 */
namespace CalleVia.Core;

/// <summary>Motivo de bloqueio da licença; nulo enquanto as agendas podem tocar.</summary>
public interface IScheduleLicenseGate
{
    /// <summary>
    /// Read once at the start of each tick; a non-null value skips planning and is carried into the
    /// snapshot.
    /// </summary>
    string? BlockReason { get; }
}

/// <summary>
/// Plays the schedules: fixed times and intervals when the planner says they are due, and the
/// day's ad plan in turn. Each pass publishes a <see cref="SchedulerSnapshot"/>.
/// </summary>
public sealed class SchedulerService : IAsyncDisposable
{
    // A fixed time is due for two minutes, so a pass every 30 seconds never misses one.
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Shown as the description whenever no schedule or ad has a next time, and in the initial
    /// snapshot.
    /// </summary>
    const string Nothing = "Nenhuma agenda ativa";

    readonly IScheduleStore _schedules;
    readonly IPhraseStore _phrases;
    readonly IHistoryStore _history;
    readonly IAnnouncementQueue _queue;
    readonly SchedulePlanner _planner;
    readonly PhraseRotation _rotation;
    readonly ILocalLog _log;
    readonly IScheduleLicenseGate? _licenseGate;
    readonly ISettingsStore? _settings;
    readonly TimeProvider _time;
    /// <summary>
    /// Lets only one tick at a time run EnqueueDueAsync, since ticks overlap when plays run longer
    /// than the interval.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync; its token goes to the timer wait and to every tick the loop
    /// starts.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Set by Start through ??=, so a second call reuses the running loop instead of starting
    /// another.
    /// </summary>
    Task? _loop;
    /// <summary>
    /// Counts PlayAsync calls whose enqueue has not returned yet; it spans ticks, because a tick
    /// releases the gate before its plays end.
    /// </summary>
    int _inFlight;
    /// <summary>
    /// Volatile because SetPaused writes it from the caller's thread while ticks read it on pool
    /// threads.
    /// </summary>
    volatile bool _paused;
    /// <summary>
    /// Initial state until the first tick: not running, not paused, no next time.
    /// </summary>
    SchedulerSnapshot _last = new(false, false, null, Nothing);

    public SchedulerService(
        IScheduleStore schedules,
        IPhraseStore phrases,
        IHistoryStore history,
        IAnnouncementQueue queue,
        SchedulePlanner planner,
        PhraseRotation rotation,
        ILocalLog log,
        IScheduleLicenseGate? licenseGate = null,
        ISettingsStore? settings = null,
        TimeProvider? timeProvider = null)
    {
        _schedules = schedules;
        _phrases = phrases;
        _history = history;
        _queue = queue;
        _planner = planner;
        _rotation = rotation;
        _log = log;
        _licenseGate = licenseGate;
        _settings = settings;
        _time = timeProvider ?? TimeProvider.System;
    }

    public event EventHandler<SchedulerSnapshot>? StatusChanged;

    public bool IsPaused => _paused;

    public void SetPaused(bool paused)
    {
        _paused = paused;
        // Publishes right away instead of waiting up to 30 seconds for the next tick. The license
        // block comes from the last snapshot, not from a fresh read of the gate.
        Publish(_last with { IsPaused = paused, IsRunning = !paused && _last.LicenseBlock is null });
    }

    public void Start() => _loop ??= Task.Run(RunAsync);

    /// <summary>One pass: plays what is due now, waits for those plays and publishes the snapshot.</summary>
    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // This time drives planning; the snapshot reads the clock again after the plays, which
            // can take a while.
            var now = _time.GetLocalNow();
            var block = _licenseGate?.BlockReason;
            var plays = new List<Task>();
            // When paused or blocked, plays stays empty, so WhenAll finishes at once and the
            // snapshot still shows the block or pause.
            if (!_paused && block is null)
            {
                // A cancelled wait throws OperationCanceledException, which the catch filter lets
                // out of TickAsync without logging.
                await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try { plays = await EnqueueDueAsync(now, cancellationToken).ConfigureAwait(false); }
                finally { _gate.Release(); }
            }
            // Waited outside the gate, so the next tick can plan while these announcements play;
            // _inFlight is what keeps an ad from joining them.
            await Task.WhenAll(plays).ConfigureAwait(false);
            Publish(await SnapshotAsync(_time.GetLocalNow(), block, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // CancellationToken.None lets the failure be logged even when the stop token has
            // fired.
            await _log.WriteAsync("agenda.falhou", "Uma verificação das agendas falhou; a próxima tenta de novo.", exception, CancellationToken.None).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the pending WaitForNextTickAsync throw, which RunAsync catches;
        // only then is the loop awaited and the source disposed.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop is not null) await _loop.ConfigureAwait(false);
        _stop.Dispose();
    }

    async Task RunAsync()
    {
        // Built on the injected TimeProvider, so the provider sets the pace of the ticks.
        using var timer = new PeriodicTimer(Interval, _time);
        // Passes are not awaited, so a long announcement never delays the next check; the gate
        // keeps two passes from planning at once.
        _ = TickAsync(_stop.Token);
        try
        {
            // A cancelled stop token ends the loop through the OperationCanceledException caught
            // below.
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                _ = TickAsync(_stop.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs under _gate and returns the started play tasks without awaiting them; the caller waits
    /// for them after it releases the gate.
    /// </summary>
    async Task<List<Task>> EnqueueDueAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var schedules = await _schedules.ListAsync(cancellationToken).ConfigureAwait(false);
        var phrases = await _phrases.ListAsync(cancellationToken).ConfigureAwait(false);
        var plays = new List<Task>();
        foreach (var schedule in _planner.GetDue(now, schedules))
        {
            // A schedule whose phrase was deleted has nothing to play, and the store refuses to save it.
            if (schedule.PhraseId is null && string.IsNullOrWhiteSpace(schedule.Category)) continue;
            // Stored before playing, so the next pass does not play the same schedule again.
            await _schedules.UpsertAsync(schedule with { LastRunAt = now }, cancellationToken).ConfigureAwait(false);
            // Rotation picks the phrase from the schedule, the full phrase list and the last 20
            // history entries.
            var recent = await _history.ListRecentAsync(20, cancellationToken).ConfigureAwait(false);
            // If rotation finds nothing, LastRunAt is already stored, so the schedule is only
            // logged and waits until the planner next finds it due.
            if (_rotation.Select(schedule, phrases, recent) is { } phrase)
                plays.Add(PlayAsync(phrase, cancellationToken));
            else
                await _log.WriteAsync("agenda.sem-frase", $"Agenda: {schedule.Name}; nenhuma frase ativa para tocar.", cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // An ad waits while another announcement is queued or playing, or inside the minimum
        // interval; otherwise the queue would record it as skipped on every pass.
        if (plays.Count == 0 && Volatile.Read(ref _inFlight) == 0
            && await NextAdAsync(now, schedules, phrases, cancellationToken).ConfigureAwait(false) is { } ad
            && !await InsideMinimumIntervalAsync(now, cancellationToken).ConfigureAwait(false))
        {
            // The conditions short-circuit in order: the ad plan and history are read only when no
            // schedule started and nothing is in flight, and the interval check comes last.
            plays.Add(PlayAsync(ad, cancellationToken));
        }
        return plays;
    }

    /// <summary>
    /// The counter goes up before the enqueue and back down in finally, so a failed or cancelled
    /// enqueue never leaves it above zero.
    /// </summary>
    async Task PlayAsync(Phrase phrase, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _inFlight);
        try { await _queue.EnqueueAsync(new AnnouncementRequest(phrase, PlaybackOrigin.Schedule), cancellationToken).ConfigureAwait(false); }
        finally { Interlocked.Decrement(ref _inFlight); }
    }

    /// <summary>
    /// Plans are tried in schedule order; the first plan with a pending slot supplies the ad and
    /// the rest are not checked.
    /// </summary>
    async Task<Phrase?> NextAdAsync(DateTimeOffset now, IReadOnlyList<AnnouncementSchedule> schedules, IReadOnlyList<Phrase> phrases, CancellationToken cancellationToken)
    {
        var today = await AdsTodayAsync(now, schedules, phrases, cancellationToken).ConfigureAwait(false);
        foreach (var (plan, gap) in today.Plans)
        {
            if (AdDistribution.NextPending(now, plan, today.Played, today.LastPlayedAt, gap) is { } slot)
                return phrases.First(phrase => phrase.Id == slot.PhraseId);
        }
        return null;
    }

    /// <summary>
    /// Without a settings store the interval never blocks an ad. Any successful play counts,
    /// schedule or manual. Example: a 10-minute minimum, last success seven minutes ago, so 7 &lt;
    /// 10 and the ad waits. If none of the last 20 entries succeeded, the result is false.
    /// </summary>
    async Task<bool> InsideMinimumIntervalAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (_settings is null) return false;
        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        var recent = await _history.ListRecentAsync(20, cancellationToken).ConfigureAwait(false);
        return recent.FirstOrDefault(item => item.Result == PlaybackResult.Success) is { } last
            && now - last.OccurredAt < TimeSpan.FromMinutes(settings.MinimumIntervalMinutes);
    }

    /// <summary>The day's plan of every ads schedule active today, with what already played.</summary>
    async Task<AdsToday> AdsTodayAsync(DateTimeOffset now, IReadOnlyList<AnnouncementSchedule> schedules, IReadOnlyList<Phrase> phrases, CancellationToken cancellationToken)
    {
        // Each active phrase in the ads category becomes an entry whose daily count is its
        // DailyPlays, or the default when that is null.
        var ads = phrases
            .Where(phrase => phrase.IsActive && PhraseCategories.IsAds(phrase.Category))
            .Select(phrase => new AdEntry(phrase.Id, phrase.DailyPlays ?? AdDistribution.DefaultDailyPlays))
            .ToList();
        // Builds one plan per active Distributed schedule whose Days include today, from that
        // schedule's open ranges. The gap comes from the summed range length and the total daily
        // plays, with 0 when Gap returns null. Plans without any slot are dropped.
        var plans = schedules
            .Where(schedule => schedule.IsActive && schedule.Kind == ScheduleKind.Distributed
                && SchedulePlanner.IncludesDay(schedule.Days, now.DayOfWeek))
            .Select(schedule => schedule.OpenRanges())
            .Select(ranges => (Plan: AdDistribution.PlanDay(now, ranges, ads),
                Gap: AdDistribution.Gap(ranges.Sum(range => range.Length), AdDistribution.TotalPlays(ads)) ?? 0))
            .Where(item => item.Plan.Count > 0)
            .ToList();
        // With no plan, the history query is skipped and nothing counts as played.
        if (plans.Count == 0) return new AdsToday(plans, new Dictionary<Guid, int>(), null);

        var adIds = ads.Select(ad => ad.PhraseId).ToHashSet();
        // Counts successful plays of ad phrases since midnight of now's date at now's offset. The
        // counts are per phrase and shared by every plan; LastPlayedAt is the latest of them.
        var playedToday = (await _history.ListSinceAsync(new DateTimeOffset(now.Date, now.Offset), cancellationToken).ConfigureAwait(false))
            .Where(item => item.Result == PlaybackResult.Success && item.PhraseId is { } id && adIds.Contains(id))
            .ToList();
        return new AdsToday(
            plans,
            playedToday.GroupBy(item => item.PhraseId!.Value).ToDictionary(group => group.Key, group => group.Count()),
            playedToday.Count == 0 ? null : playedToday.Max(item => item.OccurredAt));
    }

    /// <summary>
    /// FirstOrDefault over the tuples gives a default with a null At when no schedule has a next
    /// time, so the description falls back to Nothing.
    /// </summary>
    async Task<SchedulerSnapshot> SnapshotAsync(DateTimeOffset now, string? block, CancellationToken cancellationToken)
    {
        var schedules = await _schedules.ListAsync(cancellationToken).ConfigureAwait(false);
        var phrases = await _phrases.ListAsync(cancellationToken).ConfigureAwait(false);
        var next = schedules
            .Select(schedule => (At: _planner.GetNextDue(now, schedule), Description: schedule.Name))
            .Where(item => item.At is not null)
            .OrderBy(item => item.At)
            .FirstOrDefault();

        var today = await AdsTodayAsync(now, schedules, phrases, cancellationToken).ConfigureAwait(false);
        // Planned is the number of slots in all of today's plans; played is the number of
        // successful ad plays today.
        var planned = today.Plans.Sum(item => item.Plan.Count);
        var played = today.Played.Values.Sum();
        // The first slot of each ad that its plays so far have not reached yet.
        var nextAd = today.Plans
            .SelectMany(item => item.Plan.GroupBy(slot => slot.PhraseId)
                .SelectMany(group => group.OrderBy(slot => slot.At).Skip(today.Played.GetValueOrDefault(group.Key))))
            .MinBy(slot => slot.At);
        // Example: an ad with slots at 10:00, 12:00 and 14:00 and one play so far skips one slot,
        // so its next slot is 12:00. At 12:30 that slot is past, and it is shown as now. The ad
        // replaces the schedule only when it comes earlier.
        if (nextAd is not null && (next.At is null || nextAd.At < next.At))
        {
            var title = phrases.FirstOrDefault(phrase => phrase.Id == nextAd.PhraseId)?.Title ?? "anúncio";
            next = (nextAd.At < now ? now : nextAd.At, "Anúncio · " + title);
        }

        // IsRunning uses the same test as TickAsync: not paused and no license block.
        return new SchedulerSnapshot(
            !_paused && block is null,
            _paused,
            next.At,
            next.At is null ? Nothing : next.Description,
            block,
            played,
            planned);
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, which is a pool thread during ticks and
    /// the SetPaused caller otherwise.
    /// </summary>
    void Publish(SchedulerSnapshot snapshot)
    {
        _last = snapshot;
        StatusChanged?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Plans pairs each schedule's slots with its gap; Played maps a phrase id to today's
    /// successful plays.
    /// </summary>
    sealed record AdsToday(
        IReadOnlyList<(IReadOnlyList<AdSlot> Plan, double Gap)> Plans,
        IReadOnlyDictionary<Guid, int> Played,
        DateTimeOffset? LastPlayedAt);
}
