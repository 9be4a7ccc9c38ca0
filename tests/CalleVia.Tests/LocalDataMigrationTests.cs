using CalleVia.Core;
using CalleVia.Data;

namespace CalleVia.Tests;

public sealed class LocalDataMigrationTests
{
    [Fact]
    public async Task LegacyDatabaseMovesAfterAVerifiedBackupAndOpensWithItsRows()
    {
        using var folder = new TestFolder();
        var program = Path.Combine(folder.Path, "programa");
        var data = Path.Combine(folder.Path, "dados");
        var legacy = new SqliteCalleViaStore(Path.Combine(program, "callevia.db"));
        await legacy.InitializeAsync();
        var now = DateTimeOffset.UtcNow;
        await ((IPhraseStore)legacy).UpsertAsync(new Phrase(Guid.NewGuid(), "Boas-vindas", "Bem-vindo!", "Institucional", "a.mp3", true, now, now));
        var original = File.ReadAllBytes(Path.Combine(program, "callevia.db"));

        // The version passed in becomes part of the backup folder's name.
        var result = new LocalDataMigration(program, data).Prepare("1.4.0");

        Assert.Equal(LocalDataMigrationState.Migrated, result.State);
        Assert.False(File.Exists(Path.Combine(program, "callevia.db")));
        Assert.StartsWith(Path.Combine(data, "Backups", "dados-legados-v1.4.0-"), result.BackupDirectory);
        // The backup is byte-for-byte the legacy file, and the moved database opens with its rows
        // intact.
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(result.BackupDirectory!, "callevia.db")));
        var moved = new SqliteCalleViaStore(Path.Combine(data, "callevia.db"));
        await moved.InitializeAsync();
        Assert.Equal("Boas-vindas", Assert.Single(await ((IPhraseStore)moved).ListAsync()).Title);
    }

    [Fact]
    public void NothingBesideTheProgramIsNotNeededAndADatabaseInPlaceIsNotOverwritten()
    {
        using var folder = new TestFolder();
        var program = Path.Combine(folder.Path, "programa");
        var data = Path.Combine(folder.Path, "dados");
        Directory.CreateDirectory(program);
        var migration = new LocalDataMigration(program, data);

        Assert.Equal(LocalDataMigrationState.NotNeeded, migration.Prepare("1.4.0").State);

        // When the data folder already holds a database, neither file is touched and no backup
        // folder is created.
        folder.File("programa/callevia.db", "antigo");
        folder.File("dados/callevia.db", "atual");
        Assert.Equal(LocalDataMigrationState.NotNeeded, migration.Prepare("1.4.0").State);
        Assert.Equal("atual", File.ReadAllText(Path.Combine(data, "callevia.db")));
        Assert.Equal("antigo", File.ReadAllText(Path.Combine(program, "callevia.db")));
        Assert.False(Directory.Exists(Path.Combine(data, "Backups")));
    }

    [Fact]
    public void FailedBackupLeavesTheLegacyDatabaseWhereItWas()
    {
        using var folder = new TestFolder();
        var legacy = folder.File("programa/callevia.db", "antigo");
        // A file where the backup folder should go makes the copy fail.
        folder.File("dados/Backups", "");

        var result = new LocalDataMigration(Path.Combine(folder.Path, "programa"), Path.Combine(folder.Path, "dados")).Prepare("1.4.0");

        Assert.Equal(LocalDataMigrationState.Failed, result.State);
        Assert.NotNull(result.Error);
        // On failure, the legacy database keeps its content and nothing appears in the data
        // folder.
        Assert.Equal("antigo", File.ReadAllText(legacy));
        Assert.False(File.Exists(Path.Combine(folder.Path, "dados", "callevia.db")));
    }
}
