using CalleVia.Audio;
using CalleVia.Core;
using CalleVia.Data;

namespace CalleVia.Tests;

public sealed class PhraseLibraryTests
{
    [Fact]
    public async Task SavedPhraseIsImportedIntoTheLibraryAndListedBackFromTheStore()
    {
        using var folder = new TestFolder();
        var store = new SqliteCalleViaStore(Path.Combine(folder.Path, "callevia.db"));
        await store.InitializeAsync();
        var library = new PhraseLibrary(store, new LocalManagedAudioLibrary(folder.Path));
        var wav = folder.File("origem/aviso.wav", "RIFF----WAVEfmt ");

        var saved = await library.SaveAsync(new SavePhraseRequest(null, " Hidratação ", "Beba água.", "Hidratação", wav, true));

        var listed = Assert.Single(await library.ListAsync());
        Assert.Equal(saved.Id, listed.Id);
        Assert.Equal("Hidratação", listed.Title);
        Assert.Equal(Path.Combine(folder.Path, "Audio", "Hidratacao", $"{saved.Id:D}.wav"), listed.AudioFilePath);
        Assert.Equal(File.ReadAllText(wav), File.ReadAllText(listed.AudioFilePath!));
    }
}
