/*
 * Builds the real store, log, ducking recovery, ducking service, announcement queue and phrase
 * library on one temporary folder and a fake clock. Fake session and player objects stand in for
 * the audio devices. The fakes record each call in order, can be told to fail, and can run a
 * callback mid-playback. Disposing the rig stops the queue and then deletes the folder.
 */
using CalleVia.Audio;
using CalleVia.Core;
using CalleVia.Data;
using Microsoft.Extensions.Time.Testing;

namespace CalleVia.Tests;

/// <summary>
/// The services as the program joins them, on a temporary folder and a fake clock; only the
/// Windows audio devices are fakes.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    /// <summary>
    /// Folder, Sessions and Player come from property initializers, which run before this body, so
    /// the folder and fakes already exist when the services are built.
    /// </summary>
    public Rig()
    {
        // The planner compares dates in the machine's own zone, so the clock runs in it too.
        Clock = new FakeTimeProvider(Local(2026, 12, 14, 8, 0));
        Clock.SetLocalTimeZone(TimeZoneInfo.Local);
        Store = new SqliteCalleViaStore(Path.Combine(Folder.Path, "callevia.db"));
        // Constructors cannot await, so schema setup is waited on synchronously and the database
        // is ready before any test touches the store.
        Store.InitializeAsync().GetAwaiter().GetResult();
        Log = new FileLocalLog(Folder.Path);
        Recovery = new JsonDuckingRecoveryStore(Folder.Path);
        Ducking = new AudioDuckingService(Sessions, Player, Recovery);
        Queue = new AnnouncementQueue(Ducking, Store, Store, Log, Clock);
        Library = new PhraseLibrary(Store, new LocalManagedAudioLibrary(Folder.Path), Clock);
    }

    public TestFolder Folder { get; } = new();
    public FakeTimeProvider Clock { get; }
    public SqliteCalleViaStore Store { get; }
    public IPhraseStore Phrases => Store;
    public IScheduleStore Schedules => Store;
    public IHistoryStore History => Store;
    public ISettingsStore Settings => Store;
    public FileLocalLog Log { get; }
    public JsonDuckingRecoveryStore Recovery { get; }
    public FakeSessions Sessions { get; } = new();
    public FakePlayer Player { get; } = new();
    public AudioDuckingService Ducking { get; }
    public AnnouncementQueue Queue { get; }
    public PhraseLibrary Library { get; }

    /// <summary>
    /// Uses the local zone's offset at that wall time, so daylight saving is honoured: in a zone at
    /// UTC-3, Local(2026, 12, 14, 8, 0) is 08:00-03:00, which is 11:00 UTC.
    /// </summary>
    public static DateTimeOffset Local(int year, int month, int day, int hour, int minute)
    {
        var time = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Unspecified);
        return new DateTimeOffset(time, TimeZoneInfo.Local.GetUtcOffset(time));
    }

    /// <summary>Moves the clock forward to a local time of the same day.</summary>
    public void At(int hour, int minute) =>
        Clock.SetUtcNow(Local(2026, 12, 14, hour, minute).ToUniversalTime());

    public async Task<Phrase> PhraseAsync(string title, string category, int? dailyPlays = null)
    {
        // Each source file gets a fresh GUID name under origem/ and the title as its text, so
        // phrases with equal titles still get distinct files.
        var audio = Folder.File($"origem/{Guid.NewGuid():N}.mp3", title);
        return await Library.SaveAsync(new SavePhraseRequest(null, title, "Texto de " + title, category, audio, true, dailyPlays));
    }

    /// <summary>
    /// Defaults to a 480–1320 window (08:00–22:00), every day, active and never run; CreatedAt
    /// comes from the real clock, not Clock.
    /// </summary>
    public static AnnouncementSchedule Schedule(string name, ScheduleKind kind, string category, int? fixedTime = null, int? interval = null, int start = 480, int end = 1320)
        => new(Guid.NewGuid(), name, kind, null, category, fixedTime, interval, start, end, WeekDays.EveryDay, true, null, DateTimeOffset.UtcNow);

    /// <summary>
    /// Directory.GetFiles throws if nothing has created the Logs folder yet.
    /// </summary>
    public string LogText() =>
        string.Concat(Directory.GetFiles(Path.Combine(Folder.Path, "Logs")).Select(File.ReadAllText));

    public async ValueTask DisposeAsync()
    {
        // The queue is disposed before the folder it was built on is deleted.
        await Queue.DisposeAsync();
        Folder.Dispose();
    }
}

/// <summary>Stands in for the Windows session controller: one music session at 80%.</summary>
public sealed class FakeSessions : IAudioSessionController
{
    public List<string> Calls { get; } = [];
    public int SessionCount { get; set; } = 1;
    public Exception? RestoreError { get; set; }

    public Task<AudioSourceSnapshot> CaptureAsync(string processName, CancellationToken cancellationToken = default)
    {
        Calls.Add("capture:" + processName);
        // Builds SessionCount sessions at 0.8 volume with process ids 100, 101 and so on; a count
        // of 0 gives a snapshot with no sessions.
        var sessions = Enumerable.Range(0, SessionCount)
            .Select(index => new AudioSessionVolume("saida", "sessao-" + index, 100 + index, "Spotify", 0.8f, false))
            .ToList();
        return Task.FromResult(new AudioSourceSnapshot(processName, "Caixa de som", DateTimeOffset.UtcNow, sessions));
    }

    public Task DuckAsync(AudioSourceSnapshot snapshot, float maximumVolume, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        Calls.Add($"duck:{maximumVolume}");
        return Task.CompletedTask;
    }

    public Task RestoreAsync(AudioSourceSnapshot snapshot, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        // The call is recorded before RestoreError is applied, so a failed restore still appears
        // in Calls with its session count.
        Calls.Add("restore:" + snapshot.Sessions.Count);
        return RestoreError is null ? Task.CompletedTask : Task.FromException(RestoreError);
    }
}

/// <summary>Stands in for the output device: records each file it was asked to play.</summary>
public sealed class FakePlayer : IAnnouncementPlayer
{
    public List<string> Played { get; } = [];
    public Exception? Error { get; set; }
    public Func<Task>? During { get; set; }

    public async Task PlayAsync(string filePath, string? outputDeviceId = null, float volume = 0.15f, CancellationToken cancellationToken = default)
    {
        // The path is recorded first, so a play that fails still counts as played; During runs
        // before Error is thrown.
        Played.Add(filePath);
        if (During is not null) await During();
        if (Error is not null) throw Error;
    }
}
