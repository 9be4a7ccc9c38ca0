/*
 * Levels each audio session's volume over long periods by moving a per-session gain toward the gap
 * between a 20-second and a long smoothed power of the source peak. Update returns only volumes
 * worth writing. Session state outlives a session reappearing under a new id and is dropped after
 * an hour unseen. BaseVolumes gives the user's own levels so they can be restored.
 */
namespace CalleVia.Core;

/// <summary>Nivelador puro de longo prazo; sem I/O ou relógio do Windows.</summary>
public sealed class MusicLeveler
{
    public const double MaximumCutDb = -6;
    public const double MaximumBoostDb = 3;

    const double SilencePeak = 0.003;
    const double ShortWindowSeconds = 20;
    const double LongWindowSeconds = 600;
    const double WarmupSeconds = 30;
    const double SlewDbPerSecond = 0.30;
    const double DeadbandDb = 2;
    const float ManualChangeTolerance = 0.015f;
    const float WriteTolerance = 0.004f;
    static readonly TimeSpan VanishedAfter = TimeSpan.FromSeconds(1);
    static readonly TimeSpan ForgetAfter = TimeSpan.FromHours(1);

    readonly Dictionary<string, SessionState> _sessions = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, float> Update(
        IReadOnlyList<MusicLevelReading> readings,
        TimeSpan elapsed,
        DateTimeOffset now)
    {
        // Caps each step at 2 s so a long gap between calls cannot move the averages or the gain
        // in one jump. Negative elapsed becomes 0, which skips smoothing.
        var seconds = Math.Clamp(elapsed.TotalSeconds, 0, 2);
        var commands = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var reading in readings)
        {
            if (!_sessions.TryGetValue(reading.SessionId, out var state))
            {
                // A new id first tries to take over a recently vanished session at the same
                // volume, keeping its averages and gain.
                state = AdoptVanished(reading.Volume, now) ?? new SessionState(reading.Volume);
                _sessions[reading.SessionId] = state;
            }
            else if (Math.Abs(reading.Volume - state.LastVolume) > ManualChangeTolerance)
            {
                // A volume far from the last one written means the user moved it, so dividing by
                // the current gain recovers the base: a gain of -3 dB (×0.708) and a volume of 0.5
                // give a base of 0.706.
                state.BaseVolume = Math.Clamp(reading.Volume / (float)DbToGain(state.GainDb), 0, 1);
                state.LastVolume = reading.Volume;
            }

            state.LastSeen = now;
            if (reading.IsMuted || reading.SourcePeak < SilencePeak || seconds <= 0) continue;

            var sample = (double)reading.SourcePeak * reading.SourcePeak;
            state.ActiveSeconds += seconds;
            state.ShortPower = Smooth(state.ShortPower, sample, seconds, ShortWindowSeconds);
            // The long window grows with active time up to 600 s, so early on both averages follow
            // the music at a similar pace.
            var longWindow = Math.Clamp(state.ActiveSeconds, seconds, LongWindowSeconds);
            state.LongPower = Smooth(state.LongPower, sample, seconds, longWindow);
            if (state.ActiveSeconds < WarmupSeconds || state.BaseVolume <= 0) continue;

            // Caps the boost so that base times gain stays at or below 1: a base of 0.8 is -1.94
            // dB, which allows at most +1.94 dB.
            var ceiling = Math.Min(MaximumBoostDb, -GainToDb(state.BaseVolume));
            // This is positive when the last 20 s are quieter than the long average: a long level
            // of -20 dB and a short level of -14 dB give -6, a full cut.
            var outlier = PowerToDb(state.LongPower) - PowerToDb(state.ShortPower);
            var target = Math.Clamp(outlier, MaximumCutDb, Math.Max(0, ceiling));
            // Motion starts only once the target is 2 dB away and stops within 0.25 dB, so small
            // swings do not keep the volume drifting.
            if (Math.Abs(target - state.GainDb) >= DeadbandDb) state.Moving = true;
            else if (Math.Abs(target - state.GainDb) < 0.25) state.Moving = false;
            if (!state.Moving) continue;

            // At 0.3 dB/s, a 0.1 s tick moves the gain by at most 0.03 dB.
            var maximumStep = SlewDbPerSecond * seconds;
            state.GainDb += Math.Clamp(target - state.GainDb, -maximumStep, maximumStep);
            var wanted = Math.Clamp((float)(state.BaseVolume * DbToGain(state.GainDb)), 0, 1);
            // LastVolume changes only when a command is emitted, so the manual-change check
            // compares against what was actually written.
            if (Math.Abs(wanted - state.LastVolume) < WriteTolerance) continue;
            state.LastVolume = wanted;
            commands[reading.SessionId] = wanted;
        }

        foreach (var pair in _sessions.Where(pair => now - pair.Value.LastSeen > ForgetAfter).ToList())
            _sessions.Remove(pair.Key);
        return commands;
    }

    /// <summary>
    /// Lists only the sessions whose written volume is at least the write tolerance away from base,
    /// that is, those the leveler has moved.
    /// </summary>
    public IReadOnlyDictionary<string, float> BaseVolumes()
        => _sessions.Where(pair => Math.Abs(pair.Value.LastVolume - pair.Value.BaseVolume) >= WriteTolerance)
            .ToDictionary(pair => pair.Key, pair => pair.Value.BaseVolume, StringComparer.Ordinal);

    SessionState? AdoptVanished(float volume, DateTimeOffset now)
    {
        var match = _sessions
            .Where(pair => now - pair.Value.LastSeen >= VanishedAfter
                && Math.Abs(pair.Value.LastVolume - volume) <= ManualChangeTolerance)
            .OrderByDescending(pair => pair.Value.LastSeen)
            .FirstOrDefault();
        // With no match, FirstOrDefault yields a default pair whose Value is null.
        if (match.Value is null) return null;
        _sessions.Remove(match.Key);
        match.Value.LastVolume = volume;
        return match.Value;
    }

    /// <summary>
    /// The first sample seeds the average, and later ones form an exponential average: 0.1 s in a
    /// 20 s window moves it about 0.5% toward the sample.
    /// </summary>
    static double Smooth(double? current, double value, double seconds, double window)
        => current is null ? value : current.Value + (value - current.Value) * (1 - Math.Exp(-seconds / window));
    /// <summary>
    /// The floors keep Log10 finite, so zero power or zero gain reads as -120 dB.
    /// </summary>
    static double PowerToDb(double? power) => 10 * Math.Log10(Math.Max(power ?? 0, 1e-12));
    static double GainToDb(double gain) => 20 * Math.Log10(Math.Max(gain, 1e-6));
    static double DbToGain(double db) => Math.Pow(10, db / 20);

    sealed class SessionState(float volume)
    {
        public float BaseVolume { get; set; } = volume;
        public float LastVolume { get; set; } = volume;
        public double GainDb { get; set; }
        public double? ShortPower { get; set; }
        public double? LongPower { get; set; }
        public double ActiveSeconds { get; set; }
        public bool Moving { get; set; }
        public DateTimeOffset LastSeen { get; set; }
    }
}
