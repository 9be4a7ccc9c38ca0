/*
 * Immutable records hold schedule target choices and advertiser lines with their daily play
 * counts.
 */
namespace CalleVia.UI;

public sealed record ScheduleTargetOption(string DisplayName, Guid? PhraseId, string Category);
public sealed record AdvertiserLine(string Title, int DailyPlays)
{
    /// <summary>
    /// Only exactly 1 gets the singular form; 0 or 3 give "0 vezes ao dia" or "3 vezes ao dia".
    /// </summary>
    public string PlaysText => DailyPlays == 1 ? "1 vez ao dia" : $"{DailyPlays} vezes ao dia";
}
