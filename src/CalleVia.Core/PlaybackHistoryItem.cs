/*
 * One history entry with its time, phrase (PhraseId may be null), result and error.
 */
namespace CalleVia.Core;

public sealed record PlaybackHistoryItem(
    long Id,
    DateTimeOffset OccurredAt,
    Guid? PhraseId,
    string PhraseTitle,
    string Category,
    PlaybackResult Result,
    string Error);
