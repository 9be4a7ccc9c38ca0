/*
 * Manages saved phrases on top of a phrase store and a managed audio library. Listing and deleting
 * go straight to the store. Saving validates the request, merges it with any stored phrase that
 * has the same id, imports audio only when the source differs from the stored file, and upserts
 * the resulting record. Timestamps come from the injected TimeProvider, which defaults to the
 * system clock.
 */
namespace CalleVia.Core;

public sealed class PhraseLibrary
{
    private IPhraseStore phraseStore;
    private IManagedAudioLibrary audioLibrary;
    private readonly TimeProvider _timeProvider;

    public PhraseLibrary(
        IPhraseStore phraseStore,
        IManagedAudioLibrary audioLibrary,
        TimeProvider? timeProvider = null
    )
    {
        this.phraseStore = phraseStore;
        this.audioLibrary = audioLibrary;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public Task<IReadOnlyList<Phrase>> ListAsync(CancellationToken cancellationToken = default)
    {
        return phraseStore.ListAsync(cancellationToken);
    }

    public async Task<Phrase> SaveAsync(
        SavePhraseRequest request,
        CancellationToken cancellationToken = default
    )
    {
        // Validation runs before any store read or audio import, so a bad request throws without
        // side effects.
        Validate(request);
        // The stored phrase is found by scanning the full list. A request id that matches nothing
        // yields null, and the phrase is then created under that requested id rather than a new
        // one.
        var existing = request.Id is { } id
            ? (await phraseStore.ListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(item => item.Id == id)
            : null;
        var phraseId = existing?.Id ?? request.Id ?? Guid.NewGuid();
        // A blank source path keeps the stored file. For a new phrase with no path the source
        // stays null, and the exception below fires.
        var source = string.IsNullOrWhiteSpace(request.AudioSourcePath)
            ? existing?.AudioFilePath
            : request.AudioSourcePath;
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException(
                "Escolha um arquivo MP3/WAV ou gere uma voz local antes de salvar."
            );
        }

        // The import is skipped only when the source equals the stored path, ignoring case, so
        // re-saving unchanged keeps the same file. Any other path is imported under the category
        // and phrase id.
        var audioPath = existing is not null
                && string.Equals(
                    source,
                    existing.AudioFilePath,
                    StringComparison.OrdinalIgnoreCase
                )
            ? existing.AudioFilePath
            : await audioLibrary
                .ImportAsync(source, request.Category, phraseId, cancellationToken)
                .ConfigureAwait(false);
        var now = _timeProvider.GetUtcNow();
        // CreatedAt survives from the stored phrase, and the update time is always now. Text
        // fields are trimmed here, but IsAds sees the untrimmed category.
        var phrase = new Phrase(
            phraseId,
            request.Title.Trim(),
            request.Text.Trim(),
            request.Category.Trim(),
            audioPath,
            request.IsActive,
            existing?.CreatedAt ?? now,
            now,
            PhraseCategories.IsAds(request.Category) ? request.DailyPlays ?? existing?.DailyPlays ?? AdDistribution.DefaultDailyPlays : null
        );
        await phraseStore.UpsertAsync(phrase, cancellationToken).ConfigureAwait(false);
        return phrase;
    }

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return phraseStore.DeleteAsync(id, cancellationToken);
    }

    private static void Validate(SavePhraseRequest request)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Text);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Category);
        // Limits apply after trimming, so a title of 101 trimmed characters fails while
        // surrounding spaces never count.
        if (request.Title.Trim().Length > 100)
        {
            throw new ArgumentException("O título deve ter no máximo 100 caracteres.");
        }

        if (request.Text.Trim().Length > 1000)
        {
            throw new ArgumentException("O texto deve ter no máximo 1.000 caracteres.");
        }

        // The pattern `is < 1` is false for null, so an ad request without DailyPlays passes and
        // falls back later. Zero or negative values are rejected.
        if (PhraseCategories.IsAds(request.Category) && request.DailyPlays is < 1)
        {
            throw new ArgumentException("Vezes ao dia deve ser pelo menos 1.");
        }
    }
}
