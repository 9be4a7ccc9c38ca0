/*
 * Drives a MusicLeveler from a 100 ms periodic timer: each tick reads the probe's sessions for the
 * chosen process and writes back the volumes the leveler returns. A semaphore serialises ticks,
 * suspensions, resumes and disposal. Counted suspensions skip ticks. Disabling the service or a
 * false CanRun restores the user's volumes and starts a fresh leveler, and disposal also restores
 * them.
 */
namespace CalleVia.Core;

/// <summary>Roda o nivelador em segundo plano, parado durante as locuções; as pausas se somam.</summary>
public sealed class MusicLevelerService : IMusicLeveler, IAsyncDisposable
{
    static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);
    static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes(10);

    IMusicLevelProbe _probe;
    ILocalLog _log;
    readonly TimeProvider _time;
    MusicLeveler _leveler;
    bool _wasActive;
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly CancellationTokenSource _stop = new();
    Task? _loop;
    int _suspensions;
    long _lastTick;
    DateTimeOffset _lastErrorLog = DateTimeOffset.MinValue;
    volatile bool _enabled;
    volatile Func<bool> _canRun = () => true;
    volatile string _processName = MusicSourceSelection.AllPlayers;

    public MusicLevelerService(IMusicLevelProbe probe, ILocalLog log, TimeProvider? time = null)
    {
        _probe = probe;
        _log = log;
        _time = time ?? TimeProvider.System;
        _leveler = new MusicLeveler();
    }

    public bool Enabled { get => _enabled; set => _enabled = value; }
    /// <summary>
    /// A null value becomes an always-true check.
    /// </summary>
    public Func<bool> CanRun { get => _canRun; set => _canRun = value ?? (() => true); }
    public string ProcessName
    {
        get => _processName;
        // Blank names fall back to all players.
        set => _processName = string.IsNullOrWhiteSpace(value) ? MusicSourceSelection.AllPlayers : value;
    }

    /// <summary>
    /// The ??= keeps repeated calls from starting a second loop.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    public async Task<IAsyncDisposable> SuspendAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { _suspensions++; } finally { _gate.Release(); }
        return new Suspension(this);
    }

    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = _time.GetTimestamp();
            // A zero timestamp marks the first tick, or the first one after a resume. That tick
            // gets zero elapsed time, so it only records sightings without smoothing.
            var elapsed = _lastTick == 0 ? TimeSpan.Zero : _time.GetElapsedTime(_lastTick, now);
            _lastTick = now;
            if (!Enabled || !SafeCanRun())
            {
                // The restore runs once per transition out of active, and the new leveler forgets
                // every session, so warm-up starts over.
                if (_wasActive)
                {
                    _wasActive = false;
                    RestoreBaseVolumes();
                    _leveler = new MusicLeveler();
                }
                return;
            }
            // Suspended ticks still advance _lastTick but leave the leveler state intact.
            if (_suspensions > 0) return;
            _wasActive = true;
            var readings = _probe.Read(ProcessName);
            foreach (var (sessionId, volume) in _leveler.Update(readings, elapsed, _time.GetUtcNow()))
                _probe.SetVolume(sessionId, volume);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A falha de uma leitura não deve parar o atendimento de voz.
            await LogErrorAsync(ex).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the loop, and RunAsync swallows its cancellation exception, before
        // volumes are restored under the gate.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop is not null) await _loop.ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try { RestoreBaseVolumes(); } finally { _gate.Release(); }
        _stop.Dispose();
    }

    void RestoreBaseVolumes()
    {
        foreach (var (sessionId, volume) in _leveler.BaseVolumes())
        {
            // Each session is restored on its own, so one failing write does not stop the rest.
            try { _probe.SetVolume(sessionId, volume); } catch { }
        }
    }

    bool SafeCanRun()
    {
        // A check that throws counts as not allowed, which triggers the restore path.
        try { return _canRun(); } catch { return false; }
    }

    async Task RunAsync()
    {
        using var timer = new PeriodicTimer(Interval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                await TickAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    async Task LogErrorAsync(Exception ex)
    {
        var now = _time.GetUtcNow();
        // At most one log entry is written every 10 minutes; other errors in that span are dropped
        // silently.
        if (now - _lastErrorLog < ErrorLogInterval) return;
        _lastErrorLog = now;
        try
        {
            await _log.WriteAsync("nivelador.falhou", "O nivelador ignorou uma leitura do mixer.", ex)
                .ConfigureAwait(false);
        }
        catch { /* O diagnóstico não pode derrubar o nivelador. */ }
    }

    async Task ResumeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _suspensions--;
            // Zeroing makes the first tick after a pause use no elapsed time rather than the
            // length of the pause.
            _lastTick = 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    sealed class Suspension(MusicLevelerService owner) : IAsyncDisposable
    {
        int _disposed;
        public async ValueTask DisposeAsync()
        {
            // The Exchange makes a repeated dispose resume only once, so one handle cannot
            // decrement the counter twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) await owner.ResumeAsync().ConfigureAwait(false);
        }
    }
}
