using CalleVia.Audio;
using CalleVia.Core;

namespace CalleVia.Tests;

public sealed class PlaybackTests
{
    static DuckingRequest Request(string file = "aviso.wav") => new("Spotify.exe", file, DuckingOptions.Default, "saida-1");

    [Fact]
    public async Task MusicIsDuckedForTheAnnouncementAndRestoredAfterIt()
    {
        await using var rig = new Rig();
        rig.Player.During = async () =>
        {
            Assert.Equal(["capture:Spotify.exe", "duck:0.18"], rig.Sessions.Calls);
            Assert.NotNull(await rig.Recovery.LoadAsync());
        };

        var result = await rig.Ducking.PlayAsync(Request());

        Assert.Equal(new DuckingResult(1, 80, "Caixa de som"), result);
        Assert.Equal(["capture:Spotify.exe", "duck:0.18", "restore:1"], rig.Sessions.Calls);
        Assert.Equal(["aviso.wav"], rig.Player.Played);
        Assert.Null(await rig.Recovery.LoadAsync());
    }

    [Fact]
    public async Task WithoutMusicTheAnnouncementPlaysWithoutDucking()
    {
        await using var rig = new Rig();
        rig.Sessions.SessionCount = 0;

        Assert.Equal(0, (await rig.Ducking.PlayAsync(Request())).SessionCount);

        Assert.Equal(["capture:Spotify.exe"], rig.Sessions.Calls);
        Assert.Single(rig.Player.Played);
    }

    [Fact]
    public async Task FailedPlaybackStillRestoresTheMusic()
    {
        await using var rig = new Rig();
        rig.Player.Error = new IOException("arquivo corrompido");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Ducking.PlayAsync(Request()));

        Assert.Equal("A locução falhou, mas o volume original foi restaurado com segurança.", error.Message);
        Assert.IsType<IOException>(error.InnerException);
        Assert.Equal("restore:1", rig.Sessions.Calls[^1]);
        Assert.Null(await rig.Recovery.LoadAsync());
    }

    [Fact]
    public async Task InterruptedAnnouncementIsRestoredAtTheNextStart()
    {
        await using var rig = new Rig();
        rig.Sessions.RestoreError = new InvalidOperationException("sessão sumiu");
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Ducking.PlayAsync(Request()));
        Assert.NotNull(await rig.Recovery.LoadAsync());

        var sessions = new FakeSessions();
        var restarted = new AudioDuckingService(sessions, new FakePlayer(), new JsonDuckingRecoveryStore(rig.Folder.Path));

        Assert.True(await restarted.RecoverPendingAsync());
        Assert.Equal(["restore:1"], sessions.Calls);
        Assert.False(await restarted.RecoverPendingAsync());
    }

    [Fact]
    public async Task QueueRecordsEachPlayAndSkipsAScheduledOneInsideTheMinimumInterval()
    {
        await using var rig = new Rig();
        var phrase = await rig.PhraseAsync("Água", "Hidratação");
        var completed = new List<PlaybackHistoryItem>();
        rig.Queue.PlaybackCompleted += (_, item) => completed.Add(item);

        var played = await rig.Queue.EnqueueAsync(new AnnouncementRequest(phrase, PlaybackOrigin.Schedule));
        rig.Clock.Advance(TimeSpan.FromMinutes(9));
        var skipped = await rig.Queue.EnqueueAsync(new AnnouncementRequest(phrase, PlaybackOrigin.Schedule));
        var manual = await rig.Queue.EnqueueAsync(new AnnouncementRequest(phrase, PlaybackOrigin.Manual));
        rig.Player.Error = new IOException("sem saída de áudio");
        rig.Clock.Advance(TimeSpan.FromMinutes(10));
        var failed = await rig.Queue.EnqueueAsync(new AnnouncementRequest(phrase, PlaybackOrigin.Schedule));

        Assert.Equal([PlaybackResult.Success, PlaybackResult.Skipped, PlaybackResult.Success, PlaybackResult.Error],
            new[] { played, skipped, manual, failed }.Select(item => item.Result));
        Assert.Equal("Ignorada pelo intervalo mínimo entre locuções.", skipped.Error);
        Assert.Equal(3, rig.Player.Played.Count);
        Assert.Equal([failed.Id, manual.Id, skipped.Id, played.Id], (await rig.History.ListRecentAsync()).Select(item => item.Id));
        Assert.Contains("locucao.falhou", rig.LogText());
        Assert.True(SpinWait.SpinUntil(() => completed.Count == 4, TimeSpan.FromSeconds(5)));
    }
}
