/*
 * Drives MusicLeveler with a fake mixer session, in 100 ms steps on a clock the test moves, and
 * MusicLevelerService with a FakeTimeProvider. The tests check four things: a loud stretch is cut
 * by no more than 6 dB, a change made in the player becomes the new base, nothing is read while
 * the service is suspended, and disabling restores the base volume.
 */
using CalleVia.Core;
using Microsoft.Extensions.Time.Testing;

namespace CalleVia.Tests;

public sealed class LevelerTests
{
    /// <summary>Stands in for the Windows mixer: one player session whose level the test sets.</summary>
    sealed class FakeProbe : IMusicLevelProbe
    {
        public float Peak { get; set; } = 0.1f;
        public float Volume { get; set; } = 0.5f;
        public int Reads { get; private set; }
        public List<float> Written { get; } = [];

        public IReadOnlyList<MusicLevelReading> Read(string processName) { Reads++; return [new("sessao", Peak, Volume)]; }
        public void SetVolume(string sessionId, float volume) { Written.Add(volume); Volume = volume; }
    }

    static readonly DateTimeOffset Start = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each tick moves now on by 100 ms and passes one reading to the leveler. Every volume it
    /// returns is applied to the probe, as the mixer would do, for seconds × 10 ticks in all.
    /// </summary>
    static void Feed(MusicLeveler leveler, FakeProbe probe, double seconds, ref DateTimeOffset now)
    {
        for (var tick = 0; tick < seconds * 10; tick++)
        {
            now = now.AddMilliseconds(100);
            foreach (var (_, volume) in leveler.Update(probe.Read("Spotify"), TimeSpan.FromMilliseconds(100), now))
                probe.SetVolume("sessao", volume);
        }
    }

    [Fact]
    public void LevelerCutsALoudStretchWithinSixDecibelsAndTakesAManualChangeAsTheNewBase()
    {
        var leveler = new MusicLeveler();
        var probe = new FakeProbe();
        var now = Start;

        // Two minutes at a steady peak of 0.1 give the leveler nothing to correct.
        Feed(leveler, probe, 120, ref now);
        Assert.Empty(probe.Written);

        probe.Peak = 0.4f;
        Feed(leveler, probe, 60, ref now);
        Assert.NotEmpty(probe.Written);
        // A 6 dB cut of 0.5 is 0.5 × 10^(−6/20) ≈ 0.2506, so the volume must lie between about
        // 0.25 and 0.45. The base stays at 0.5.
        Assert.InRange(probe.Volume, 0.5f * MathF.Pow(10, -6f / 20) - 0.001f, 0.45f);
        Assert.Equal(0.5f, leveler.BaseVolumes()["sessao"], 3);

        // A change made in the player counts as the person's new level, the current cut divided out.
        var cut = probe.Volume / 0.5f;
        probe.Volume = 0.2f;
        Feed(leveler, probe, 0.1, ref now);
        // For example, if the cut has left 0.3 (cut 0.6), setting the player to 0.2 gives a base
        // of 0.2 / 0.6 ≈ 0.333.
        Assert.Equal(0.2 / cut, leveler.BaseVolumes()["sessao"], 0.01);
    }

    [Fact]
    public async Task ServiceRestsWhileAnAnnouncementPlaysAndRestoresVolumesWhenDisabled()
    {
        var probe = new FakeProbe();
        var clock = new FakeTimeProvider(Start);
        using var folder = new TestFolder();
        var service = new MusicLevelerService(probe, new CalleVia.Audio.FileLocalLog(folder.Path), clock) { Enabled = true };
        async Task Run(double seconds)
        {
            for (var tick = 0; tick < seconds * 10; tick++) { clock.Advance(TimeSpan.FromMilliseconds(100)); await service.TickAsync(); }
        }

        await Run(120);
        probe.Peak = 0.4f;
        await Run(30);
        Assert.True(probe.Volume < 0.5f);

        var reads = probe.Reads;
        // While the suspension handle is held, ticks read nothing. The first tick after it is
        // released reads once.
        await using (await service.SuspendAsync())
        {
            await Run(5);
            Assert.Equal(reads, probe.Reads);
        }
        await Run(0.1);
        Assert.Equal(reads + 1, probe.Reads);

        service.Enabled = false;
        await Run(0.1);
        // Disabling the service puts the session back at its base of 0.5.
        Assert.Equal(0.5f, probe.Volume, 3);
        await service.DisposeAsync();
    }
}
