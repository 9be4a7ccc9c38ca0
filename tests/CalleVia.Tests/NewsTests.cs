using CalleVia.Accounts;
using Microsoft.Extensions.Time.Testing;

namespace CalleVia.Tests;

public sealed class NewsTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    static NewsItem Item(string id, string? link = null, DateTimeOffset? until = null) =>
        new(id, "novidade", "Título " + id, "Texto " + id, link is null ? null : "Abrir", link, until);

    [Fact]
    public void CleanDropsExpiredAndUnsafeContentAndNeverEmptiesTheFooter()
    {
        var feed = new NewsFeed(
            [
                Item("ok", "https://site.example/novidade"),
                Item("http", "http://site.example/"),
                Item("senha", "https://user:pass@site.example/"),
                Item("script", "javascript:alert(1)"),
                Item("app", "callevia:catalogo"),
                Item("venceu", until: Now.AddMinutes(-1)),
                Item("ok"),
                Item("grande") with { Title = new string('x', 81) }
            ],
            [new NewsLink("App", "callevia:conta"), new NewsLink("Inseguro", "http://site.example/")]);

        var clean = feed.Clean(Now);

        Assert.Equal(["ok", "http", "senha", "script", "app"], clean.Items.Select(item => item.Id));
        Assert.Equal(["https://site.example/novidade", null, null, null, "callevia:catalogo"], clean.Items.Select(item => item.Link));
        Assert.Equal(NewsFeed.Default.Links, clean.Links);
    }

    [Fact]
    public async Task FeedIsFetchedOnceADayAndTheSavedCopyAnswersAtStart()
    {
        using var folder = new TestFolder();
        var cachePath = Path.Combine(folder.Path, "news-cache.json");
        var clock = new FakeTimeProvider(Now);
        var fetches = 0;
        Task<NewsFeed> Fetch() { fetches++; return Task.FromResult(new NewsFeed([Item("n" + fetches)], NewsFeed.Default.Links)); }

        var source = new NewsSource(Fetch, cachePath, clock);
        Assert.True(await source.RefreshIfDueAsync());
        Assert.False(await source.RefreshIfDueAsync());

        var restarted = new NewsSource(Fetch, cachePath, clock);
        await restarted.LoadSavedAsync();
        Assert.Equal("n1", Assert.Single(restarted.Current.Items).Id);
        clock.Advance(TimeSpan.FromHours(23));
        Assert.False(await restarted.RefreshIfDueAsync());
        clock.Advance(TimeSpan.FromHours(1));
        Assert.True(await restarted.RefreshIfDueAsync());
        Assert.Equal(("n2", 2), (Assert.Single(restarted.Current.Items).Id, fetches));
    }

    [Fact]
    public async Task FailedFetchKeepsTheFeedAndIsRetriedOnTheNextCall()
    {
        using var folder = new TestFolder();
        var online = false;
        var source = new NewsSource(
            () => online ? Task.FromResult(new NewsFeed([Item("novo")], [])) : throw new HttpRequestException("sem rede"),
            Path.Combine(folder.Path, "news-cache.json"),
            new FakeTimeProvider(Now));

        Assert.False(await source.RefreshIfDueAsync());
        Assert.Same(NewsFeed.Default, source.Current);

        online = true;
        Assert.True(await source.RefreshIfDueAsync());
        Assert.Equal("novo", Assert.Single(source.Current.Items).Id);
    }
}
