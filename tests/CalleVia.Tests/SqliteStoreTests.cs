/*
 * Runs the SQLite store against a real database file in a temporary folder. Phrases and schedules
 * are written, updated, read back and deleted, and history and settings round-trip. Out-of-range
 * values are refused. A hand-built version-one database is upgraded to version 3 after a backup
 * that keeps the old data.
 */
using CalleVia.Core;
using CalleVia.Data;
using Microsoft.Data.Sqlite;

namespace CalleVia.Tests;

public sealed class SqliteStoreTests
{
    /// <summary>
    /// DateTimeOffset equality compares instants, so assertions on this UTC-3 value pass even if
    /// the store returns another offset.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 14, 9, 30, 0, TimeSpan.FromHours(-3));

    [Fact]
    public async Task PhrasesAndSchedulesRoundTripWithBreaksAndTemplateKeys()
    {
        using var folder = new TestFolder();
        var store = new SqliteCalleViaStore(Path.Combine(folder.Path, "callevia.db"));
        await store.InitializeAsync();
        var phrase = new Phrase(Guid.NewGuid(), "Açaí do Zé", "Peça seu açaí.", PhraseCategories.Ads, "a.mp3", true, Now, Now, 4);
        var schedule = new AnnouncementSchedule(Guid.NewGuid(), "Anúncios · dias úteis", ScheduleKind.Distributed, null, PhraseCategories.Ads,
            null, 60, 370, 1290, WeekDays.Weekdays, false, Now, Now, "anuncios:31", [new MinuteRange(690, 840)]);

        await ((IPhraseStore)store).UpsertAsync(phrase);
        await ((IScheduleStore)store).UpsertAsync(schedule);
        // Upserting the same id updates the row, so one schedule comes back, carrying the new name
        // and active flag.
        await ((IScheduleStore)store).UpsertAsync(schedule with { Name = "Anúncios", IsActive = true });

        // Timestamps are overwritten with Now before comparing, so only the other fields must
        // round-trip.
        Assert.Equal(phrase, Assert.Single(await ((IPhraseStore)store).ListAsync()) with { CreatedAt = Now, UpdatedAt = Now });
        var stored = Assert.Single(await ((IScheduleStore)store).ListAsync());
        Assert.Equal(("Anúncios", true, "anuncios:31", WeekDays.Weekdays, Now), (stored.Name, stored.IsActive, stored.TemplateKey, stored.Days, stored.LastRunAt));
        Assert.Equal([new MinuteRange(690, 840)], stored.Breaks);

        await ((IPhraseStore)store).DeleteAsync(phrase.Id);
        await ((IScheduleStore)store).DeleteAsync(schedule.Id);
        Assert.Empty(await ((IPhraseStore)store).ListAsync());
        Assert.Empty(await ((IScheduleStore)store).ListAsync());
    }

