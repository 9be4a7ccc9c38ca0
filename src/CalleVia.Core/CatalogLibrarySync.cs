namespace CalleVia.Core;

/// <summary>
/// Applies the audio the customer is entitled to on top of the local library: downloads what
/// is missing or changed (matching the server checksum), adds new items as phrases with a
/// deterministic local identity, updates the ones that changed and removes — locally only, never
/// a cloud delete — whatever is no longer entitled. Idempotent, so it is safe to run on every
/// catalog load and every sign-in.
/// </summary>
public sealed class CatalogLibrarySync
{
    private readonly PhraseLibrary _library;
    private readonly IPhraseStore _store;
    private readonly string _downloadDirectory;

    public CatalogLibrarySync(PhraseLibrary library, IPhraseStore store, string downloadDirectory)
    {
        _library = library;
        _store = store;
        _downloadDirectory = downloadDirectory;
    }

    /// <summary>
    /// The phrase identity of a catalog item. SHA-256-based and deterministic on purpose:
    /// <see cref="string.GetHashCode()"/> is randomized per process. The first 16 bytes of the
    /// hash make up the <see cref="Guid"/>.
    /// </summary>
    public static Guid PhraseIdFor(string itemId)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("callevia-catalog:" + itemId));
        return new Guid(hash.AsSpan(0, 16));
    }

    /// <summary>The app's own category for a catalog item's category.</summary>
    public static string AppCategory(string catalogCategory)
        => Categories.TryGetValue(catalogCategory, out var category) ? category : "Avisos";

    private static readonly Dictionary<string, string> Categories = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Boas-vindas"] = "Institucional",
        ["Atendimento"] = "Institucional",
        ["Hidratação"] = "Hidratação",
        ["Motivação"] = "Motivação",
        ["Acompanhamento"] = "Planos",
        ["Aulas"] = "Horários",
        ["Horários"] = "Horários",
        ["Personalizado"] = "Institucional",
        ["Anúncio"] = "Anúncios",
        ["Anúncios"] = "Anúncios",
    };

    /// <summary>
    /// <paramref name="entitled"/> is everything this customer may announce;
    /// <paramref name="knownItemIds"/> every catalog item ever seen — what is known but no longer
    /// entitled gets its local phrase removed.
    /// </summary>
    public async Task<CatalogSyncResult> SyncAsync(
        IReadOnlyList<CatalogAudio> entitled,
        IReadOnlyCollection<string> knownItemIds,
        Func<CatalogAudio, string, Task> download,
        CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_downloadDirectory);
        // Keyed by phrase id so each catalog item maps to at most one local phrase; ToDictionary
        // throws if the store ever lists the same id twice.
        var phrases = (await _store.ListAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(phrase => phrase.Id);
        var added = 0;
        var updated = 0;
        var removed = 0;

        foreach (var item in entitled)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(_downloadDirectory, SafeName(item.ItemId) + ".mp3");

            // Only download when the file is missing or different from what the server serves.
            var fresh = false;
            if (!File.Exists(path) || !await MatchesAsync(path, item.Sha256, cancellationToken).ConfigureAwait(false))
            {
                // The download delegate is expected to write the file at this path; a checksum
                // mismatch always forces a fresh download, even when the file exists.
                await download(item, path).ConfigureAwait(false);
                fresh = true;
            }

            var id = PhraseIdFor(item.ItemId);
            phrases.TryGetValue(id, out var current);
            var category = AppCategory(item.Category);

            // Titles and texts are compared trimmed, so whitespace-only changes on the server
            // never cause a save.
            if (current is null || fresh || current.Title != item.Title.Trim() || current.Text != item.Text.Trim() || current.Category != category)
            {
                await _library.SaveAsync(new SavePhraseRequest(
                    id,
                    item.Title,
                    item.Text,
                    category,
                    AudioSourcePath: fresh || current is null ? path : null,
                    IsActive: current?.IsActive ?? true), cancellationToken).ConfigureAwait(false);
                // A save caused only by a fresh download still counts as updated, not added, when
                // the phrase already existed.
                if (current is null) added++; else updated++;
            }
        }

        // Ordinal match, so item ids differing only in case count as different items.
        var entitledIds = entitled.Select(item => item.ItemId).ToHashSet(StringComparer.Ordinal);
        // Only ids in knownItemIds are ever removed; a local phrase whose item id is absent from
        // that list is never touched here.
        foreach (var itemId in knownItemIds.Where(id => !entitledIds.Contains(id)))
        {
            var id = PhraseIdFor(itemId);
            if (phrases.ContainsKey(id))
            {
                await _library.DeleteAsync(id, cancellationToken).ConfigureAwait(false);
                removed++;
            }

            // The audio was downloaded precisely so the gym can play it offline. Leaving the file
            // behind would keep a now out-of-plan recording playable from disk; removing it is
            // local and reversible, unlike a cloud delete.
            var orphan = Path.Combine(_downloadDirectory, SafeName(itemId) + ".mp3");
            // The file is deleted even when no phrase existed, so a file left behind by an earlier
            // run is cleaned up too.
            if (File.Exists(orphan))
            {
                File.Delete(orphan);
            }
        }

        return new CatalogSyncResult(added, updated, removed);
    }

    private static async Task<bool> MatchesAsync(string path, string sha256, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // The server checksum may be upper or lower case hex.
        return string.Equals(Convert.ToHexString(hash), sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Distinct ids can reduce to the same characters, for example "a.b" and "a/b" both become "a_b",
    /// and Windows does not tell "A" from "a": such ids also carry their phrase id, so no two share a file.
    /// </summary>
    private static string SafeName(string itemId)
    {
        var name = new string(itemId.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_').ToArray());
        return name == itemId && !itemId.Any(char.IsUpper) ? name : $"{name}-{PhraseIdFor(itemId):N}";
    }
}

public interface IHistoryStore
{
    Task<long> AddAsync(PlaybackHistoryItem item, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PlaybackHistoryItem>> ListRecentAsync(int limit = 200, CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the 10000 most recent entries are searched, so an older "since" can return a partial
    /// result.
    /// </summary>
    async Task<IReadOnlyList<PlaybackHistoryItem>> ListSinceAsync(DateTimeOffset since, CancellationToken cancellationToken = default)
        => (await ListRecentAsync(10000, cancellationToken).ConfigureAwait(false))
            .Where(item => item.OccurredAt >= since).ToList();
}
