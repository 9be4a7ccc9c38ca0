/*
 * Tests the phrase library through a Rig. It covers saving and validating phrases, syncing catalog
 * items by checksum, seeding default phrases and schedules once behind a marker file, and swapping
 * in a bundled set of recordings only when the set is complete. FakeVoice replaces speech
 * generation and counts its calls, so the tests can show that later seeds generate nothing new.
 */
using System.Security.Cryptography;
using System.Text;
using CalleVia.Core;

namespace CalleVia.Tests;

public sealed class LibraryTests
{
    /// <summary>Stands in for the Windows voice: writes the text into a WAV-named file.</summary>
    sealed class FakeVoice(string folder) : ITtsProvider
    {
        public int Calls { get; private set; }

        public Task<string> GenerateSpeechAsync(string text, CancellationToken cancellationToken = default)
        {
            // The call count numbers each file, so every call writes the given text to a new path.
            var path = Path.Combine(folder, $"voz-{++Calls}.wav");
            File.WriteAllText(path, text);
            return Task.FromResult(path);
        }
    }

    [Fact]
    public async Task EditingKeepsTheClipAndInvalidPhrasesAreRefused()
    {
        await using var rig = new Rig();
        var ad = await rig.PhraseAsync("Açaí do Zé", PhraseCategories.Ads);
        Assert.Equal(3, ad.DailyPlays);

        // Saving the same id with no audio path keeps the existing clip and creation time, while
        // taking the new daily count and the inactive state.
        var edited = await rig.Library.SaveAsync(new SavePhraseRequest(ad.Id, "Açaí do Zé", "Novo texto", PhraseCategories.Ads, null, false, 5));
        Assert.Equal((ad.AudioFilePath, ad.CreatedAt, 5, false), (edited.AudioFilePath, edited.CreatedAt, edited.DailyPlays, edited.IsActive));
        // Moving the phrase out of the Ads category clears DailyPlays, even though 5 was passed.
        Assert.Null((await rig.Library.SaveAsync(new SavePhraseRequest(ad.Id, "Açaí", "Texto", "Promoções", ad.AudioFilePath, true, 5))).DailyPlays);

        async Task<string> Refused(SavePhraseRequest request) => (await Assert.ThrowsAsync<ArgumentException>(() => rig.Library.SaveAsync(request))).Message;
        // Each refusal states its rule: an audio path that is blank counts as none, titles over
        // 100 characters, texts over 1,000 characters, and an ad with fewer than 1 daily play.
        // None of these requests is stored, so the list still holds one phrase.
        Assert.Equal("Escolha um arquivo MP3/WAV ou gere uma voz local antes de salvar.", await Refused(new(null, "Nova", "Texto", "Avisos", " ", true)));
        Assert.Equal("O título deve ter no máximo 100 caracteres.", await Refused(new(null, new string('a', 101), "Texto", "Avisos", "a.mp3", true)));
        Assert.Equal("O texto deve ter no máximo 1.000 caracteres.", await Refused(new(null, "Nova", new string('a', 1001), "Avisos", "a.mp3", true)));
        Assert.Equal("Vezes ao dia deve ser pelo menos 1.", await Refused(new(null, "Nova", "Texto", PhraseCategories.Ads, "a.mp3", true, 0)));
        Assert.Single(await rig.Library.ListAsync());
    }

