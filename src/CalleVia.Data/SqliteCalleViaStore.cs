/*
 * Keeps the program's phrases, announcement schedules, playback history and single settings record
 * in one SQLite file, and serves them through several store interfaces. InitializeAsync must run
 * first. It creates the tables, reads the highest recorded schema version and upgrades older
 * files, taking a verified backup copy before it alters an existing one. The data methods each
 * open their own short-lived connection and consult CurrentSchemaVersion, so they leave out the
 * daily_plays, template_key and breaks columns when a file could not be upgraded. Dates are stored
 * as UTC round-trip strings, so text order in SQL matches time order.
 */
using System.Globalization;
using System.Text.Json;

using CalleVia.Core;

using Microsoft.Data.Sqlite;

namespace CalleVia.Data;

/// <summary>
/// One instance serves all six interfaces over the same file. It holds no open connection between
/// calls, so the only shared state is the connection string and the schema version that
/// InitializeAsync finds.
/// </summary>
public sealed class SqliteCalleViaStore :
    IDatabaseInitializer,
    IPhraseStore,
    IScheduleStore,
    IHistoryStore,
    ISettingsStore,
    IDatabaseBackup
{
    /// <summary>
    /// Highest version the migrations below produce. It also names the pre-upgrade backup, whose
    /// reason becomes antes-v3.
    /// </summary>
    public const int SchemaVersion = 3;

    private readonly string _connectionString;
    private readonly string _databasePath;
    /// <summary>
    /// Starts at SchemaVersion, so until InitializeAsync has read the file, HasVersion2 and
    /// HasVersion3 are true and every query names the newer columns. InitializeAsync lowers it when
    /// an upgrade stops short.
    /// </summary>
    public int CurrentSchemaVersion { get; private set; } = SchemaVersion;

    public SqliteCalleViaStore(string? databasePath = null)
    {
        // A null path falls back to the shared default location. The path is kept so that backups
        // can be written into a folder beside it.
        _databasePath = databasePath ?? CalleViaDataPaths.DatabasePath;
        // Pooling is off, so each OpenAsync builds a fresh connection. ForeignKeys = true is what
        // makes deleting a phrase set schedules.phrase_id to NULL through the ON DELETE SET NULL
        // clause in the schedules table.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource      = _databasePath,
            Mode            = SqliteOpenMode.ReadWriteCreate,
            Cache           = SqliteCacheMode.Shared,
            ForeignKeys     = true,
            Pooling         = false
        }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The folder is created first because SQLite can create the database file but not missing
        // directories. A bare file name resolves against the current directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(_databasePath));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();

        // Every statement here is idempotent, so the batch runs on each start. WAL mode is stored
        // in the file and persists for later connections, while synchronous applies only to the
        // connection running it. These tables are the version 1 layout: daily_plays, template_key
        // and breaks appear only through the migrations, even on a brand-new file.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;

            CREATE TABLE IF NOT EXISTS schema_migrations (
                version INTEGER NOT NULL PRIMARY KEY,
                applied_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS phrases (
                id TEXT NOT NULL PRIMARY KEY,
                title TEXT NOT NULL,
                body TEXT NOT NULL,
                category TEXT NOT NULL,
                audio_file_path TEXT NOT NULL,
                is_active INTEGER NOT NULL CHECK (is_active IN (0, 1)),
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_phrases_category_active
                ON phrases(category, is_active);

            CREATE TABLE IF NOT EXISTS schedules (
                id TEXT NOT NULL PRIMARY KEY,
                name TEXT NOT NULL,
                kind INTEGER NOT NULL,
                phrase_id TEXT NULL,
                category TEXT NULL,
                fixed_time_minutes INTEGER NULL,
                interval_minutes INTEGER NULL,
                window_start_minutes INTEGER NOT NULL,
                window_end_minutes INTEGER NOT NULL,
                days INTEGER NOT NULL,
                is_active INTEGER NOT NULL CHECK (is_active IN (0, 1)),
                last_run_at TEXT NULL,
                created_at TEXT NOT NULL,
                FOREIGN KEY (phrase_id) REFERENCES phrases(id) ON DELETE SET NULL
            );

            CREATE INDEX IF NOT EXISTS ix_schedules_active
                ON schedules(is_active);

            CREATE TABLE IF NOT EXISTS playback_history (
                id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                occurred_at TEXT NOT NULL,
                phrase_id TEXT NULL,
                phrase_title TEXT NOT NULL,
                category TEXT NOT NULL,
                result INTEGER NOT NULL,
                error TEXT NULL
            );

            CREATE INDEX IF NOT EXISTS ix_playback_history_occurred_at
                ON playback_history(occurred_at DESC);

            CREATE TABLE IF NOT EXISTS app_settings (
                id INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
                json TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            """;

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

        // An empty schema_migrations table reads as 0. That covers both a brand-new file and one
        // whose tables existed without a recorded version. The migrations check for each column
        // before adding it, so both cases can safely take the same path.
        var version = await ReadSchemaVersionAsync(connection, cancellationToken).ConfigureAwait(false);
        // For a new file, version 1 is recorded outside any transaction and both migrations
        // follow. Exceptions on this path are not caught, so a failure here propagates out of
        // InitializeAsync.
        if (version == 0)
        {
            await RecordVersionAsync(connection, null, 1, cancellationToken).ConfigureAwait(false);
            await MigrateToVersion2Async(connection, cancellationToken).ConfigureAwait(false);
            await MigrateToVersion3Async(connection, cancellationToken).ConfigureAwait(false);
            version = 3;
        }
        else if (version < 3)
        {
            // Antes de alterar o banco antigo, salva uma cópia dele.
            // Falha de backup não bloqueia o aplicativo.
            try
            {
                // The backup runs before any ALTER, so if it throws, the catch leaves the file
                // untouched at its old version. Example: a version 1 file whose backup succeeds
                // but whose version 3 step throws ends at version 2, because version 2 committed
                // in its own transaction. The warning then takes the second branch.
                MigrationBackupPath = await BackupAsync($"antes-v{SchemaVersion}", cancellationToken)
                    .ConfigureAwait(false);
                if (version < 2)
                {
                    await MigrateToVersion2Async(connection, cancellationToken)
                        .ConfigureAwait(false);
                    version = 2;
                }
                await MigrateToVersion3Async(connection, cancellationToken)
                    .ConfigureAwait(false);
                version = 3;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The message names the feature still missing: below version 2 the announcement
                // schedules, and at version 2 breaks within business hours. MigrationBackupPath
                // may already be set when this runs.
                MigrationWarning = version switch
                {
                    < 2 => $"Banco mantido na versão {version}, sem Anúncios: {exception.Message}",
                    _ => $"Banco mantido na versão {version}, sem intervalo no horário: " +
                        $"{exception.Message}"
                };
            }
        }

        // Holds 3 after any successful path; otherwise it holds the version reached by the last
        // migration that committed.
        CurrentSchemaVersion = version;
    }

    /// <summary>
    /// Set only when the pre-upgrade backup of an older file succeeded; null for new or already
    /// current files.
    /// </summary>
    public string? MigrationBackupPath { get; private set; }
    /// <summary>
    /// Set only when upgrading an older file failed. The store then keeps working at the older
    /// version, with the missing features refused or left out.
    /// </summary>
    public string? MigrationWarning { get; private set; }

    /// <summary>
    /// Both flags read CurrentSchemaVersion at call time. The query and upsert methods use them to
    /// splice optional columns into their SQL text.
    /// </summary>
    private bool HasVersion2 => CurrentSchemaVersion >= 2;
    private bool HasVersion3 => CurrentSchemaVersion >= 3;

    /// <summary>
    /// Writes a timestamped copy into a Backups folder beside the database. It returns the copy's
    /// path only after SQLite's integrity check on that copy reports ok. The reason text goes into
    /// the file name unchanged.
    /// </summary>
    public async Task<string> BackupAsync(string reason, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(_databasePath)) ?? ".", "Backups");
        Directory.CreateDirectory(folder);
        // Uses local time to the second, so two backups with the same reason in the same second
        // collide and take the numbered suffix below.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, $"callevia-{reason}-{stamp}.db");
        // se a cópia com esse nome já existe (duas ao mesmo tempo), acrescenta
        var collision = 2;
        // Suffixes start at 2. For example, callevia-x-20240101-120000.db becomes ...-120000-2.db
        // and then ...-3.db.
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"callevia-{reason}-{stamp}-{collision}.db");
            collision++;
        }

        // The copy is taken through an ordinary store connection, so it works while other
        // connections have the file open.
        await using (var connection = await OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            // VACUUM INTO escreve uma cópia consistente e compactada, mesmo com o banco ativo.
            command.CommandText = "VACUUM INTO $path;";
            // The target path is bound as a parameter because VACUUM INTO accepts an expression
            // for the file name. VACUUM INTO fails if that file already exists and is not empty,
            // which is why the loop above picks a free name.
            command.Parameters.AddWithValue("$path", path);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // a cópia só é devolvida depois de passar na verificação de integridade
        var verification = new SqliteConnectionStringBuilder
        {
            DataSource  = path,
            Mode        = SqliteOpenMode.ReadOnly,
            Pooling     = false
        }.ToString();
        await using (var connection = new SqliteConnection(verification))
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            var answer = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // integrity_check returns the single row "ok" when it finds no problems. Any other
            // first row, or a non-string result, throws, and the path is not returned.
            if (!string.Equals(answer as string, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"A cópia de segurança {path} não passou na verificação.");
            }
        }

        return path;
    }

    /// <summary>
    /// Returns the highest version recorded. COALESCE turns the NULL that MAX gives over an empty
    /// table into 0.
    /// </summary>
    private static async Task<int> ReadSchemaVersionAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// version is the primary key, so INSERT OR IGNORE keeps the first applied_at when a version is
    /// recorded twice. The transaction is null for the initial version 1 record and is the
    /// migration's own transaction otherwise. That way the version row commits or rolls back
    /// together with the changes it records.
    /// </summary>
    private static async Task RecordVersionAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        int version,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO schema_migrations(version, applied_at)
            VALUES ($version, $appliedAt);
            """;
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$appliedAt", FormatDate(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    // SQLite não aceita "ADD COLUMN IF NOT EXISTS": conferir as colunas primeiro
    private static async Task MigrateToVersion2Async(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        // All column additions, template links and the version 2 record share one transaction. If
        // any step throws before CommitAsync, disposing the uncommitted transaction rolls them all
        // back and the file stays at version 1.
        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        async Task AddColumnIfMissing(string table, string column, string definition)
        {
            await using var check = connection.CreateCommand();
            check.Transaction = transaction;
            check.CommandText =
                $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = $column;";
            check.Parameters.AddWithValue("$column", column);
            var exists = Convert.ToInt32(
                await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture) > 0;
            if (exists)
            {
                return;
            }

            await using var alter = connection.CreateCommand();
            alter.Transaction = transaction;
            // Identifiers and type definitions cannot be bound as parameters, so the whole
            // statement is built by interpolation.
            alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
            await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // On every existing row, the new daily_plays and template_key columns start as NULL.
        await AddColumnIfMissing("phrases", "daily_plays", "INTEGER NULL");
        await AddColumnIfMissing("schedules", "template_key", "TEXT NULL");

        // agendas da primeira instalação ganham a chave da biblioteca
        foreach (var (key, id) in ScheduleTemplates.LegacyIds)
        {
            // Each pair links a schedule id to a template key. The IS NULL test leaves any key
            // already set untouched, and an id with no matching row updates nothing.
            await using var link = connection.CreateCommand();
            link.Transaction = transaction;
            link.CommandText = """
                UPDATE schedules SET template_key = $key
                WHERE id = $id AND template_key IS NULL;
                """;
            link.Parameters.AddWithValue("$key", key);
            // Ids are stored in the D format (hyphenated, lower-case), so the id must be written
            // the same way to match.
            link.Parameters.AddWithValue("$id", id.ToString("D"));
            await link.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Recorded inside the transaction, so version 2 exists in schema_migrations only if the
        // columns and links committed with it.
        await RecordVersionAsync(connection, transaction, 2, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    // intervalo no horário (ex.: fecha para almoço das 12:00 às 14:00)
    private static async Task MigrateToVersion3Async(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Follows the same steps as version 2 for a single column: check, add if absent, record
        // version 3, commit. A throw before the commit rolls everything back and leaves the file
        // at version 2.
        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        await using (var check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText =
                "SELECT COUNT(*) FROM pragma_table_info('schedules') WHERE name = 'breaks';";
            var exists = Convert.ToInt32(
                await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture) > 0;
            if (!exists)
            {
                await using var alter = connection.CreateCommand();
                alter.Transaction = transaction;
                // breaks holds the text built by FormatBreaks; NULL means the schedule has no
                // breaks.
                alter.CommandText = "ALTER TABLE schedules ADD COLUMN breaks TEXT NULL;";
                await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        await RecordVersionAsync(connection, transaction, 3, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes each range as start-end in minutes, joined by semicolons. For example, ranges (720,
    /// 840) and (1080, 1110) become "720-840;1080-1110". A null or empty list is stored as NULL.
    /// </summary>
    private static string? FormatBreaks(IReadOnlyList<MinuteRange>? breaks) =>
        breaks is null or { Count: 0 }
            ? null
            : string.Join(";", breaks.Select(
                item => $"{item.Start.ToString(CultureInfo.InvariantCulture)}-" +
                    item.End.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Reverses FormatBreaks, so "720-840" yields one range from 720 to 840. NULL or blank text
    /// reads back as null, so a saved empty list also comes back as null rather than empty. An
    /// entry without a hyphen, or with a non-numeric part, makes the parse throw.
    /// </summary>
    private static IReadOnlyList<MinuteRange>? ParseBreaks(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : value.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Split('-'))
                .Select(parts => new MinuteRange(
                    int.Parse(parts[0], CultureInfo.InvariantCulture),
                    int.Parse(parts[1], CultureInfo.InvariantCulture)))
                .ToList();

    /// <summary>
    /// Sorted by category, then by title, both ignoring case. Before version 2 the query selects
    /// NULL in place of daily_plays, which keeps that value at ordinal 8, so the same reader code
    /// works for both layouts.
    /// </summary>
    async Task<IReadOnlyList<Phrase>> IPhraseStore.ListAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT id, title, body, category, audio_file_path, is_active, created_at, updated_at,
                   {(HasVersion2 ? "daily_plays" : "NULL")}
            FROM phrases
            ORDER BY category COLLATE NOCASE, title COLLATE NOCASE;
            """;

        var result = new List<Phrase>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // is_active reads as a bool from the 0 or 1 that the CHECK constraint allows. Both
            // dates parse back with their stored UTC offset.
            result.Add(new Phrase(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetBoolean(5),
                ParseDate(reader.GetString(6)),
                ParseDate(reader.GetString(7)),
                reader.IsDBNull(8) ? null : reader.GetInt32(8)));
        }

        return result;
    }

    /// <summary>
    /// Inserts a new phrase, or overwrites an existing one with the same id. created_at is missing
    /// from the update list, so the first stored creation time is kept even if the caller passes
    /// another.
    /// </summary>
    async Task IPhraseStore.UpsertAsync(Phrase phrase, CancellationToken cancellationToken)
    {
        ValidatePhrase(phrase);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // com a coluna ausente (banco ainda na versão antiga) a informação é ignorada sem erro
        var dailyColumn = HasVersion2 ? ", daily_plays" : "";
        var dailyValue = HasVersion2 ? ", $dailyPlays" : "";
        var dailyUpdate = HasVersion2 ? ",\n                daily_plays = excluded.daily_plays" : "";
        command.CommandText = $"""
            INSERT INTO phrases(id, title, body, category, audio_file_path, is_active, created_at, updated_at{dailyColumn})
            VALUES ($id, $title, $body, $category, $audioFilePath, $isActive, $createdAt, $updatedAt{dailyValue})
            ON CONFLICT(id) DO UPDATE SET
                title = excluded.title,
                body = excluded.body,
                category = excluded.category,
                audio_file_path = excluded.audio_file_path,
                is_active = excluded.is_active,
                updated_at = excluded.updated_at{dailyUpdate};
            """;

        command.Parameters.AddWithValue("$id", phrase.Id.ToString("D"));
        // Text fields are trimmed on write. Validation already rejected blank ones, so the trimmed
        // values are never empty. The audio path is stored exactly as given.
        command.Parameters.AddWithValue("$title", phrase.Title.Trim());
        command.Parameters.AddWithValue("$body", phrase.Text.Trim());
        command.Parameters.AddWithValue("$category", phrase.Category.Trim());
        command.Parameters.AddWithValue("$audioFilePath", phrase.AudioFilePath);
        command.Parameters.AddWithValue("$isActive", phrase.IsActive);
        command.Parameters.AddWithValue("$createdAt", FormatDate(phrase.CreatedAt));
        command.Parameters.AddWithValue("$updatedAt", FormatDate(phrase.UpdatedAt));
        // The $dailyPlays parameter is added whatever the version; the SQL text built above
        // decides whether it appears.
        AddNullable(command, "$dailyPlays", phrase.DailyPlays);

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes by id; a missing id deletes nothing and raises no error. Schedules that point at the
    /// phrase keep their row but get phrase_id set to NULL. History rows have no foreign key, so
    /// they keep the old id and the copied title.
    /// </summary>
    async Task IPhraseStore.DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await ExecuteDeleteAsync("phrases", id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sorted by name, ignoring case. On older layouts, the two NULL placeholders keep template_key
    /// and breaks at ordinals 13 and 14, so those fields simply read as null.
    /// </summary>
    async Task<IReadOnlyList<AnnouncementSchedule>> IScheduleStore.ListAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT id, name, kind, phrase_id, category, fixed_time_minutes, interval_minutes,
                   window_start_minutes, window_end_minutes, days, is_active, last_run_at, created_at,
                   {(HasVersion2 ? "template_key" : "NULL")}, {(HasVersion3 ? "breaks" : "NULL")}
            FROM schedules
            ORDER BY name COLLATE NOCASE;
            """;

        var result = new List<AnnouncementSchedule>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // kind and days are cast straight from their stored integers, mirroring the int casts
            // used when writing.
            result.Add(new AnnouncementSchedule(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                (ScheduleKind)reader.GetInt32(2),
                reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetInt32(5),
                reader.IsDBNull(6) ? null : reader.GetInt32(6),
                reader.GetInt32(7),
                reader.GetInt32(8),
                (WeekDays)reader.GetInt32(9),
                reader.GetBoolean(10),
                reader.IsDBNull(11) ? null : ParseDate(reader.GetString(11)),
                ParseDate(reader.GetString(12)),
                reader.IsDBNull(13) ? null : reader.GetString(13),
                ParseBreaks(reader.IsDBNull(14) ? null : reader.GetString(14))));
        }

        return result;
    }

    /// <summary>
    /// Validates the schedule, then refuses any value the current layout cannot hold before
    /// building SQL. Announcement schedules need version 2, and non-empty breaks need version 3. As
    /// with phrases, created_at keeps its first stored value.
    /// </summary>
    async Task IScheduleStore.UpsertAsync(AnnouncementSchedule schedule, CancellationToken cancellationToken)
    {
        ValidateSchedule(schedule);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // agenda de anúncios só é aceita com o banco já na versão nova
        if (!HasVersion2 && schedule.Kind == ScheduleKind.Distributed)
        {
            throw new InvalidOperationException(
                "Agendas de anúncios ficam disponíveis depois da atualização do banco local.");
        }

        if (!HasVersion3 && schedule.Breaks is { Count: > 0 })
        {
            throw new InvalidOperationException(
                "Horário com intervalo (ex.: fechado no almoço) fica disponível depois " +
                "da atualização do banco local.");
        }

        // Each optional column is added to all three lists at once, so columns, values and update
        // assignments stay aligned. At version 2 only template_key is added; at version 3 both
        // are.
        var extraColumns = (HasVersion2 ? ", template_key" : "")
            + (HasVersion3 ? ", breaks" : "");
        var extraValues = (HasVersion2 ? ", $templateKey" : "")
            + (HasVersion3 ? ", $breaks" : "");
        var extraUpdate = (HasVersion2 ? ",\n                template_key = excluded.template_key" : "")
            + (HasVersion3 ? ",\n                breaks = excluded.breaks" : "");
        command.CommandText = $"""
            INSERT INTO schedules(
                id, name, kind, phrase_id, category, fixed_time_minutes, interval_minutes,
                window_start_minutes, window_end_minutes, days, is_active, last_run_at, created_at{extraColumns})
            VALUES (
                $id, $name, $kind, $phraseId, $category, $fixedTimeMinutes, $intervalMinutes,
                $windowStartMinutes, $windowEndMinutes, $days, $isActive, $lastRunAt, $createdAt{extraValues})
            ON CONFLICT(id) DO UPDATE SET
                name = excluded.name,
                kind = excluded.kind,
                phrase_id = excluded.phrase_id,
                category = excluded.category,
                fixed_time_minutes = excluded.fixed_time_minutes,
                interval_minutes = excluded.interval_minutes,
                window_start_minutes = excluded.window_start_minutes,
                window_end_minutes = excluded.window_end_minutes,
                days = excluded.days,
                is_active = excluded.is_active,
                last_run_at = excluded.last_run_at{extraUpdate};
            """;

        command.Parameters.AddWithValue("$id", schedule.Id.ToString("D"));
        command.Parameters.AddWithValue("$name", schedule.Name.Trim());
        command.Parameters.AddWithValue("$kind", (int)schedule.Kind);
        AddNullable(command, "$phraseId",
            schedule.PhraseId is null ? null : schedule.PhraseId.Value.ToString("D"));
        AddNullable(command, "$category", schedule.Category);
        AddNullable(command, "$fixedTimeMinutes", schedule.FixedTimeMinutes);
        AddNullable(command, "$intervalMinutes", schedule.IntervalMinutes);
        command.Parameters.AddWithValue("$windowStartMinutes", schedule.WindowStartMinutes);
        command.Parameters.AddWithValue("$windowEndMinutes", schedule.WindowEndMinutes);
        command.Parameters.AddWithValue("$days", (int)schedule.Days);
        command.Parameters.AddWithValue("$isActive", schedule.IsActive);
        AddNullable(command, "$lastRunAt",
            schedule.LastRunAt is null ? null : FormatDate(schedule.LastRunAt.Value));
        command.Parameters.AddWithValue("$createdAt", FormatDate(schedule.CreatedAt));
        AddNullable(command, "$templateKey", schedule.TemplateKey);
        // FormatBreaks writes an empty list as NULL. That is why the version 3 guard above only
        // rejects lists that have entries.
        AddNullable(command, "$breaks", FormatBreaks(schedule.Breaks));

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    async Task IScheduleStore.DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        await ExecuteDeleteAsync("schedules", id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends one history row and returns its generated id. The title and category are copied into
    /// the row, so history stays readable after the phrase itself is deleted.
    /// </summary>
    async Task<long> IHistoryStore.AddAsync(PlaybackHistoryItem item, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(item.PhraseTitle);
        ArgumentException.ThrowIfNullOrWhiteSpace(item.Category);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The INSERT returns no rows, so ExecuteScalarAsync yields the SELECT's value.
        // last_insert_rowid is tracked per connection, and this connection is new, so the value is
        // the id of this insert.
        command.CommandText = """
            INSERT INTO playback_history(
                occurred_at, phrase_id, phrase_title, category, result, error)
            VALUES ($occurredAt, $phraseId, $phraseTitle, $category, $result, $error);
            SELECT last_insert_rowid();
            """;

        command.Parameters.AddWithValue("$occurredAt", FormatDate(item.OccurredAt));
        AddNullable(command, "$phraseId", item.PhraseId?.ToString("D"));
        command.Parameters.AddWithValue("$phraseTitle", item.PhraseTitle.Trim());
        command.Parameters.AddWithValue("$category", item.Category.Trim());
        command.Parameters.AddWithValue("$result", (int)item.Result);
        AddNullable(command, "$error", item.Error);

        var identifierValue = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(identifierValue, CultureInfo.InvariantCulture);
    }

    async Task<IReadOnlyList<PlaybackHistoryItem>> IHistoryStore.ListRecentAsync(
        int limit,
        CancellationToken cancellationToken)
    {
        // Accepts 1 to 10,000 inclusive. Zero or a negative limit throws rather than returning an
        // empty list.
        if (limit is < 1 or > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), "O limite deve ficar entre 1 e 10.000.");
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Newest first; rows with the same occurred_at fall back to id, so the later insert comes
        // first. Comparing the stored strings gives time order because FormatDate always writes
        // UTC in one fixed-width layout.
        command.CommandText = """
            SELECT id, occurred_at, phrase_id, phrase_title, category, result, error
            FROM playback_history
            ORDER BY occurred_at DESC, id DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$limit", limit);

        var result = new List<PlaybackHistoryItem>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            result.Add(ReadHistory(reader));
        }

        return result;
    }

    async Task<IReadOnlyList<PlaybackHistoryItem>> IHistoryStore.ListSinceAsync(
        DateTimeOffset since,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The bound is inclusive, so a row stored exactly at since is returned. No limit applies,
        // so a distant since returns the whole table.
        command.CommandText = """
            SELECT id, occurred_at, phrase_id, phrase_title, category, result, error
            FROM playback_history
            WHERE occurred_at >= $since
            ORDER BY occurred_at DESC, id DESC;
            """;
        // since goes through FormatDate, so it compares as text against the stored UTC strings
        // whatever offset the caller used.
        command.Parameters.AddWithValue("$since", FormatDate(since));

        var result = new List<PlaybackHistoryItem>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            result.Add(ReadHistory(reader));
        }

        return result;
    }

    /// <summary>
    /// Reads the seven columns in the order both history queries select them. The result column is
    /// cast from its stored integer.
    /// </summary>
    private static PlaybackHistoryItem ReadHistory(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        ParseDate(reader.GetString(1)),
        reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
        reader.GetString(3),
        reader.GetString(4),
        (PlaybackResult)reader.GetInt32(5),
        reader.IsDBNull(6) ? null : reader.GetString(6));

    /// <summary>
    /// A missing row yields AppSettings.Default, and so does a stored JSON null. The Web serializer
    /// defaults apply both ways, so names are written in camel case and matched without regard to
    /// case on read.
    /// </summary>
    async Task<AppSettings> ISettingsStore.LoadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT json FROM app_settings WHERE id = 1;";

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return value is string json
            ? JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? AppSettings.Default
            : AppSettings.Default;
    }

    async Task ISettingsStore.SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        // Settings are validated before anything is written, so rejected settings never replace
        // the stored row.
        ValidateSettings(settings);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The CHECK (id = 1) constraint and the fixed id keep at most one settings row. The upsert
        // replaces its JSON and its timestamp.
        command.CommandText = """
            INSERT INTO app_settings(id, json, updated_at)
            VALUES (1, $json, $updatedAt)
            ON CONFLICT(id) DO UPDATE SET
                json = excluded.json,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(settings, JsonOptions));
        command.Parameters.AddWithValue("$updatedAt", FormatDate(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose. With pooling off, every
    /// call opens the file anew, and foreign keys come enabled from the connection string.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// The table name is interpolated into the SQL text and is only passed as a constant by the two
    /// delete methods. The id is bound in the same D format used on insert.
    /// </summary>
    private async Task ExecuteDeleteAsync(string table, Guid id, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"DELETE FROM {table} WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a null value to DBNull.Value, the ADO.NET marker for SQL NULL; any other value is bound
    /// as it is.
    /// </summary>
    private static void AddNullable(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Converts to UTC before applying the round-trip pattern, so every stored date ends in +00:00
    /// with seven fractional digits. For example, 09:00 at offset -03:00 is stored as 12:00 with
    /// +00:00.
    /// </summary>
    private static string FormatDate(DateTimeOffset value)
    {
        return value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// RoundtripKind keeps the +00:00 written by FormatDate, so values come back at offset zero
    /// rather than in local time.
    /// </summary>
    private static DateTimeOffset ParseDate(string value)
    {
        return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// The checks run on the untrimmed values, so whitespace-only fields are rejected here, before
    /// the trimming done on write.
    /// </summary>
    private static void ValidatePhrase(Phrase phrase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(phrase.Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(phrase.Text);
        ArgumentException.ThrowIfNullOrWhiteSpace(phrase.Category);
        ArgumentException.ThrowIfNullOrWhiteSpace(phrase.AudioFilePath);
    }

    /// <summary>
    /// Times are minutes after midnight. The window must satisfy 0 &lt;= start &lt; end &lt;= 1440,
    /// so it cannot cross midnight. For example, 480 to 1080 (08:00 to 18:00) passes, while 1320 to
    /// 120 is rejected.
    /// </summary>
    private static void ValidateSchedule(AnnouncementSchedule schedule)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schedule.Name);
        if (schedule.WindowStartMinutes is < 0 or >= 1440
            || schedule.WindowEndMinutes is < 1 or > 1440
            || schedule.WindowStartMinutes >= schedule.WindowEndMinutes)
        {
            throw new ArgumentOutOfRangeException(nameof(schedule), "A janela de funcionamento é inválida.");
        }

        if (schedule.Kind == ScheduleKind.FixedTime && schedule.FixedTimeMinutes is null)
        {
            throw new ArgumentException("Uma agenda de horário fixo precisa informar o horário.", nameof(schedule));
        }

        // A fixed time of any kind must lie between 0 and 1439. For a FixedTime schedule it must
        // also fall inside the window with the end excluded, so with a window of 480 to 1080, a
        // time of 1080 is rejected. A null time passes both tests.
        if (schedule.FixedTimeMinutes is < 0 or >= 1440
            || (schedule.Kind == ScheduleKind.FixedTime
                && (schedule.FixedTimeMinutes < schedule.WindowStartMinutes
                    || schedule.FixedTimeMinutes >= schedule.WindowEndMinutes)))
        {
            throw new ArgumentOutOfRangeException(nameof(schedule),
                "O horário fixo precisa ficar dentro da janela de funcionamento.");
        }

        // An interval schedule needs a positive step; a null or zero step is rejected.
        if (schedule.Kind == ScheduleKind.Interval
            && schedule.IntervalMinutes is null or <= 0)
        {
            throw new ArgumentException(
                "Uma agenda por intervalo precisa informar minutos maiores que zero.",
                nameof(schedule));
        }

        // Announcement schedules need both a category and a positive fallback interval.
        if (schedule.Kind == ScheduleKind.Distributed
            && (string.IsNullOrWhiteSpace(schedule.Category) || schedule.IntervalMinutes is null or <= 0))
        {
            throw new ArgumentException(
                "Uma agenda de anúncios precisa da categoria e do intervalo de reserva.",
                nameof(schedule));
        }

        // Applies to every kind: a schedule must name a phrase, a category, or both.
        if (schedule.PhraseId is null && string.IsNullOrWhiteSpace(schedule.Category))
        {
            throw new ArgumentException("A agenda precisa apontar para uma frase ou categoria.", nameof(schedule));
        }

        // WeekDays.None is rejected, so every schedule that gets saved names at least one day.
        if (schedule.Days == WeekDays.None)
        {
            throw new ArgumentException("A agenda precisa ter pelo menos um dia da semana.", nameof(schedule));
        }
    }

    /// <summary>
    /// Volumes must lie between 0 and 1 inclusive, and fade times and the minimum interval must not
    /// be negative. Business hours are optional; when present, they check themselves through their
    /// own Validate method.
    /// </summary>
    private static void ValidateSettings(AppSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settings.MusicProcessName);
        if (settings.DuckVolume is < 0 or > 1
            || settings.AnnouncementVolume is < 0 or > 1
            || settings.FadeDownMilliseconds < 0
            || settings.FadeUpMilliseconds < 0
            || settings.MinimumIntervalMinutes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(settings), "As configurações de áudio são inválidas.");
        }

        settings.BusinessHours?.Validate();
    }

    /// <summary>
    /// A single shared instance with the Web defaults, used both to save and to load settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
}
