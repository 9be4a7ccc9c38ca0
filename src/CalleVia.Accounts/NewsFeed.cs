/*
 * Holds a news feed of items and footer links and sanitizes it before display. Clean drops
 * malformed or expired items, strips bad links and scripts, removes duplicate Ids and caps the
 * counts. When no links survive, the built-in defaults are used instead. SafeLink and Short are
 * the shared checks, and in-app targets are accepted only as item links.
 */
namespace CalleVia.Accounts;

public sealed record NewsItem(string Id, string Kind, string Title, string Text, string? LinkLabel, string? Link,
    DateTimeOffset? Until = null, string? Script = null);

public sealed record NewsLink(string Label, string Url);

public sealed record NewsFeed(IReadOnlyList<NewsItem> Items, IReadOnlyList<NewsLink> Links)
{
    public const int MaximumItems = 6;

    /// <summary>
    /// These exact keys are the in-app link targets SafeLink accepts, each mapped to its display
    /// label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> AppTargets = new Dictionary<string, string>
    {
        ["callevia:frases"] = "Frases",
        ["callevia:agendas"] = "Agendas",
        ["callevia:catalogo"] = "Catálogo",
        ["callevia:falar-agora"] = "Falar agora",
        ["callevia:conta"] = "Conta"
    };

    public static NewsFeed Default { get; } = new([], new List<NewsLink>
    {
        new("Site", "https://site.example/"),
        new("Instagram", "https://www.instagram.com/perfil_exemplo/"),
        new("E-mail", "mailto:contato@site.example")
    });

    public NewsFeed Clean(DateTimeOffset now)
    {
        // Items that fail the Id, title or text checks, or whose Until is at or before now, are
        // dropped; a bad link or script removes only that part. DistinctBy runs after filtering
        // and keeps the first item per Id, so an invalid duplicate cannot hide a valid one, and
        // the cap of six counts unique items.
        var items = (Items ?? []).Where(item => item is not null && Short(item.Id, 60) && Short(item.Title, 80)
                && Short(item.Text, 400) && (item.Until is not { } until || until > now))
            .Select(item => SafeLink(item.Link) && Short(item.LinkLabel, 40) ? item : item with { LinkLabel = null, Link = null })
            .Select(item => item.Script is null || Short(item.Script, 400) ? item : item with { Script = null })
            .DistinctBy(item => item.Id)
            .Take(MaximumItems)
            .ToList();
        // Footer links must pass the same checks but cannot be in-app targets; at most eight are
        // kept.
        var links = (Links ?? []).Where(link => link is not null && Short(link.Label, 30) && SafeLink(link.Url)
                && !link.Url.StartsWith("callevia:"))
            .Take(8).ToList();
        return new(items, links.Count > 0 ? links : Default.Links);
    }

    /// <summary>
    /// Accepts an exact in-app key, or an absolute URI of up to 300 characters that is either https
    /// without user info or mailto with no query part.
    /// </summary>
    public static bool SafeLink(string? link) => link is not null
        && (AppTargets.ContainsKey(link) ||
            (Uri.TryCreate(link, UriKind.Absolute, out var uri) && link.Length <= 300
                && ((uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0)
                    || (uri.Scheme == Uri.UriSchemeMailto && !link.Contains('?')))));

    /// <summary>
    /// Rejects null, blank or overlong text and any text containing control characters.
    /// </summary>
    private static bool Short(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum
        && !value.Any(char.IsControl);
}
