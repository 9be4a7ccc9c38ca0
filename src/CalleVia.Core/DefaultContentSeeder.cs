/*
 * Seeds a profile with twelve default phrases and optional schedule templates, then attaches
 * bundled recordings to phrases whose text still matches a known default. SeedAsync runs the first
 * stage only while the marker file is absent, and it writes that marker last.
 * ApplyProfessionalAudioAsync runs on every call but is gated by a second marker, so each stage
 * completes at most once per profile. BundledAudioFile decides which recording fits a phrase by
 * comparing its current text with the neutral default and the legacy branded text. A phrase whose
 * text matches neither gets no bundled recording.
 */
namespace CalleVia.Core;

/// <summary>
/// Installs the professional local content for a new profile. The marker keeps updates from
/// repeatedly forcing the operator's daily choices back to the defaults; bundled professional audios
/// are applied once without overwriting any text, category or schedule edited by the operator.
/// </summary>
public sealed class DefaultContentSeeder
{
    /// <summary>
    /// Fixed ids shared with the phrase store, so re-running the seeder finds earlier copies by id
    /// instead of adding duplicates.
    /// </summary>
    internal static readonly Guid WelcomePhraseId = Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c01");
    internal static readonly Guid ClosingPhraseId = Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c02");

    /// <summary>
    /// Maps the twelve default phrase ids to their bundled file names; its keys match the ids in
    /// DefaultPhrases.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, string> ProfessionalAudioFiles =
        new Dictionary<Guid, string>
        {
            [WelcomePhraseId] = "01-boas-vindas.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c03")] = "02-hidratacao-desempenho.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c04")] = "03-hidratacao-lembrete.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c05")] = "04-priorize-execucao.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c06")] = "05-organizacao-equipamentos.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c07")] = "06-compartilhe-equipamento.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c08")] = "07-treinar-evoluir-saude.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c09")] = "08-siga-treino-planejado.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c0a")] = "09-acompanhe-evolucao.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c0b")] = "10-respeite-limites.mp3",
            [Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c0c")] = "11-higienizacao.mp3",
            [ClosingPhraseId] = "12-encerramento-vinte-minutos.mp3"
        };

    /// <summary>
    /// Uses the same id as the third entry of ProfessionalAudioFiles, so the lookups below can
    /// refer to it by name.
    /// </summary>
    private static readonly Guid DrinkReminderPhraseId =
        Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c04");
    private static readonly Guid ConsistencyPhraseId =
        Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c08");

    // Texts of the earlier branded defaults. A phrase still holding one of them keeps the branded
    // recording, while a phrase holding the current neutral default text gets the generic recording.
    private static readonly IReadOnlyDictionary<Guid, string> LegacyBrandedAudioText =
        new Dictionary<Guid, string>
        {
            [WelcomePhraseId] = "Bom dia. Bem-vindo à Academia Horizonte. Prepare-se com calma, ajuste seu treino e conte com nossa equipe. Treinar. Evoluir. Ter saúde.",
            [DrinkReminderPhraseId] = "Lembrete Academia Horizonte: aproveite a próxima pausa para beber água. A hidratação adequada ajuda você a manter a qualidade do treino.",
            [ConsistencyPhraseId] = "Você está na Academia Horizonte. Treinar. Evoluir. Ter saúde. Conte com nossa equipe para construir resultados consistentes.",
            [ClosingPhraseId] = "A Academia Horizonte encerrará as atividades em vinte minutos. Organize a parte final do seu treino e conte com nossa equipe se precisar de orientação."
        };

    /// <summary>
    /// Only the four ids that have a legacy branded text have a generic file, so BundledAudioFile's
    /// generic branch can only succeed for them.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, string> GenericAudioFiles =
        new Dictionary<Guid, string>
        {
            [WelcomePhraseId] = "01-boas-vindas-generico.mp3",
            [DrinkReminderPhraseId] = "03-hidratacao-lembrete-generico.mp3",
            [ConsistencyPhraseId] = "07-constancia-no-treino.mp3",
            [ClosingPhraseId] = "12-encerramento-vinte-minutos-generico.mp3"
        };

    private sealed record DefaultPhrase(
        Guid Id,
        string Title,
        string Text,
        string Category);

    /// <summary>
    /// Default content for a new profile; each Text is the exact string that BundledAudioFile
    /// compares against with ordinal equality.
    /// </summary>
    private static readonly IReadOnlyList<DefaultPhrase> DefaultPhrases =
    [
        new(
            WelcomePhraseId,
            "Boas-vindas",
            "Bom dia. Bem-vindo à nossa academia. Prepare-se com calma, ajuste seu treino e conte com nossa equipe.",
            "Institucional"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c03"),
            "Hidratação · desempenho",
            "Pausa inteligente: mantenha sua garrafa por perto e hidrate-se ao longo do treino. Seu desempenho também depende de uma boa hidratação.",
            "Hidratação"),
        new(
            DrinkReminderPhraseId,
            "Hidratação · lembrete",
            "Lembrete: aproveite a próxima pausa para beber água. A hidratação adequada ajuda você a manter a qualidade do treino.",
            "Hidratação"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c05"),
            "Priorize a execução",
            "Qualidade de movimento vem antes da carga. Ajuste o equipamento, respeite a execução orientada e, se tiver dúvida, chame um de nossos instrutores.",
            "Avisos"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c06"),
            "Organização dos equipamentos",
            "Ao terminar sua série, devolva anilhas, halteres e acessórios aos locais indicados. Um ambiente organizado melhora o treino de todos.",
            "Avisos"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c07"),
            "Compartilhe o equipamento",
            "Durante os intervalos, mantenha o equipamento disponível sempre que possível. Compartilhar com atenção torna o treino mais fluido para todos.",
            "Avisos"),
        new(
            ConsistencyPhraseId,
            "Constância no treino",
            "Treino a treino, a constância faz a diferença. Conte com nossa equipe para construir resultados consistentes.",
            "Institucional"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c09"),
            "Siga o treino planejado",
            "Seu treino foi planejado para um objetivo. Antes de mudar exercícios ou cargas, converse com um instrutor e mantenha sua evolução segura.",
            "Avisos"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c0a"),
            "Acompanhe sua evolução",
            "Acompanhar é parte de evoluir. Para informações sobre bioimpedância e revisão do seu progresso, fale com nossa equipe na recepção.",
            "Planos"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c0b"),
            "Respeite seus limites",
            "Respeite seus limites e priorize a execução correta. Dor incomum, tontura ou mal-estar são sinais para interromper o exercício e procurar nossa equipe.",
            "Avisos"),
        new(
            Guid.Parse("1f73495c-e4e0-4703-b103-bdb921b88c0c"),
            "Higienização",
            "Depois de usar o equipamento, faça a higienização indicada. Esse cuidado simples contribui para um ambiente melhor para todos.",
            "Avisos"),
        new(
            ClosingPhraseId,
            "Encerramento em vinte minutos",
            "A academia encerrará as atividades em vinte minutos. Organize a parte final do seu treino e conte com nossa equipe se precisar de orientação.",
            "Horários")
    ];

    private PhraseLibrary _library;
    private IPhraseStore _phrases;
    private IScheduleStore _schedules;
    private ITtsProvider _tts;
    private string _markerFilePath;
    private string _professionalAudioDirectory;
    private string _professionalAudioMarkerPath;
    private ISettingsStore _settings;
    /// <summary>
    /// The only dependency kept readonly; it is passed on to the schedule template service.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// A blank professionalAudioDirectory disables bundled audio, so every phrase goes through
    /// text-to-speech. A null settingsStore skips schedule seeding. A blank
    /// professionalAudioMarkerPath skips the audio upgrade.
    /// </summary>
    public DefaultContentSeeder(PhraseLibrary phraseLibrary, IPhraseStore phraseStore, IScheduleStore scheduleStore, ITtsProvider ttsProvider, string markerFilePath, TimeProvider timeProvider = null, string professionalAudioDirectory = null, string professionalAudioMarkerPath = null, ISettingsStore settingsStore = null)
    {
        _library = phraseLibrary;
        _phrases = phraseStore;
        _schedules = scheduleStore;
        _tts = ttsProvider;
        _markerFilePath = markerFilePath;
        _professionalAudioDirectory = professionalAudioDirectory;
        _professionalAudioMarkerPath = professionalAudioMarkerPath;
        _settings = settingsStore;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<DefaultContentSeedResult> SeedAsync(CancellationToken cancellationToken = default)
    {
        // Only the marker's existence matters; its content is never read back.
        var wasAlreadyApplied = File.Exists(_markerFilePath);
        var phrasesAdded = 0;
        var schedulesAdded = 0;
        if (!wasAlreadyApplied)
        {
            var existingPhrases = await _phrases.ListAsync(cancellationToken).ConfigureAwait(false);
            var existingPhraseIds = existingPhrases
                .Select(item => item.Id)
                .ToHashSet();

            // Skipping ids already in the store keeps a retry from duplicating phrases when an
            // earlier run failed before writing the marker.
            foreach (var defaultPhrase in DefaultPhrases.Where(item => !existingPhraseIds.Contains(item.Id)))
            {
                // Falls back to text-to-speech when no bundled file matches or the file is absent
                // from disk.
                var audioPath = GetProfessionalAudioPath(defaultPhrase.Id, defaultPhrase.Text) ??
                    await _tts.GenerateSpeechAsync(defaultPhrase.Text, cancellationToken).ConfigureAwait(false);
                await _library.SaveAsync(
                    new SavePhraseRequest(
                        defaultPhrase.Id,
                        defaultPhrase.Title,
                        defaultPhrase.Text,
                        defaultPhrase.Category,
                        audioPath,
                        true),
                    cancellationToken).ConfigureAwait(false);
                phrasesAdded++;
            }

            // Schedules are seeded only when a settings store was supplied and its BusinessHours
            // is not null.
            var hours = _settings is null
                ? null
                : (await _settings.LoadAsync(cancellationToken).ConfigureAwait(false)).BusinessHours;
            if (hours is not null)
            {
                var templates = new ScheduleTemplateService(_schedules, timeProvider: _timeProvider);
                // Templates are applied only into an empty schedule store, so an operator's
                // existing templates are never added to.
                if (!await templates.HasTemplatesAsync(cancellationToken).ConfigureAwait(false))
                {
                    var applied = await templates.ApplyAsync(hours, cancellationToken).ConfigureAwait(false);
                    schedulesAdded = applied.Added.Count;
                }
            }

            // GetFullPath resolves a relative marker path, so a bare file name still yields a
            // directory to create.
            var markerDirectory = Path.GetDirectoryName(Path.GetFullPath(_markerFilePath));
            if (!string.IsNullOrWhiteSpace(markerDirectory))
            {
                Directory.CreateDirectory(markerDirectory);
            }
            // The marker is written only after phrases and schedules succeed; an exception earlier
            // leaves it absent, and the next call repeats the stage.
            await File.WriteAllTextAsync(_markerFilePath, "CalleVia · conteúdo inicial v1", cancellationToken).ConfigureAwait(false);
        }

        // Runs even when the first stage was skipped, so profiles seeded before bundled audio
        // existed still get upgraded once. On a fresh profile it also re-saves the phrases just
        // added, and they count as upgrades.
        var professionalAudioUpgrades = await ApplyProfessionalAudioAsync(cancellationToken).ConfigureAwait(false);
        return new DefaultContentSeedResult(wasAlreadyApplied, phrasesAdded, schedulesAdded, professionalAudioUpgrades);
    }

    /// <summary>
    /// Returns a file name from the bundle or null. For the welcome id, the neutral default text
    /// gives "01-boas-vindas-generico.mp3" and the legacy branded text gives "01-boas-vindas.mp3".
    /// For an id such as the first hydration phrase, which has no branded text, the default text
    /// gives "02-hidratacao-desempenho.mp3". Any edited text gives null.
    /// </summary>
    private static string BundledAudioFile(Guid phraseId, string phraseText)
    {
        if (!ProfessionalAudioFiles.TryGetValue(phraseId, out var professionalFileName))
        {
            return null;
        }
        var holdsDefaultText = DefaultPhrases.Any(item => item.Id == phraseId && string.Equals(item.Text, phraseText, StringComparison.Ordinal));
        // A phrase with no legacy branded text maps to its professional file while it holds the
        // default text, because no alternative recording exists.
        if ((!LegacyBrandedAudioText.TryGetValue(phraseId, out var brandedText) && holdsDefaultText) ||
            string.Equals(brandedText, phraseText, StringComparison.Ordinal))
        {
            // Either an id without branded text still holds its default, or the phrase still holds
            // the branded text, which matches the branded professional recording.
            return professionalFileName;
        }

        // Reached when an id with a branded variant holds the neutral default text, or when the
        // text was edited; only the former gets a file.
        return GenericAudioFiles.TryGetValue(phraseId, out var genericFileName) && holdsDefaultText
            ? genericFileName
            : null;
    }

    private string GetProfessionalAudioPath(Guid phraseId, string phraseText)
    {
        // Returns null when no bundle directory is configured or no file fits the phrase's current
        // text.
        if (string.IsNullOrWhiteSpace(_professionalAudioDirectory) || BundledAudioFile(phraseId, phraseText) is not { } fileName)
        {
            return null;
        }

        var path = Path.Combine(_professionalAudioDirectory, fileName);
        // Checks the file on disk so a missing recording leads SeedAsync to generate speech
        // instead of storing a dangling path.
        return File.Exists(path) ? path : null;
    }

    private async Task<int> ApplyProfessionalAudioAsync(CancellationToken cancellationToken)
    {
        // Skips the upgrade when it cannot be tracked or has already been recorded as done.
        if (string.IsNullOrWhiteSpace(_professionalAudioDirectory) || string.IsNullOrWhiteSpace(_professionalAudioMarkerPath) || File.Exists(_professionalAudioMarkerPath))
        {
            return 0;
        }

        // Checks all sixteen professional and generic files before touching any phrase. An
        // incomplete bundle throws with the missing names and leaves the marker unwritten, so the
        // next call tries again.
        var missingFiles = ProfessionalAudioFiles.Values
            .Concat(GenericAudioFiles.Values)
            .Where(fileName => !File.Exists(Path.Combine(_professionalAudioDirectory, fileName)))
            .ToArray();
        if (missingFiles.Length > 0)
        {
            throw new InvalidOperationException(
                $"O pacote de locuções profissionais está incompleto: {string.Join(", ", missingFiles)}");
        }

        var existingPhrases = await _phrases.ListAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if the store returns two phrases with the same id.
        var existingPhrasesById = existingPhrases.ToDictionary(item => item.Id);
        var upgraded = 0;

        // Iterates all twelve default ids; phrases the operator added under other ids are never
        // considered.
        foreach (var phraseId in ProfessionalAudioFiles.Keys)
        {
            // Any user-deleted default or edited text is left untouched.
            if (!existingPhrasesById.TryGetValue(phraseId, out var existing) ||
                BundledAudioFile(existing.Id, existing.Text) is not { } fileName)
            {
                continue;
            }

            // Re-saves with the stored title, text, category and active flag, changing only the
            // audio path. No existence check is needed here because the loop above confirmed every
            // file.
            await _library.SaveAsync(
                new SavePhraseRequest(
                    existing.Id,
                    existing.Title,
                    existing.Text,
                    existing.Category,
                    Path.Combine(_professionalAudioDirectory, fileName),
                    existing.IsActive),
                cancellationToken).ConfigureAwait(false);
            upgraded++;
        }

        // Written after all phrases are saved, so a failure partway through leaves the marker
        // absent and the upgrade runs again on the next call.
        await WriteMarkerAsync(
            _professionalAudioMarkerPath,
            "CalleVia · locuções profissionais Cedar v1 · voz gerada por IA",
            cancellationToken).ConfigureAwait(false);

        // Counts phrases re-saved, including any added by SeedAsync in the same call.
        return upgraded;
    }

    /// <summary>
    /// Creates the parent directory first, because File.WriteAllTextAsync does not create missing
    /// folders.
    /// </summary>
    private static async Task WriteMarkerAsync(string path, string content, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await File.WriteAllTextAsync(path, content, cancellationToken).ConfigureAwait(false);
    }
}
