/*
 * Moves a database left beside the program into the data folder. Prepare returns NotNeeded when
 * there is no legacy database, when the data folder already has one, or when the two folders are
 * the same. Otherwise it copies the main file and any -wal and -shm files into a timestamped
 * Backups subfolder, checking each copy against its source with SHA-256. Only then does it move
 * the files. On an IO or access error it moves back the files already moved and returns Failed
 * with the message.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace CalleVia.Data;

public enum LocalDataMigrationState
{
    NotNeeded,
    Migrated,
    Failed
}

public sealed record LocalDataMigrationResult(LocalDataMigrationState State, string? BackupDirectory = null, string? Error = null);

/// <summary>
/// Moves the database that earlier versions kept beside the program into the user's data folder,
/// after a copy of it is verified in a backup folder.
/// </summary>
public sealed class LocalDataMigration
{
    /// <summary>
    /// Index 0, the main file, decides whether a migration is needed; the side files go with it
    /// only when they exist.
    /// </summary>
    private static readonly string[] DatabaseFiles = ["callevia.db", "callevia.db-wal", "callevia.db-shm"];
    private readonly string _legacyDirectory;
    private readonly string _dataDirectory;

    public LocalDataMigration(string legacyDirectory, string dataDirectory)
    {
        // Full paths let Prepare compare the two folders even when it is given relative or
        // differently written paths.
        _legacyDirectory = Path.GetFullPath(legacyDirectory);
        _dataDirectory = Path.GetFullPath(dataDirectory);
    }

    public static LocalDataMigration CreateDefault() =>
        new(AppContext.BaseDirectory, CalleViaDataPaths.ApplicationDirectory);

    public LocalDataMigrationResult Prepare(string appVersion)
    {
        // A database already in the data folder always wins; the old one is left alone.
        if (!File.Exists(Path.Combine(_legacyDirectory, DatabaseFiles[0]))
            || File.Exists(Path.Combine(_dataDirectory, DatabaseFiles[0]))
            || string.Equals(Path.TrimEndingDirectorySeparator(_legacyDirectory), Path.TrimEndingDirectorySeparator(_dataDirectory), StringComparison.OrdinalIgnoreCase))
        {
            return new LocalDataMigrationResult(LocalDataMigrationState.NotNeeded);
        }

        var files = DatabaseFiles.Where(name => File.Exists(Path.Combine(_legacyDirectory, name))).ToList();
        // Local time to the second, together with appVersion, names the backup folder; overwrite
        // on the copy lets a repeated run in the same second reuse it.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var backup = Path.Combine(_dataDirectory, "Backups", $"dados-legados-v{appVersion}-{stamp}");
        var moved = new List<string>();
        try
        {
            Directory.CreateDirectory(backup);
            foreach (var name in files)
            {
                File.Copy(Path.Combine(_legacyDirectory, name), Path.Combine(backup, name), overwrite: true);
                if (!Hash(Path.Combine(_legacyDirectory, name)).SequenceEqual(Hash(Path.Combine(backup, name))))
                    throw new IOException($"A cópia de {name} não confere com o original.");
            }

            // Moves begin only after every copy has been checked, so a bad copy leaves the legacy
            // folder as it was.
            foreach (var name in files)
            {
                File.Move(Path.Combine(_legacyDirectory, name), Path.Combine(_dataDirectory, name));
                moved.Add(name);
            }
            return new LocalDataMigrationResult(LocalDataMigrationState.Migrated, backup);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Files already moved go back, so the old version still finds its database.
            foreach (var name in moved)
            {
                // A file that cannot be moved back stays in the data folder; the backup copies are
                // never deleted on failure.
                try { File.Move(Path.Combine(_dataDirectory, name), Path.Combine(_legacyDirectory, name)); }
                catch (Exception back) when (back is IOException or UnauthorizedAccessException) { }
            }
            return new LocalDataMigrationResult(LocalDataMigrationState.Failed, null, exception.Message);
        }
    }

    private static byte[] Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }
}
