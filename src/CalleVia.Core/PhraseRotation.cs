namespace CalleVia.Core;

public sealed class PhraseRotation
{
    private readonly Random _random;

    public PhraseRotation(Random? random = null)
    {
        _random = random ?? Random.Shared;
    }

    public Phrase? Select(
        AnnouncementSchedule schedule,
        IReadOnlyList<Phrase> phrases,
        IReadOnlyList<PlaybackHistoryItem> recentHistory)
    {
        var eligible = phrases
            .Where(phrase => phrase.IsActive)
            .Where(phrase => schedule.PhraseId.HasValue
                ? phrase.Id == schedule.PhraseId.Value
                : string.Equals(phrase.Category, schedule.Category, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (eligible.Count == 0)
        {
            return null;
        }

        var recentIds = recentHistory
            .Where(item => item.Result == PlaybackResult.Success)
            .Take(5)
            .Select(item => item.PhraseId)
            .ToHashSet();

        var preferred = eligible.Where(candidate => !recentIds.Contains(candidate.Id)).ToList();
        if (preferred.Count == 0 && eligible.Count > 1)
        {
            var lastId = recentHistory.FirstOrDefault(item => item.Result == PlaybackResult.Success)?.PhraseId;
            preferred = eligible.Where(candidate => candidate.Id != lastId).ToList();
        }

        var selectedFrom = preferred.Count > 0 ? preferred : eligible;
        return selectedFrom[_random.Next(selectedFrom.Count)];
    }
}
