using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace CalleVia.Accounts;

/// <summary>Keeps the latest feed in memory and on disk, so boot and offline starts never wait for the network.</summary>
public sealed class NewsSource
{
    /// One check per day, at most. Re-launching the app re-reads nothing remote: the saved copy answers.
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Func<Task<NewsFeed>> fetch;
    private readonly string cachePath;
    private readonly TimeProvider clock;
    private DateTimeOffset? fetchedAt;

    public NewsSource(Func<Task<NewsFeed>> fetch, string cachePath, TimeProvider clock)
    {
        this.fetch = fetch;
        this.cachePath = cachePath;
        this.clock = clock;
        Current = NewsFeed.Default;
    }

    public NewsFeed Current { get; private set; }

    public async Task LoadSavedAsync()
    {
        try
        {
            if (!File.Exists(cachePath)) return;
            await using var stream = File.OpenRead(cachePath);
            var saved = await JsonSerializer.DeserializeAsync<SavedNews>(stream, JsonOptions);
            if (saved?.Feed == null) return;
            fetchedAt = saved.FetchedAt;
            // Cleaned against the current time on every load, not only when fetched, so a copy
            // saved days ago is judged by today.
            Current = saved.Feed.Clean(clock.GetUtcNow());
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // a damaged or unreadable copy is not news: the default feed still shows
        }
    }

    /// False when the day’s check already ran or could not reach the site; the cached feed keeps showing.
    public async Task<bool> RefreshIfDueAsync()
    {
        var now = clock.GetUtcNow();
        // A saved time later than now, as from a clock set back, counts as due, so a bad stamp
        // cannot block checks for longer than a day.
        if (fetchedAt is { } synced && now >= synced && now - synced < RefreshInterval) return false;
        NewsFeed feed;
        try { feed = (await fetch()).Clean(now); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Neither the time nor the feed changes here, so the next call tries the fetch again
            // instead of waiting a day.
            return false;
        }
        // The time and feed are set before the disk write, so a failed save still counts as
        // today's check in memory.
        fetchedAt = now;
        Current = feed;
        try
        {
            // Creates the folder first so the first save on a new machine has somewhere to go.
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            await File.WriteAllBytesAsync(cachePath, JsonSerializer.SerializeToUtf8Bytes(new SavedNews(now, feed), JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // the copy could not be kept: the feed still shows this session, the next check retries
        }
        return true;
    }

    /// <summary>
    /// Stores the fetch time with the feed so a restart keeps the once-a-day limit.
    /// </summary>
    private sealed record SavedNews(DateTimeOffset FetchedAt, NewsFeed Feed);
}
