/*
 * Immutable data for one news-feed card, with derived link and request text.
 */
namespace CalleVia.UI;

/// <summary>One visible news-feed card.</summary>
public sealed record NewsCard(
    string Id,
    string Kind,
    string KindLabel,
    string Glyph,
    string Title,
    string Text,
    string? LinkLabel,
    string? Link,
    bool IsNew,
    string? Script = null)
{
    public bool HasLink => Link is not null;
    /// <summary>
    /// True only for "ideia" cards linking to either callevia: target.
    /// </summary>
    public bool IsIdeaForRequest => Kind == "ideia" && Link is "callevia:frases" or "callevia:catalogo";
    /// <summary>
    /// Script when present, otherwise Text.
    /// </summary>
    public string RequestText => Script ?? Text;
}
