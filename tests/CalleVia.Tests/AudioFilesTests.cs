/*
 * Checks the import rules of LocalManagedAudioLibrary and the line format and pruning of
 * FileLocalLog, each run inside its own TestFolder.
 */
using CalleVia.Audio;

namespace CalleVia.Tests;

public sealed class AudioFilesTests
{
    [Fact]
    public async Task LibraryKeepsOneMp3OrWavClipPerPhrase()
    {
        using var folder = new TestFolder();
        var library = new LocalManagedAudioLibrary(folder.Path);
        var phrase = Guid.NewGuid();

        var mp3 = await library.ImportAsync(folder.File("a.mp3", "mp3"), " Promoção ", phrase);
        // Importing the WAV for the same phrase replaces the MP3. The category is trimmed and
        // loses its accents in the folder name, the extension is lowercased, and the file is named
        // by the phrase id.
        var wav = await library.ImportAsync(folder.File("b.WAV", "wav"), "Promoção", phrase);

        Assert.Equal(Path.Combine(folder.Path, "Audio", "Promocao", $"{phrase:D}.wav"), wav);
        Assert.False(File.Exists(mp3));
        // Importing the file that is already in place returns the same path and leaves its
        // contents as they are.
        Assert.Equal(wav, await library.ImportAsync(wav, "Promoção", phrase));
        Assert.Equal("wav", File.ReadAllText(wav));
        await Assert.ThrowsAsync<NotSupportedException>(() => library.ImportAsync(folder.File("c.ogg"), "Avisos", phrase));
        await Assert.ThrowsAsync<FileNotFoundException>(() => library.ImportAsync(Path.Combine(folder.Path, "sumiu.mp3"), "Avisos", phrase));
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "Audio", "Promocao")));
    }

    [Fact]
    public async Task LogWritesOneLinePerEventAndPrunesOldDays()
    {
        using var folder = new TestFolder();
        var old = folder.File("Logs/2020-01-01.log", "antigo");
        // Both logs are 91 days old, but only the one named by a date is pruned. A log whose name
        // is not a date is kept.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-91));
        var kept = folder.File("Logs/notas.log", "outro");
        File.SetLastWriteTime(kept, DateTime.Now.AddDays(-91));

        var log = new FileLocalLog(folder.Path);
        await log.WriteAsync("locucao.falhou", "Frase: Água\nsegunda linha", new IOException("sem\r\nsaída"));

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(kept));
        var line = Assert.Single(File.ReadAllLines(Path.Combine(folder.Path, "Logs", $"{DateTimeOffset.Now:yyyy-MM-dd}.log")));
        // Line breaks in the detail and in the exception message become spaces, so each event
        // fills one line. A CR LF pair becomes two spaces.
        Assert.EndsWith(" | locucao.falhou | Frase: Água segunda linha | IOException: sem  saída", line);
    }
}