    [Fact]
    public async Task CatalogSyncAddsUpdatesAndRemovesByChecksum()
    {
        await using var rig = new Rig();
        var downloads = Path.Combine(rig.Folder.Path, "Catalog");
        var sync = new CatalogLibrarySync(rig.Library, rig.Phrases, downloads);
        var served = new Dictionary<string, string> { ["boas-vindas"] = "áudio 1", ["aula/nova"] = "áudio 2" };
        var fetched = new List<string>();
        // Each fetched id is recorded, and the text currently served is written, so a changed
        // checksum shows up as a new fetch.
        Task Download(CatalogAudio item, string path) { fetched.Add(item.ItemId); return File.WriteAllTextAsync(path, served[item.ItemId]); }
        // The checksum is the uppercase hex SHA-256 of the text being served at that moment.
        CatalogAudio Item(string id, string title, string category) =>
            new(id, title, "Texto " + title, category, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(served[id]))));

        // On the first pass both items are new, so both are downloaded and added.
        var first = await sync.SyncAsync([Item("boas-vindas", "Boas-vindas", "Boas-vindas"), Item("aula/nova", "Aula nova", "Aulas")], ["boas-vindas", "aula/nova"], Download);
        Assert.Equal(new CatalogSyncResult(2, 0, 0), first);
        var welcome = (await rig.Library.ListAsync()).Single(phrase => phrase.Id == CatalogLibrarySync.PhraseIdFor("boas-vindas"));
        // The catalog category Boas-vindas arrives in the library as Institucional, and the phrase
        // is active.
        Assert.Equal(("Institucional", true), (welcome.Category, welcome.IsActive));

        served["aula/nova"] = "áudio 2 regravado";
        // On the second pass the welcome differs only by a trailing space in its title and keeps
        // its audio, so it is neither fetched nor counted. Only aula/nova, whose served audio
        // changed, is fetched again and counted as updated.
        var second = await sync.SyncAsync([Item("boas-vindas", "Boas-vindas ", "Boas-vindas"), Item("aula/nova", "Aula nova", "Aulas")], ["boas-vindas", "aula/nova"], Download);
        Assert.Equal(new CatalogSyncResult(0, 1, 0), second);
        Assert.Equal(["boas-vindas", "aula/nova", "aula/nova"], fetched);

        // On the third pass boas-vindas is in the id list but absent from the catalog, so its
        // phrase and its downloaded file are removed.
        var third = await sync.SyncAsync([Item("aula/nova", "Aula nova", "Aulas")], ["boas-vindas", "aula/nova"], Download);
        Assert.Equal(new CatalogSyncResult(0, 0, 1), third);
        Assert.Equal("Aula nova", Assert.Single(await rig.Library.ListAsync()).Title);
        Assert.False(File.Exists(Path.Combine(downloads, "boas-vindas.mp3")));
    }

    [Fact]
    public async Task SeederInstallsTheDefaultPhrasesAndTemplateSchedulesOnce()
    {
        await using var rig = new Rig();
        // The hours are 06:00 to 22:00 (minutes 360 to 1320) every day except Sunday, which is
        // closed.
        var hours = new BusinessHours(BusinessHours.WeekOrder.Select(day => day == DayOfWeek.Sunday
            ? DayHours.Closed(day) : DayHours.Open(day, new MinuteRange(360, 1320))).ToList());
        await rig.Settings.SaveAsync(AppSettings.Default with { BusinessHours = hours });
        var voice = new FakeVoice(rig.Folder.Path);
        var marker = Path.Combine(rig.Folder.Path, "defaults-v1.seeded");
        DefaultContentSeeder Seeder() => new(rig.Library, rig.Phrases, rig.Schedules, voice, marker, rig.Clock, settingsStore: rig.Settings);

        var first = await Seeder().SeedAsync();

        // The first seed adds 12 phrases and 5 schedules. Every phrase has an audio file and is
        // active, and every schedule starts inactive.
        Assert.Equal(new DefaultContentSeedResult(false, 12, 5), first);
        var phrases = await rig.Phrases.ListAsync();
        Assert.Equal(12, phrases.Count);
        Assert.All(phrases, phrase => Assert.True(phrase.IsActive && File.Exists(phrase.AudioFilePath)));
        Assert.All(await rig.Schedules.ListAsync(), schedule => Assert.False(schedule.IsActive));

        await rig.Phrases.DeleteAsync(phrases[0].Id);
        // After one seeded phrase is deleted, a fresh seeder on the same marker path adds nothing
        // back, and the voice is not called again (12 calls in all).
        Assert.Equal(new DefaultContentSeedResult(true, 0, 0), await Seeder().SeedAsync());
        Assert.Equal(11, (await rig.Phrases.ListAsync()).Count);
        Assert.Equal(12, voice.Calls);
    }

    [Fact]
    public async Task BundledProfessionalAudioReplacesTheDefaultVoicesOnceAndOnlyWhenComplete()
    {
        await using var rig = new Rig();
        var voice = new FakeVoice(rig.Folder.Path);
        var bundle = Path.Combine(rig.Folder.Path, "ProfessionalAudio");
        var marker = Path.Combine(rig.Folder.Path, "professional-audio-v1.seeded");
        DefaultContentSeeder Seeder() => new(rig.Library, rig.Phrases, rig.Schedules, voice, Path.Combine(rig.Folder.Path, "defaults-v1.seeded"),
            rig.Clock, bundle, marker, rig.Settings);
        // The default phrases are seeded first, with no bundle, so that generated clips exist to
        // be replaced.
        await new DefaultContentSeeder(rig.Library, rig.Phrases, rig.Schedules, voice, Path.Combine(rig.Folder.Path, "defaults-v1.seeded"), rig.Clock).SeedAsync();
        string[] files =
        [
            "01-boas-vindas.mp3", "02-hidratacao-desempenho.mp3", "03-hidratacao-lembrete.mp3", "04-priorize-execucao.mp3",
            "05-organizacao-equipamentos.mp3", "06-compartilhe-equipamento.mp3", "07-treinar-evoluir-saude.mp3", "08-siga-treino-planejado.mp3",
            "09-acompanhe-evolucao.mp3", "10-respeite-limites.mp3", "11-higienizacao.mp3", "12-encerramento-vinte-minutos.mp3",
            "01-boas-vindas-generico.mp3", "03-hidratacao-lembrete-generico.mp3", "07-constancia-no-treino.mp3", "12-encerramento-vinte-minutos-generico.mp3"
        ];
        // Skip(1) leaves out the first file, so the bundle is incomplete. Each file holds its own
        // name, and later asserts use that name to tell which recording a phrase received.
        foreach (var file in files.Skip(1)) rig.Folder.File("ProfessionalAudio/" + file, file);

        // An incomplete bundle throws an error that names the missing file, and no marker is
        // written, so a later seed tries again.
        var incomplete = await Assert.ThrowsAsync<InvalidOperationException>(() => Seeder().SeedAsync());
        Assert.EndsWith("01-boas-vindas.mp3", incomplete.Message);
        Assert.False(File.Exists(marker));

        rig.Folder.File("ProfessionalAudio/" + files[0], files[0]);
        var limits = (await rig.Phrases.ListAsync()).Single(phrase => phrase.Title == "Respeite seus limites");
        // Giving this phrase the academy's own text keeps it out of the upgrade. So 11 of the 12
        // phrases are upgraded, and a second run upgrades none.
        await rig.Library.SaveAsync(new SavePhraseRequest(limits.Id, limits.Title, "Texto da academia", limits.Category, null, true));
        Assert.Equal(11, (await Seeder().SeedAsync()).ProfessionalPhrasesUpgraded);
        Assert.Equal(0, (await Seeder().SeedAsync()).ProfessionalPhrasesUpgraded);

        var phrases = await rig.Phrases.ListAsync();
        // The welcome holds today's neutral text, so it gets the generic recording.
        Assert.Equal("01-boas-vindas-generico.mp3", File.ReadAllText(phrases.Single(phrase => phrase.Title == "Boas-vindas").AudioFilePath!));
        // Higienização receives its numbered recording. The edited phrase keeps its generated
        // clip, and the voice count stays at the 12 calls from the first seed.
        Assert.Equal("11-higienizacao.mp3", File.ReadAllText(phrases.Single(phrase => phrase.Title == "Higienização").AudioFilePath!));
        Assert.Equal(limits.AudioFilePath, phrases.Single(phrase => phrase.Id == limits.Id).AudioFilePath);
        Assert.Equal(12, voice.Calls);
    }
}