    [Fact]
    public async Task HistoryAndSettingsRoundTripAndInvalidValuesAreRefused()
    {
        using var folder = new TestFolder();
        var store = new SqliteCalleViaStore(Path.Combine(folder.Path, "callevia.db"));
        await store.InitializeAsync();
        IHistoryStore history = store;
        ISettingsStore settings = store;

        // The store replaces the 0 id with its own and returns it.
        var first = await history.AddAsync(new PlaybackHistoryItem(0, Now, Guid.NewGuid(), "Água", "Hidratação", PlaybackResult.Success, null!));
        var second = await history.AddAsync(new PlaybackHistoryItem(0, Now.AddMinutes(5), null, "Avulsa", "Avisos", PlaybackResult.Error, "sem saída"));
        // Recent history is newest first, so the item five minutes later comes before the first.
        Assert.Equal([second, first], (await history.ListRecentAsync()).Select(item => item.Id));
        // Only the item at Now + 5 minutes falls after Now + 1 minute.
        Assert.Equal("sem saída", Assert.Single(await history.ListSinceAsync(Now.AddMinutes(1))).Error);

        Assert.Equal(AppSettings.Default, await settings.LoadAsync());
        var hours = new BusinessHours([DayHours.Open(DayOfWeek.Monday, new MinuteRange(360, 720), new MinuteRange(840, 1320))]);
        var saved = AppSettings.Default with { MusicProcessName = "Spotify", DuckVolume = 0.3f, BusinessHours = hours, MusicLevelerEnabled = true };
        await settings.SaveAsync(saved);
        var loaded = await settings.LoadAsync();
        Assert.Equal(saved with { BusinessHours = null }, loaded with { BusinessHours = null });
        Assert.Equal(hours.Days[0].OpenPeriods, loaded.BusinessHours!.For(DayOfWeek.Monday).OpenPeriods);

        // Each refusal is an ArgumentOutOfRangeException: a duck volume of 1.5, a fixed time of
        // 1400 outside the 480–1320 window, and a request for zero recent items.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => settings.SaveAsync(saved with { DuckVolume = 1.5f }));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ((IScheduleStore)store).UpsertAsync(
            Rig.Schedule("Fora da janela", ScheduleKind.FixedTime, "Avisos", fixedTime: 1400, start: 480, end: 1320)));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => history.ListRecentAsync(0));
    }

    [Fact]
    public async Task VersionOneDatabaseIsUpgradedAfterAVerifiedBackup()
    {
        using var folder = new TestFolder();
        var path = Path.Combine(folder.Path, "callevia.db");
        var legacyId = ScheduleTemplates.LegacyIds[ScheduleTemplates.Key(ScheduleTemplates.Hydration, WeekDays.Weekdays)];
        // Pooling=False lets disposal close the file rather than leave it held by the pool.
        await using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Version one has no template key or break columns; its single weekday hydration row
            // (days 31) carries the legacy id.
            command.CommandText = $"""
                CREATE TABLE schema_migrations (version INTEGER NOT NULL PRIMARY KEY, applied_at TEXT NOT NULL);
                INSERT INTO schema_migrations VALUES (1, '2025-01-01T00:00:00.0000000+00:00');
                CREATE TABLE phrases (id TEXT NOT NULL PRIMARY KEY, title TEXT NOT NULL, body TEXT NOT NULL, category TEXT NOT NULL,
                    audio_file_path TEXT NOT NULL, is_active INTEGER NOT NULL, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
                CREATE TABLE schedules (id TEXT NOT NULL PRIMARY KEY, name TEXT NOT NULL, kind INTEGER NOT NULL, phrase_id TEXT NULL,
                    category TEXT NULL, fixed_time_minutes INTEGER NULL, interval_minutes INTEGER NULL, window_start_minutes INTEGER NOT NULL,
                    window_end_minutes INTEGER NOT NULL, days INTEGER NOT NULL, is_active INTEGER NOT NULL, last_run_at TEXT NULL, created_at TEXT NOT NULL);
                INSERT INTO schedules VALUES ('{legacyId:D}', 'Hidratação', 1, NULL, 'Hidratação', NULL, 90, 375, 1305, 31, 1, NULL, '2025-01-01T00:00:00.0000000+00:00');
                """;
            await command.ExecuteNonQueryAsync();
        }

        var store = new SqliteCalleViaStore(path);
        await store.InitializeAsync();

        // The upgrade reaches version 3 with no warning, and the legacy row gains the key
        // hidratacao:31.
        Assert.Equal((3, (string?)null), (store.CurrentSchemaVersion, store.MigrationWarning));
        var upgraded = Assert.Single(await ((IScheduleStore)store).ListAsync());
        Assert.Equal("hidratacao:31", upgraded.TemplateKey);
        Assert.True(File.Exists(store.MigrationBackupPath));
        // The backup is opened read-only so the check cannot change it; "1:1" means it still holds
        // schema version 1 and one schedule.
        await using var backup = new SqliteConnection($"Data Source={store.MigrationBackupPath};Mode=ReadOnly;Pooling=False");
        await backup.OpenAsync();
        var check = backup.CreateCommand();
        check.CommandText = "SELECT (SELECT MAX(version) FROM schema_migrations) || ':' || (SELECT COUNT(*) FROM schedules);";
        Assert.Equal("1:1", await check.ExecuteScalarAsync());
    }
}
